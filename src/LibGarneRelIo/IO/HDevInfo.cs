using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Linq;
using System.Globalization;

namespace Zalmerix.IO
{
	/// <summary>
	/// Owns a SetupAPI device information set and destroys it on dispose. SetupDiGetClassDevs
	/// signals failure with INVALID_HANDLE_VALUE (-1), which this base class treats as invalid.
	/// </summary>
	internal sealed class HDevInfo : SafeHandleZeroOrMinusOneIsInvalid {
		//------------------------------------------------------------------
		//                 SetupAPI.dll
		//------------------------------------------------------------------

		//HDEVINFO
		[StructLayout(LayoutKind.Sequential)]
		public class PSP_DEVINFO_DATA {
			/// <summary>
			/// SetupAPI rejects the call unless cbSize matches the native structure, so it is set
			/// before every use. Being a class, the struct is passed by reference and null can be
			/// passed.
			/// </summary>
			public int cbSize = Marshal.SizeOf(typeof(PSP_DEVINFO_DATA));
			public Guid ClassGuid;
			public int DevInst;
			public IntPtr Reserved;
		}

		//HDEVINFO
		[StructLayout(LayoutKind.Sequential)]
		public class PSP_DEVICE_INTERFACE_DATA {
			public int cbSize = Marshal.SizeOf(typeof(PSP_DEVICE_INTERFACE_DATA));
			public Guid InterfaceClassGuid;
			public int Flags;
			public IntPtr Reserved;
		}

