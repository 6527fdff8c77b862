/*
 * Categories of monitor device properties, distinguishing their visibility and read or write
 * access.
 */
namespace Zalmerix.GarneRel.Monitors
{
	public enum PropertyType
	{
		Unknown,
		DeviceTime,
		CurrentValue,
		DeviceSerial,
		GenericReadOnly,
		GenericReadWrite,
		HiddenReadOnly,
		HiddenReadWrite,
		ProtectedReadWrite
	}
}
