/*
 * Tests device matching and creation. A DeviceDescription is cut from a USB instance id, and each
 * monitor factory's IsCreatable must accept only its own vendor and product pair.
 * MonitorDeviceFactory.CreateAsync must return the description's constructor task unchanged, and
 * null for a null description or a null constructor. It must wrap an unexpected exception in
 * IOException and rethrow the FileNotFound, EndOfStream and InvalidOperation exceptions as they
 * are.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using Zalmerix.GarneRel.Monitors;
using Zalmerix.IO;

namespace Zalmerix.Tests
{
    public class MonitorFactoryTests
    {
        // The instance id cut as HDevInfo.EnumDevices cuts it.
        static DeviceDescription Describe(string instanceId)
        {
            // Groups 1 and 2 are the four characters after VID_ and PID_; for
            // USB\VID_130A&PID_0019\FT4XK2 they are 130A and 0019, passed product second and
            // vendor third.
            var m = Regex.Match(instanceId, "VID_(....).*PID_(....)");
            return new DeviceDescription(instanceId, m.Groups[2].Value, m.Groups[1].Value);
        }

        [Theory]
        [InlineData(@"USB\VID_130A&PID_0019\FT4XK2", true, false)]
        [InlineData(@"USB\VID_130A&PID_5740\6&2A1B&0&3", false, true)]
        [InlineData(@"USB\VID_0403&PID_6001\A1", false, false)]
        [InlineData(@"USB\VID_130A&PID_0020\A1", false, false)]
        public void EachFactoryTakesOnlyItsOwnVendorAndProduct(string instanceId, bool ld5r, bool psnm)
        {
            // Only 130A/0019 suits the LD-5R factory and only 130A/5740 the P-Sensor one;
            // 0403/6001 and 130A/0020 suit neither.
            var desc = Describe(instanceId);
            Assert.Equal(ld5r, new LD5RMonitor.LD5RMonitorFactory().IsCreatable(desc));
            Assert.Equal(psnm, new PSNMMonitor.PSNMMonitorFactory().IsCreatable(desc));
        }

        /// <summary>
        /// With no match both groups are empty strings, and Regex.Match itself does not throw, so
        /// the FormatException comes from the DeviceDescription constructor.
        /// </summary>
        [Fact]
        public void AnIdWithoutVendorAndProductIsNoDescription()
        {
            // EnumDevices leaves such a device out through this exception.
            Assert.Throws<FormatException>(() => Describe(@"ROOT\USB\0000"));
        }

        [Fact]
        public async Task CreateAsyncHandsOnTheConstructorsTask()
        {
            var device = Task.FromResult<MonitorDeviceBase>(null);
            var info = new MonitorDeviceDescription(typeof(LD5RMonitor), "LD-5R", "A1", "USB\\A1", () => device);
            // Assert.Same shows the constructor's task is returned without any wrapping task
            // around it.
            Assert.Same(device, MonitorDeviceFactory.CreateAsync(info));
            Assert.Null(MonitorDeviceFactory.CreateAsync(null));
            Assert.Null(MonitorDeviceFactory.CreateAsync(new MonitorDeviceDescription(typeof(LD5RMonitor), "LD-5R", "A1", "USB\\A1", null)));
            await device;
        }

        [Fact]
        public void CreateAsyncWrapsAnUnexpectedFailureAsIOException()
        {
            var failure = new ArgumentException("bad");
            var info = new MonitorDeviceDescription(typeof(LD5RMonitor), "LD-5R", "A1", "USB\\A1", () => throw failure);
            // The block lambda discards CreateAsync's return value; the exception is expected
            // synchronously from the call itself, not inside a returned task.
            var e = Assert.IsType<IOException>(Record.Exception(() => { MonitorDeviceFactory.CreateAsync(info); }));
            Assert.Same(failure, e.InnerException);
        }

        /// <summary>
        /// Exceptions that CreateAsync must rethrow unchanged, unlike the ArgumentException above,
        /// which it wraps.
        /// </summary>
        public static TheoryData<Exception> PassedThrough => new TheoryData<Exception> {
            new FileNotFoundException("gone"),
            new EndOfStreamException(),
            new InvalidOperationException("not loaded"),
        };

        [Theory]
        [MemberData(nameof(PassedThrough))]
        public void CreateAsyncPassesDeviceErrorsThrough(Exception failure)
        {
            var info = new MonitorDeviceDescription(typeof(PSNMMonitor), "P-Sensor", "", "USB\\B2", () => throw failure);
            Assert.Same(failure, Record.Exception(() => { MonitorDeviceFactory.CreateAsync(info); }));
        }
    }
}
