using System;
using System.Globalization;

namespace Zalmerix.IO
{
	/// <summary>
	/// A USB device as SetupAPI lists it: its instance id and the vendor and product ids taken from
	/// it.
	/// </summary>
	public class DeviceDescription
	{
		/// <summary>
		/// pid and vid are the hex digits that follow PID_ and VID_ in the instance id. Text that is
		/// no hex number throws, and HDevInfo.EnumDevices then leaves the device out.
		/// </summary>
		public DeviceDescription(string instanceId, string pid, string vid)
		{
			InstanceId = instanceId;
			PID = int.Parse(pid, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			VID = int.Parse(vid, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		}

		public string InstanceId { get; }

		public int VID { get; }

		public int PID { get; }

		public string GetUsbStringDescriptor(int descriptorIndex)
		{
			return HDevInfo.GetUsbStringDescriptor(this, descriptorIndex);
		}
	}
}
