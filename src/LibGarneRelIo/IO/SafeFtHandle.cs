/*
 * Wraps a native handle from the ftd2xx library and releases it through FT_Close. A device can be
 * opened by the serial number taken from the last backslash-separated segment of its instance ID,
 * after which EEPROM words can be read; any status other than Ok becomes an FtException.
 * OpenStreamByHardwareId takes a different route: it finds the device through HDevInfo, reads the
 * port name from the device's first child node, and opens an AsyncSerialStream on that COM port.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Zalmerix.GarneRel.Properties;

namespace Zalmerix.IO
{
	internal sealed class SafeFtHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		#region Native
		[DllImport("ftd2xx", CharSet = CharSet.Ansi)]
		static extern FtStatus FT_OpenEx(string sn, OpenMethod method, out SafeFtHandle handle);
		[DllImport("ftd2xx")]
		static extern FtStatus FT_Close(IntPtr handle);
		[DllImport("ftd2xx")]
		static extern FtStatus FT_ReadEE(SafeFtHandle handle, int offset, out UInt16 data);
		#endregion

		/// <summary>
		/// Message returns the name of the FtStatus value, so a failed open reads as, for example,
		/// DeviceNotFound.
		/// </summary>
		public class FtException : Exception
		{
			FtStatus _status;
			public FtException(FtStatus status)
			{
				_status = status;
			}

			public override string Message
			{
				get
				{
					return _status.ToString();
				}
			}
		}

		/// <summary>
		/// Native return codes are interpreted through this enum by position, starting at Ok = 0,
		/// so inserting or reordering members changes which status a code maps to.
		/// </summary>
		public enum FtStatus : uint
		{
			Ok,
			InvalidHandle,
			DeviceNotFound,
			DeviceNotOpened,
			IoError,
			InsufficientResources,
			InvalidParameter,
			InvalidBaudRate,
			DeviceNotOpenedForErase,
			DeviceNotOpenedForWrite,
			FailedToWriteDevice,
			EepromReadFailed,
			EepromWriteFailed,
			EepromEraseFailed,
			EepromNotPresent,
			EepromNotProgrammed,
			InvalidArgs,
			NotSupported,
			OtherError
		};

		enum OpenMethod : uint
		{
			BySerialNumber = 1,
			ByDescription = 2,
			ByLocation = 4
		}

		/// <summary>
		/// Passing true makes the handle owned, so disposal calls ReleaseHandle; the parameterless
		/// constructor lets interop create the instance that FT_OpenEx fills through its out
		/// parameter.
		/// </summary>
		public SafeFtHandle() : base(true) { }

		protected override bool ReleaseHandle()
		{
			// Release counts as successful only when FT_Close returns Ok.
			return FT_Close(handle)  == FtStatus.Ok;
		}

		public static SafeFtHandle Open(DeviceDescription desc)
		{
			// The serial number is the final segment of the instance ID; for "A\B\C" the split
			// yields "C".
			return OpenBySerialNumber(desc.InstanceId.Split('\\').Last());
		}

		public static AsyncSerialStream OpenStream(DeviceDescription desc)
		{
			return OpenStreamByHardwareId(desc.InstanceId);
		}

		public static AsyncSerialStream OpenStreamByHardwareId(string id)
		{
			// Only the first device matching id is used, and the device info set is disposed when
			// the method returns, after the port name has been read.
			using (var devinfo = HDevInfo.GetClassDevs(id)) {
				var info = devinfo.EnumDeviceInfo().FirstOrDefault();
				if (info == null) {
					throw new FileNotFoundException(Resources.DeviceNotFound, id);
				}

				// The port name is looked up on the first child device node, not on the matched
				// device itself.
				string child = devinfo.GetMultiStringProperty(info, DEVPROPKEY.Device_Children).FirstOrDefault();
				if (child == null) {
					throw new FileNotFoundException(Resources.DeviceNotFound, id);
				}

				string portname = HDevInfo.GetDeviceRegistryProperty(child, HDevInfo.Guids.DEVINTERFACE_COMPORT, "PortName");
				if (string.IsNullOrEmpty(portname)) {
					throw new FileNotFoundException(Resources.DeviceNotFound, id);
				}

				// The \\.\ prefix forms a Win32 device path from the port name.
				return new AsyncSerialStream(@"\\.\" + portname);
			}
		}

		public static SafeFtHandle OpenBySerialNumber(string sn)
		{
			SafeFtHandle h;
			// Throws FtException when FT_OpenEx does not return Ok; otherwise h holds the opened
			// handle.
			MayThrow(FT_OpenEx(sn, OpenMethod.BySerialNumber, out h));
			return h;
		}

		public UInt16 ReadEE(int offset)
		{
			UInt16 r;
			// offset is passed unchanged to FT_ReadEE, and one 16-bit word comes back.
			MayThrow(FT_ReadEE(this, offset, out r));
			return r;
		}

		static void MayThrow(FtStatus status)
		{
			if (status != FtStatus.Ok) throw new FtException(status);
		}
	}
}
