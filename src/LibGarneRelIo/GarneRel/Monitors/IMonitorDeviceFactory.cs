/*
 * Declares the factory contract for monitor devices: IsCreatable tests whether a described device
 * is supported, and CreateAsync builds its MonitorDeviceDescription.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Zalmerix.IO;

namespace Zalmerix.GarneRel.Monitors
{
	public interface IMonitorDeviceFactory
	{
		Boolean IsCreatable(DeviceDescription desc);
		Task<MonitorDeviceDescription> CreateAsync(DeviceDescription desc, CancellationToken token);
	}
}