		[DllImport("setupapi", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern HDevInfo SetupDiGetClassDevs([In]ref Guid ClassGuid, IntPtr Enumerator, IntPtr hwndParent, DIGCF Flags);
		[DllImport("setupapi", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern HDevInfo SetupDiGetClassDevs([In]ref Guid ClassGuid, string Enumerator, IntPtr hwndParent, DIGCF Flags);
		[DllImport("setupapi", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern HDevInfo SetupDiGetClassDevs(IntPtr ClassGuid, string Enumerator, IntPtr hwndParent, DIGCF Flags);
		[DllImport("setupapi", SetLastError = true)]
		private static extern bool SetupDiEnumDeviceInterfaces(HDevInfo DeviceInfoSet,
				[In]PSP_DEVINFO_DATA DeviceInfoData,
				[In]ref Guid InterfaceClassGuid, int MemberIndex, [In][Out] PSP_DEVICE_INTERFACE_DATA DeviceInterfaceData);
		[DllImport("setupapi", SetLastError = true)]
		private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);
		//BOOL WINAPI SetupDiEnumDeviceInfo(
		//  __in   HDEVINFO DeviceInfoSet,
		//  __in   DWORD MemberIndex,
		//  __out  PSP_DEVINFO_DATA DeviceInfoData
		//);
		[DllImport("setupapi", SetLastError = true)]
		private static extern bool SetupDiEnumDeviceInfo(HDevInfo DeviceInfoSet, int MemberIndex, [In][Out] PSP_DEVINFO_DATA DeviceInfoData);
		//BOOL WINAPI SetupDiGetDeviceInterfaceDetail(
		//  __in       HDEVINFO DeviceInfoSet,
		//  __in       PSP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
		//  __out      PSP_DEVICE_INTERFACE_DETAIL_DATA DeviceInterfaceDetailData,
		//  __in       DWORD DeviceInterfaceDetailDataSize,
		//  __out_opt  PDWORD RequiredSize,
		//  __out_opt  PSP_DEVINFO_DATA DeviceInfoData
		//);
		[DllImport("setupapi", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool SetupDiGetDeviceInterfaceDetail(HDevInfo DeviceInfoSet,
				[In]PSP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
				[Out]byte[] DeviceInterfaceDetailData, int DeviceInterfaceDetailDataSize, out int RequiredSize, [In][Out] PSP_DEVINFO_DATA DeviceInfoData);
		//BOOL WINAPI SetupDiGetDeviceInstanceId(
		//  __in       HDEVINFO DeviceInfoSet,
		//  __in       PSP_DEVINFO_DATA DeviceInfoData,
		//  __out      PCTSTR DeviceInstanceId,
		//  __in       DWORD DeviceInstanceIdSize,
		//  __out_opt  PDWORD RequiredSize
		//);
		[DllImport("setupapi", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool SetupDiGetDeviceInstanceId(HDevInfo DeviceInfoSet,
				[In]PSP_DEVINFO_DATA DeviceInfoData,
				[Out]char[] DeviceInstanceId,
				int DeviceInstanceIdSize, out int RequiredSize);
		//BOOL WINAPI SetupDiGetDeviceRegistryProperty(
		//  __in       HDEVINFO DeviceInfoSet,
		//  __in       PSP_DEVINFO_DATA DeviceInfoData,
		//  __in       DWORD Property,
		//  __out_opt  PDWORD PropertyRegDataType,
		//  __out      PBYTE PropertyBuffer,
		//  __in       DWORD PropertyBufferSize,
		//  __out_opt  PDWORD RequiredSize
		//);
		[DllImport("setupapi", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool SetupDiGetDeviceRegistryProperty(HDevInfo DeviceInfoSet,
				[In]PSP_DEVINFO_DATA DeviceInfoData,
				SPDRP Property,
				out int PropertyRegDataType,
				[Out]byte[] PropertyBuffer,
				int PropertyBufferSize,
				out int RequiredSize);
		[DllImport("setupapi", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool SetupDiGetDeviceRegistryProperty(HDevInfo DeviceInfoSet,
			[In]PSP_DEVINFO_DATA DeviceInfoData,
			SPDRP Property,
			IntPtr PropertyRegDataType,
			IntPtr PropertyBuffer,
			int PropertyBufferSize,
			out int RequiredSize);

		//BOOL WINAPI SetupDiGetDeviceProperty(
		//  __in       HDEVINFO DeviceInfoSet,
		//  __in       PSP_DEVINFO_DATA DeviceInfoData,
		//  __in       const DEVPROPKEY *PropertyKey,
		//  __out      DEVPROPTYPE *PropertyType,
		//  __out_opt  PBYTE PropertyBuffer,
		//  __in       DWORD PropertyBufferSize,
		//  __out_opt  PDWORD RequiredSize,
		//  __in       DWORD Flags
		//);
		[DllImport("setupapi", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool SetupDiGetDeviceProperty(HDevInfo devp,
				[In]PSP_DEVINFO_DATA DeviceInfoData,
				[In]ref DEVPROPKEY PropertyKey,
				out DevPropType PropertyType,
				IntPtr PropertyBuffer,
				int PropertyBufferSize,
				out int RequiredSize,
				int Flags);
		[DllImport("setupapi", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool SetupDiGetDeviceProperty(HDevInfo devp,
				[In]PSP_DEVINFO_DATA DeviceInfoData,
				[In]ref DEVPROPKEY PropertyKey,
				out DevPropType PropertyType,
				[Out]byte[] PropertyBuffer,
				int PropertyBufferSize,
				out int RequiredSize,
				int Flags);

		//HKEY WINAPI SetupDiOpenDevRegKey(
		//  __in  HDEVINFO DeviceInfoSet,
		//  __in  PSP_DEVINFO_DATA DeviceInfoData,
		//  __in  DWORD Scope,
		//  __in  DWORD HwProfile,
		//  __in  DWORD KeyType,
		//  __in  REGSAM samDesired
		//);
		[DllImport("setupapi", SetLastError = true)]
		private static extern SafeRegistryHandle SetupDiOpenDevRegKey(HDevInfo DeviceInfoSet, [In]PSP_DEVINFO_DATA DeviceInfoData, DICS_FLAG Scope, uint HwProfile, DIREG ParameterRegistryValueKind, RegSAM samDesired);
		//------------------------------------------------------------------
		//                 Kernel32.dll
		//------------------------------------------------------------------
		private const int IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION = 0x00220410;
		//HANDLE CreateFile(
		//  _In_      LPCTSTR lpFileName,
		//  _In_      DWORD dwDesiredAccess,
		//  _In_      DWORD dwShareMode,
		//  _In_opt_  LPSECURITY_ATTRIBUTES lpSecurityAttributes,
		//  _In_      DWORD dwCreationDisposition,
		//  _In_      DWORD dwFlagsAndAttributes,
		//  _In_opt_  HANDLE hTemplateFile
		//);
		[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern SafeFileHandle CreateFile([In]string fileName, [MarshalAs(UnmanagedType.U4)]uint access, [MarshalAs(UnmanagedType.U4)]FileShare share, IntPtr securityAttributes, uint mode, uint options, IntPtr templateFile);
		//BOOL WINAPI DeviceIoControl(
		//  __in         HANDLE hDevice,
		//  __in         DWORD dwIoControlCode,
		//  __in_opt     LPVOID lpInBuffer,
		//  __in         DWORD nInBufferSize,
		//  __out_opt    LPVOID lpOutBuffer,
		//  __in         DWORD nOutBufferSize,
		//  __out_opt    LPDWORD lpBytesReturned,
		//  __inout_opt  LPOVERLAPPED lpOverlapped
		//);
		[DllImport("kernel32", SetLastError = true)]
		private static extern bool DeviceIoControl(SafeFileHandle handle, int ioControlCode, [In]byte[] inBuffer, int inBufferSize, [Out]byte[] outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);

		/// <summary>
		/// Used by the P/Invoke marshaler to build the handle returned from SetupDiGetClassDevs.
		/// </summary>
		public HDevInfo()
			: base(true) {
		}

		/// <summary>
		/// With ownsHandle false, dispose leaves the list alive for its real owner.
		/// </summary>
		public HDevInfo(IntPtr newHandle, bool ownsHandle)
			: base(ownsHandle) {
			base.SetHandle(newHandle);
		}

		protected override bool ReleaseHandle() {
			return SetupDiDestroyDeviceInfoList(handle);
		}

		/// <summary>
		/// Uses the two-call pattern: first ask for the size, then fill a buffer of exactly that
		/// size.
		/// </summary>
		private byte[] GetProperty(PSP_DEVINFO_DATA data, ref DEVPROPKEY key, out DevPropType devptype) {
			int requiredsize = 0;
			// The size query is expected to fail with an insufficient-buffer error. If it
			// succeeds, there is no data to copy, so null is returned. devptype still reports the
			// type, which lets callers map EMPTY and NULL by type alone.
			if (SetupDiGetDeviceProperty(this, data, ref key, out devptype, IntPtr.Zero, 0, out requiredsize, 0) || requiredsize < 0) {
				return null;
			}
			byte[] buff = new byte[requiredsize];
			if (SetupDiGetDeviceProperty(this, data, ref key, out devptype, buff, requiredsize, out requiredsize, 0) == false) {
				return null;
			}
			return buff;
		}

		private byte[] GetProperty(PSP_DEVINFO_DATA data, SPDRP key, out int regtype) {
			int requiredsize = 0;
			// Starts as 0 (REG_NONE) so that an early return never matches the REG_SZ (1) or
			// REG_MULTI_SZ (7) checks in the callers.
			regtype = 0;

			// The IntPtr overload lets the size query pass NULL for both the type and the buffer.
			if (SetupDiGetDeviceRegistryProperty(this, data, key, IntPtr.Zero, IntPtr.Zero, 0, out requiredsize) || requiredsize < 0) {
				return null;
			}
			byte[] buff = new byte[requiredsize];
			if (!SetupDiGetDeviceRegistryProperty(this, data, key, out regtype, buff, requiredsize, out requiredsize) || requiredsize < 0) {
				return null;
			}
			return buff;
		}

		public string GetStringProperty(PSP_DEVINFO_DATA data, SPDRP key) {
			int type;
			var buff = GetProperty(data, key, out type);
			// Type 1 is REG_SZ. The buffer includes the terminating NUL, which TrimEnd strips.
			if (type == 1 && buff != null) {
				return Encoding.Unicode.GetString(buff).TrimEnd('\0');
			} else {
				return null;
			}
		}

		public string GetStringProperty(PSP_DEVINFO_DATA data, DEVPROPKEY key) {
			DevPropType type;
			var buff = GetProperty(data, ref key, out type);
			switch (type) {
				case DevPropType.EMPTY:
					return "";
				case DevPropType.NULL:
					return null;
				case DevPropType.GUID:
					return new Guid(buff).ToString();
				case DevPropType.STRING:
					return Encoding.Unicode.GetString(buff).TrimEnd('\0');
				case DevPropType.STRING_LIST:
					// A list arrives as NUL-separated strings ending in an extra NUL.
					// RemoveEmptyEntries drops the empty tail, so "A\0B\0\0" becomes "A\nB".
					return string.Join("\n", Encoding.Unicode.GetString(buff).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries));
				default:
					return null;
			}
		}

		public Guid? GetGuidProperty(PSP_DEVINFO_DATA data, DEVPROPKEY key) {
			DevPropType type;
			var buff = GetProperty(data, ref key, out type);
			switch (type) {
				case DevPropType.GUID:
					return new Guid(buff);
				case DevPropType.STRING:
					// A textual GUID is parsed by the Guid constructor, which throws on malformed
					// text.
					return new Guid(Encoding.Unicode.GetString(buff).TrimEnd('\0'));
				default:
					return null;
			}
		}

		public string[] GetMultiStringProperty(PSP_DEVINFO_DATA data, SPDRP key) {
			int type;
			byte[] buff = GetProperty(data, key, out type);
			// 0x007 is REG_MULTI_SZ, a double-NUL-terminated list. For example, "A\0B\0\0" yields
			// { "A", "B" }.
			if (type == 0x007 && buff != null) {
				return Encoding.Unicode.GetString(buff)
					.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
			} else {
				return null;
			}
		}

		public string[] GetMultiStringProperty(PSP_DEVINFO_DATA data, DEVPROPKEY key) {
			DevPropType type;
			var buff = GetProperty(data, ref key, out type);
			switch (type) {
				case DevPropType.EMPTY:
					return new string[] { };
				case DevPropType.NULL:
					return new string[] { };
				case DevPropType.GUID:
					return new string[] { new Guid(buff).ToString() };
				case DevPropType.STRING:
					return new string[] { Encoding.Unicode.GetString(buff).TrimEnd('\0') };
				case DevPropType.STRING_LIST:
					return Encoding.Unicode.GetString(buff).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
				default:
					return null;
			}
		}

		public static HDevInfo GetClassDevs(Guid guid) {
			// PRESENT limits the set to attached devices. DEVICEINTERFACE makes guid an interface
			// class.
			return SetupDiGetClassDevs(ref guid, IntPtr.Zero, IntPtr.Zero, DIGCF.PRESENT | DIGCF.DEVICEINTERFACE);
		}

		/// <summary>
		/// With DEVICEINTERFACE, the enumerator string may be a device instance ID, which narrows
		/// the set to that device.
		/// </summary>
		public static HDevInfo GetClassDevs(Guid guid, String path) {
			return SetupDiGetClassDevs(ref guid, path, IntPtr.Zero, DIGCF.PRESENT | DIGCF.DEVICEINTERFACE);
		}

		public static HDevInfo GetClassDevs(String path) {
			// ALLCLASSES takes the place of a class GUID, so the only filter is the instance ID in
			// path.
			return SetupDiGetClassDevs(IntPtr.Zero, path, IntPtr.Zero, DIGCF.PRESENT | DIGCF.ALLCLASSES | DIGCF.DEVICEINTERFACE);
		}

		public static HDevInfo GetClassDevsByEnumerator(String enumerator) {
			// Without DEVICEINTERFACE, this enumerates devices, for example every device under the
			// "USB" enumerator.
			return SetupDiGetClassDevs(IntPtr.Zero, enumerator, IntPtr.Zero, DIGCF.PRESENT | DIGCF.ALLCLASSES);
		}

		/// <summary>
		/// Lazy: the set must stay undisposed until enumeration ends. Any failure, not only the end
		/// of the list, stops it.
		/// </summary>
		public IEnumerable<PSP_DEVINFO_DATA> EnumDeviceInfo() {
			for (int i = 0; ; i++) {
				// A new object per item, since every yielded item is a reference; reusing one
				// would alias them all.
				var data = new PSP_DEVINFO_DATA();
				if (!SetupDiEnumDeviceInfo(this, i, data)) {
					yield break;
				}
				yield return data;
			}
		}

		public IEnumerable<PSP_DEVICE_INTERFACE_DATA> EnumDeviceInterfaces(Guid guid) {
			for (int i = 0; ; i++) {
				PSP_DEVICE_INTERFACE_DATA data = new PSP_DEVICE_INTERFACE_DATA();
				// A null DeviceInfoData asks for interfaces of every device in the set.
				if (!SetupDiEnumDeviceInterfaces(this, null, ref guid, i, data)) {
					yield break;
				}
				yield return data;
			}
		}

		public string GetDeviceInterfaceDetail(PSP_DEVICE_INTERFACE_DATA intf) {
			int requiredSize;

			SetupDiGetDeviceInterfaceDetail(this, intf, null, 0, out requiredSize, null);
			if (requiredSize <= 0)return null;
			byte[] buff = new byte[requiredSize];
			// The buffer holds SP_DEVICE_INTERFACE_DETAIL_DATA_W, whose cbSize must be 6 in 32-bit
			// processes and 8 in 64-bit ones. Only the low byte is written because the new array
			// is zeroed.
			buff[0] = (byte)(IntPtr.Size == 4 ? 6 : 8);
			if (!SetupDiGetDeviceInterfaceDetail(this, intf, buff, requiredSize, out requiredSize, null)) return null;

			// The path follows the 4-byte cbSize. Subtracting 6 drops that header and the 2-byte
			// NUL. For example, requiredSize 106 gives 100 bytes, or 50 characters.
			return Encoding.Unicode.GetString(buff, 4, requiredSize - 6);
		}

		public string GetDeviceInstanceId(PSP_DEVINFO_DATA data) {
			int size = 200;
			var result = new Char[size];
			SetupDiGetDeviceInstanceId(this, data, result, result.Length, out size);
			// RequiredSize counts the terminating NUL, hence size - 1.
			return new string(result, 0, size - 1);
		}

		public RegistryKey OpenDevRegKey(PSP_DEVINFO_DATA data) {
			// Global scope, hardware profile 0 and read access. The RegistryKey takes ownership of
			// the handle, so the caller disposes it.
			return RegistryKey.FromHandle(SetupDiOpenDevRegKey(this, data, DICS_FLAG.Global, 0, DIREG.DEV, RegSAM.Read));
		}

		public static IEnumerable<DeviceDescription> EnumDevices(Guid guid) {
			// Takes the four characters after VID_ and after PID_ of an ID such as
			// USB\VID_xxxx&PID_yyyy\serial. When there is no match, the groups are empty strings.
			Regex re = new Regex("VID_(....).*PID_(....)");
			using (var devp = HDevInfo.GetClassDevs(guid)) {
				foreach (var d in devp.EnumDeviceInfo()) {
					DeviceDescription result = null;
					try {
						var instid = devp.GetDeviceInstanceId(d);
						var m = re.Match(instid);
						var vstr = m.Groups[1].Value;
						var pstr = m.Groups[2].Value;
						result = new DeviceDescription(instid, pstr, vstr);
					} catch {
						continue;
					}
					// The yield sits outside the try, because C# forbids yield return inside a try
					// block that has a catch clause.
					yield return result;
				}
			}

		}

		/// <summary>
		/// Asks the parent hub for a string descriptor of the port the device is attached to.
		/// </summary>
		public static string GetUsbStringDescriptor(DeviceDescription desc, int descriptorIndex) {
			var re = new Regex("Port_#([0-9]+)");
			using (var devp = HDevInfo.GetClassDevs(desc.InstanceId)) {
				var d = devp.EnumDeviceInfo().First();
				var locinfo = devp.GetStringProperty(d, SPDRP.LOCATION_INFORMATION);
				var portstr = re.Match(locinfo).Groups[1].Value;
				// The port is taken from location text such as "Port_#0010.Hub_#0001", whose number
				// is decimal and gives 10.
				var port = uint.Parse(portstr, NumberStyles.None, CultureInfo.InvariantCulture);
				var hub_instid = devp.GetStringProperty(d, DEVPROPKEY.Device_Parent);
				using (var hhub = GetClassDevs(hub_instid)) {
					var hubIntf = hhub.EnumDeviceInterfaces(Guids.DEVINTERFACE_USB_HUB).Select((intf) => {
						return hhub.GetDeviceInterfaceDetail(intf);
					}).First();
					// Zero access rights and OPEN_EXISTING (3) are enough to send this hub IOCTL.
					using (var hndl = CreateFile(hubIntf, 0, FileShare.ReadWrite, IntPtr.Zero, 0x0003, 0, IntPtr.Zero)) {
						// The request layout is ConnectionIndex (bytes 0-3), setup packet (4-11)
						// and data from 12. wValue has the index at byte 6 and the descriptor type
						// 3 (string) at byte 7. wLength is at byte 10.
						var buffer = new byte[14];
						buffer[0] = (byte)port;
						buffer[7] = 0x03;
						buffer[6] = (byte)descriptorIndex;
						// The first pass reads only the 2-byte header: bLength at 12 and
						// bDescriptorType at 13.
						buffer[10] = 0x02;
						int br;
						// 0x00220410 is CTL_CODE(FILE_DEVICE_USB 0x22, function 0x104,
						// METHOD_BUFFERED, FILE_ANY_ACCESS). The same buffer carries both the
						// request and the reply.
						if (!DeviceIoControl(hndl, IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION, buffer, buffer.Length, buffer, buffer.Length, out br, IntPtr.Zero)) return null;
						// A bLength of 2 or less means the descriptor holds no characters.
						if (buffer[12] <= 0x02) return null;
						buffer[10] = buffer[12];
						// Sized for the 12-byte request header plus the whole descriptor. For
						// example, bLength 18 gives 30 bytes.
						Array.Resize<byte>(ref buffer, buffer[10] + 12);
						DeviceIoControl(hndl, IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION, buffer, buffer.Length, buffer, buffer.Length, out br, IntPtr.Zero);

						// UTF-16LE text follows the 2-byte descriptor header. For example, bLength
						// 18 gives 16 bytes, or 8 characters.
						return Encoding.Unicode.GetString(buffer, 14, buffer[12] - 2);
					}
				}
			}
		}

		public static string GetDeviceRegistryProperty(String deviceInstanceId, Guid interfaceGuid, string prop) {
			using (var devp = HDevInfo.GetClassDevs(interfaceGuid, deviceInstanceId)) {
				var d = devp.EnumDeviceInfo().First();
				using (var regkey = devp.OpenDevRegKey(d)) {
					if (regkey.GetValueKind(prop) == RegistryValueKind.MultiString) {
						// The values of a multi-string are joined with NUL separators.
						return string.Join("\0", ((string[])regkey.GetValue(prop, new string[] { })));
					} else {
						return regkey.GetValue(prop, null)?.ToString();
					}
				}
			}
		}
		/// <summary>
		/// Lazy: the device set stays open until enumeration completes or the enumerator is
		/// disposed.
		/// </summary>
		public static IEnumerable<Guid> EnumDeviceInterfaceGuids(string deviceInstanceId) {
			using (var devp = HDevInfo.GetClassDevs(deviceInstanceId)) {
				foreach (var d in devp.EnumDeviceInfo()) {
					yield return d.ClassGuid;
				}
			}

		}

		public static string GetDeviceInterfacePath(String deviceInstanceId, Guid interfaceGuid) {
			using (var devp = HDevInfo.GetClassDevs(interfaceGuid, deviceInstanceId)) {
				foreach (var intf in devp.EnumDeviceInterfaces(interfaceGuid)) {
					// Returns the first interface. Leaving the loop disposes the enumerator and
					// the device set.
					return devp.GetDeviceInterfaceDetail(intf);
				}
			}
			// Null when the device exposes no interface of this class.
			return null;
		}

		public static class Guids {
			public static readonly Guid DEVCLASS_WINUSB = new Guid("{88bae032-5a81-49f0-bc3d-a4ff138216d6}");
			public static readonly Guid DEVCLASS_PORTS = new Guid("{4d36e978-e325-11ce-bfc1-08002be10318}");
			public static readonly Guid DEVINTERFACE_COMPORT = new Guid("{86E0D1E0-8089-11D0-9CE4-08003E301F73}");

			/// <summary>
			/// Interface class that gives the hub path in GetUsbStringDescriptor.
			/// </summary>
			public static readonly Guid DEVINTERFACE_USB_HUB = new Guid("F18A0E88-C30C-11D0-8815-00A0C906BED8");

			public static readonly Guid DEVINTERFACE_USB_DEVICE = new Guid("{A5DCBF10-6530-11D2-901F-00C04FB951ED}");

		}

		public enum SPDRP : uint {
			DEVICEDESC = 0x00000000,  // DeviceDesc (R/W)
			HARDWAREID = 0x00000001,  // HardwareID (R/W)
			COMPATIBLEIDS = 0x00000002,  // CompatibleIDs (R/W)
			NTDEVICEPATHS = 0x00000003,
			SERVICE = 0x00000004,  // Service (R/W)
			CONFIGURATION = 0x00000005,
			CONFIGURATIONVECTOR = 0x00000006,
			CLASS = 0x00000007,  // Class (R--tied to ClassGUID)
			CLASSGUID = 0x00000008,  // ClassGUID (R/W)
			DRIVER = 0x00000009,  // Driver (R/W)
			CONFIGFLAGS = 0x0000000A,  // ConfigFlags (R/W)
			MFG = 0x0000000B,  // Mfg (R/W)
			FRIENDLYNAME = 0x0000000C,  // FriendlyName (R/W)
			LOCATION_INFORMATION = 0x0000000D,  // LocationInformation (R/W)
			PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000E,  // PhysicalDeviceObjectName (R)
			CAPABILITIES = 0x0000000F,  // Capabilities (R)
			UI_NUMBER = 0x00000010,  // UiNumber (R)
			UPPERFILTERS = 0x00000011,  // UpperFilters (R/W)
			LOWERFILTERS = 0x00000012,  // LowerFilters (R/W)
			BUSTYPEGUID = 0x00000013,  // BusTypeGUID (R)
			LEGACYBUSTYPE = 0x00000014,  // LegacyBusType (R)
			BUSNUMBER = 0x00000015,  // BusNumber (R)
			ENUMERATOR_NAME = 0x00000016,  // Enumerator Name (R)
			SECURITY = 0x00000017,  // Security (R/W, binary form)
			SECURITY_SDS = 0x00000018,  // Security (W, SDS form)
			DEVTYPE = 0x00000019,  // Device Type (R/W)
			EXCLUSIVE = 0x0000001A,  // Device is exclusive-access (R/W)
			CHARACTRISTICS = 0x0000001B,  // Device Characteristics (R/W)
			ADDRESS = 0x0000001C,  // Device Address (R)
			UI_NUMBER_DESC_FORMAT = 0x0000001D,  // UiNumberDescFormat (R/W)
			DEVICE_POWER_DATA = 0x0000001E,  // Device Power Data (R)
			REMOVAL_POLICY = 0x0000001F,  // Removal Policy (R)
			REMOVAL_POLICY_HW_DEFAULT = 0x00000020,  // Hardware Removal Policy (R)
			REMOVAL_POLICY_OVERRIDE = 0x00000021,  // Removal Policy Override (RW)
			INSTALL_DATE = 0x00000022,  // Device Install Date (R)
			LOCATION_PATHS = 0x00000023,  // Device Location Paths (R)
			BASE_CONTAINER_ID = 0x00000024,  // Base ContainerID (R)
		}

		enum DICS_FLAG : uint {
			Global = 0x00000001, // Global Config Registry Key
			ConfigSpecific = 0x00000002  // Profile-Specific Config Registry Key
		}

		[Flags]
		enum DIGCF : uint {
			DEFAULT = 0x00000001,
			PRESENT = 0x00000002,
			ALLCLASSES = 0x00000004,
			PROFILE = 0x00000008,
			DEVICEINTERFACE = 0x00000010,
		}

		/** A flag that specifies the type of registry key to return.
     This parameter must be one of the following values:
         1: DIREG_DEV (Default) Opens a driver-specific (software) registry key.
     2: DIREG_DRV Opens a key for driver information (DI) settings.
   4: DIREG_BOTH Opens both driver-specific (software) and hardware (GlobalConfig or HwProfile) registry keys.**/
		enum DIREG : uint {
			DEV = 0x00000001,
			DRV = 0x00000002,
			BOTH = 0x00000004,
		}

		[Flags]
		enum RegSAM : uint {
			QueryValue = 0x00000001,
			SetValue = 0x00000002,
			CreateSubKey = 0x00000004,
			EnumerateSubKeys = 0x00000008,
			Notify = 0x00000010,
			CreateLink = 0x00000020,
			WOW64_32Key = 0x00000200,
			WOW64_64Key = 0x00000100,
			WOW64_Res = 0x00000300,
			/// <summary>
			/// KEY_READ: 0x20000 | QueryValue 1 | EnumerateSubKeys 8 | Notify 0x10 = 0x20019.
			/// </summary>
			Read = 0x00020019,
			/// <summary>
			/// KEY_WRITE: 0x20000 | SetValue 2 | CreateSubKey 4 = 0x20006.
			/// </summary>
			Write = 0x00020006,
			/// <summary>
			/// KEY_EXECUTE has the same value as KEY_READ.
			/// </summary>
			Execute = 0x00020019,
			AllAccess = 0x000F003F,
		}

		//http://msdn.microsoft.com/en-us/library/windows/hardware/ff543557(v=vs.85).aspx
		enum DevPropType : int {
			EMPTY = 0x00000000, // nothing, ignore
			NULL = 0x00000001, // null, ignore
			SBYTE = 0x00000002, // 8-bit signed int (SBYTE)
			BYTE = 0x00000003, // 8-bit unsigned int (BYTE)
			INT16 = 0x00000004, // 16-bit signed int (SHORT)
			UINT16 = 0x00000005, // 16-bit unsigned int (USHORT)
			INT32 = 0x00000006, // 32-bit signed int (LONG)
			UINT32 = 0x00000007, // 32-bit unsigned int (ULONG)
			INT64 = 0x00000008, // 64-bit signed int (LONG64)
			UINT64 = 0x00000009, // 64-bit unsigned int (ULONG64)
			FLOAT = 0x0000000A, // 32-bit floating-point (FLOAT)
			DOUBLE = 0x0000000B, // 64-bit floating-point (DOUBLE)
			DECIMAL = 0x0000000C, // 16-byte floating-point (DECIMAL)
			GUID = 0x0000000D, // 16-byte GUID
			CURRENCY = 0x0000000E, // 8-byte fixed-point with 4-digit scale
			DATE = 0x0000000F, // Date and time
			DATETIME = 0x00000010, // Date and time with timezone
			BOOLEAN = 0x00000011, // 8-bit Boolean (BOOLEAN)
			STRING = 0x00000012, // Null-terminated Unicode string
			SECURITY_DESCRIPTOR = 0x00000013, // Self-relative SD
			SECURITY_DESCRIPTOR_STRING = 0x00000014, // SDDL format
			DEVPROPKEY = 0x00000015,  // Device property key
			DEVPROPTYPE = 0x00000016,  // DEVPROPTYPE format
			ERROR = 0x00000017, // Win32 error code
			NTSTATUS = 0x00000018, // NTSTATUS code
			STRING_INDIRECT = 0x00000019,  // String resource
			/// <summary>
			/// The list modifier 0x2000 combined with STRING 0x12.
			/// </summary>
			STRING_LIST = 0x00002012,  // List of Unicode strings
			/// <summary>
			/// The array modifier 0x1000 combined with BYTE 0x3.
			/// </summary>
			BINARY = 0x00001003,  // Unknown type
		}
	}
}
