/*
 * Drives an LD-5R monitor over a serial stream opened from its USB device description and exposes
 * its settings as a table of property traits. The nested factory matches the device by vendor and
 * product ID and returns a description whose Constructor lambda opens the stream only when it is
 * invoked. Every device call, whether a trait getter or setter, a reload or an erase, ends in
 * SendCommandAsync, which writes one ">" command line and reads reply lines under a lock with a
 * shared timeout. Parsed replies update CurrentValue, DeviceTime, RecordPeriod and KValue, and
 * each of these raises PropertyChanged only when its value actually changes.
 */
using Zalmerix.IO;
using Zalmerix.GarneRel.Properties;
using Zalmerix.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zalmerix.GarneRel.Monitors {
    /// <summary>
    /// LD-5R
    /// </summary>
    public class LD5RMonitor : MonitorDeviceBase, IRecordedDataDownloadable {
        /// <summary>
        /// Factory object for GetDevicesAsync
        /// </summary>
        public class LD5RMonitorFactory : IMonitorDeviceFactory {
            /// <summary>
            /// Completes synchronously and does not open the device: the description only captures
            /// desc for later construction, and the token is not used.
            /// </summary>
            public Task<MonitorDeviceDescription> CreateAsync(DeviceDescription desc, CancellationToken token) {
                return Task.FromResult(GetMonitorDescription(desc, token));
            }

            public bool IsCreatable(Zalmerix.IO.DeviceDescription desc) {
                // Only the USB vendor and product IDs are compared, so every device reporting this
                // pair is offered as an LD-5R.
                return desc.VID == 0x130A && desc.PID == 0x0019;
            }
        }
        #region Constructor

        private LD5RMonitor(DeviceDescription desc)
        {
            // Runs only when the description's Constructor lambda is invoked, for example through
            // MonitorDeviceFactory.CreateAsync.
            stream = SafeFtHandle.OpenStream(desc);

            stream.BaudRate = 38400;
            stream.Parity = System.IO.Ports.Parity.None;
            // Reads wait without limit here; SendCommandAsync bounds each exchange with a
            // cancellation token instead.
            stream.ReadTimeout = -1;
            stream.StopBits = System.IO.Ports.StopBits.One;
            stream.DataBits = 8;

            _devicePath = desc.InstanceId;
        }

        /// <devdocs>
        /// Internally used by MonitorDeviceFactory.GetDevicesAsync()
        /// </devdocs>
        private static MonitorDeviceDescription GetMonitorDescription(DeviceDescription desc, CancellationToken token) {
            // The serial shown is the last backslash-separated segment of the instance id, the
            // same rule DeviceSerial uses.
            return new MonitorDeviceDescription(
                typeof(LD5RMonitor), "LD-5R",
                desc.InstanceId.Split('\\').Last(), desc.InstanceId,
                () => Task.FromResult((MonitorDeviceBase)new LD5RMonitor(desc)
            ));
        }
        #endregion

        #region io

        private AsyncSerialStream stream;
        private string _devicePath;
        private AsyncLock locker = new AsyncLock();
        /// <summary>
        /// Milliseconds covering the write and every reply read of a single command.
        /// </summary>
        private const int CommunicationTimeout = 1500;

        protected override void Dispose(bool disposing) {
            if (disposing) {
                stream?.Dispose();
            }
            // Cleared even when not disposing, so after disposal the stream field is null.
            stream = null;
            base.Dispose(disposing);
        }

        private Task WriteAsync(string text) {
            return WriteAsync(text, CancellationToken.None);
        }
        private async Task WriteAsync(string text, CancellationToken token) {
            try {
                var data = Encoding.UTF8.GetBytes(text);
                // SendCommandAsync holds the lock from this write until the reply is read.
                await stream.WriteAsync(data, 0, data.Length, token);
            } catch (TimeoutException) {
                // Timeouts and cancellations pass through without being recorded in Exception, so
                // the device stays open.
                throw;
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception e) {
                // Setting Exception calls Dispose in the base class, which closes the stream and
                // raises DeviceClosed before the error is rethrown.
                Exception = e;
                throw;
            }
        }

        /// <summary>
        /// Reads one byte at a time until LF. An LF at index 0 is skipped, so blank lines never end
        /// the read. Once the buffer is full, i is pulled back to limit-1, so later bytes overwrite
        /// the last slot and an overlong line comes back cut to its first limit-1 bytes.
        /// </summary>
        private async Task<string> ReadLineAsync(int limit, CancellationToken token) {
            var buf = new byte[limit];
            int i = 0;
            for (; ; ) {
                if (i >= limit) --i;
                int n;
                // Already buffered bytes are read synchronously; the awaited read is used only
                // when the stream has to wait for data.
                if (stream.BytesToRead == 0) {
                    n = await stream.ReadAsync(buf, i, 1, token);
                } else {
                    n = stream.Read(buf, i, 1);
                }
                // A read that returns zero bytes means the stream has ended.
                if (n < 1)
                    throw new System.IO.EndOfStreamException();
                if (buf[i] == 0x0a) {
                    if (i != 0)
                        break;
                } else {
                    ++i;
                }
            }
            // The CR that precedes the LF is trimmed here.
            return Encoding.UTF8.GetString(buf, 0, i).TrimEnd('\r', '\n');
        }
        #endregion


        /// <summary>
        /// The command number and its arguments are joined with commas, so
        /// SendCommandAsync(18, 1, 30) sends "&gt;18,1,30\r\n".
        /// </summary>
        public async Task SendCommandAsync(int cmd, params int[] args) {
            // One command at a time: the lock is held from the write until the reply is read, so
            // concurrent commands cannot take each other's replies.
            using var held = await locker.LockAsync().ConfigureAwait(false);
            // The timer starts before the write, so the write and all reads share the 1500 ms.
            using var cancel = new CancellationTokenSource(CommunicationTimeout);
            // A command with no arguments becomes, for example, ">10\r\n".
            await WriteAsync(">" + string.Join(",", new[] { cmd }.Concat(args)) + "\r\n", cancel.Token);
            for (; ; ) {
                // Each reply line is cut to at most 127 bytes.
                var r = await ReadLineAsync(128, cancel.Token);
                // A line holding only CR is empty once trimmed and is skipped.
                if (r.Length == 0) continue;
                if (!r.StartsWith(">")) {
                    // A line that starts with none of T, B, N, M or Z counts as a measurement: its
                    // second comma field is parsed with the invariant culture into CurrentValue,
                    // and reading goes on. For example, "A,25" gives 25. A line that starts with
                    // one of those letters ends the command without changing any property.
                    if (!"TBNMZ".Contains(r[0])) { CurrentValue = double.Parse(r.Split(',')[1], CultureInfo.InvariantCulture); continue; }
                    break;
                }
                // A reply such as ">19,2,30" becomes the array {19, 2, 30}.
                var x = r.Substring(1).TrimEnd('\r', '\n')
                 .Split(',').Select(a => int.Parse(a)).ToArray();
                switch (x[0]) {
                    case 11:    // SET_DATETIME
                    case 10:    // GET_DATETIME
                        // The year arrives as an offset from 2000, the same form
                        // SyncDeviceTimeAsync sends.
                        DeviceTime = new DateTime(x[1] + 2000, x[2], x[3], x[4], x[5], x[6]);
                        break; 
		            case 18:    // SET_TIME
                    case 19:    // GET_TIME
			            // Minutes and seconds are combined into seconds: 2,30 gives 150.
			            RecordPeriod = x[1] * 60 + x[2];
			            break;
                    case 21:    // SET_KVALUE
                        // The K value comes back as its whole part and hundredths: 12,34 gives 12.34.
                        KValue = x[1] + x[2] / 100.0;
                        break;
                    default: break;
                }
                // Any ">" reply ends the wait, even one whose number differs from the command that
                // was sent.
                break;
            }
        }

        #region IProductContext
        public override string DevicePath {
            get { return _devicePath; }
        }
        public override string DeviceSerial {
            get { return _devicePath.Split('\\').Last(); }
        }
        public override string ProductName {
            get { return "LD-5R"; }
        }
        public string FirmVer {
            get { return "FIRMVER"; }
        }
        #endregion

        /// <summary>
        /// Declaration order here sets the order of DevicePropertyTraits. The DeviceTime setter
        /// ignores the value it is given and syncs to the local clock instead. The converters make
        /// sure RecordPeriod receives an int and KValue a double before the setters cast them.
        /// </summary>
        private static readonly List<PropertyTraitDetail> traits
            = new List<PropertyTraitDetail>() {
                MakeTrait<string>("DeviceSerial", PropertyType.DeviceSerial, null, null,
                    null,
                    m => Task.FromResult(m.DeviceSerial)
                ),
                MakeTrait<string>("FirmVer", PropertyType.HiddenReadOnly, null, null,
                    null,
                    m => Task.FromResult(m.FirmVer)
                ),
                MakeTrait<double>("CurrentValue", PropertyType.CurrentValue, null,
                    o => $"{o:0} CPM",
                    null,
                    m => Task.FromResult(m.CurrentValue)
                ),
                MakeTrait<DateTime>("DeviceTime", PropertyType.DeviceTime, null,
                    null,
                    (m, v) => m.SyncDeviceTimeAsync(),
                    m => Task.FromResult(m.DeviceTime)
                ),
                MakeTrait<double>("KValue", PropertyType.HiddenReadWrite, DefaultConverters.DoubleRange(0.01, 999.99),
                    o => $"{(double)o:000.00}",
                    (m, v) => m.SetKValueAsync((double)v),
                    m => Task.FromResult(m.KValue)
                ),
                MakeTrait<int>("RecordPeriod", PropertyType.GenericReadWrite, DefaultConverters.IntRange(1, 3600), 
                    o => $"{o} {Resources.Seconds}",
                    (m, v) => m.SetRecordPeriodAsync((int)v),
                    m => Task.FromResult(m.RecordPeriod)
                ),
            };

        #region CommonMonitorInterface
        public override IEnumerable<MonitorDevicePropretyTrait> DevicePropertyTraits {
            get { return traits.Select(t => t.trait); }
        }
        public override Task<object> GetDevicePropertyAsync(string name) {
            var detail = traits.FirstOrDefault(t => t.trait.Name == name);
            // For an unknown name, FirstOrDefault returns the default struct, whose getter is
            // null, so the result is a completed task holding null.
            return detail.getter?.Invoke(this) ?? Task.FromResult<object>(null);
        }
        public override Task SetDevicePropertyAsync(string name, object value) {
            var detail = traits.FirstOrDefault(t => t.trait.Name == name);
            // Unknown names and traits without a setter, such as CurrentValue, finish at once
            // without sending anything.
            return detail.setter?.Invoke(this, value) ?? Task.Delay(0);
        }
        public override async System.Threading.Tasks.Task ReloadValuesAsync() {
            // The two commands run one after the other, each taking the lock in turn. KValue is
            // not queried; it changes only when a reply to command 21 arrives.
            await SendCommandAsync(10);     // GET_DATETIME
            await SendCommandAsync(19);     // GET_TIME
        }
        #endregion CommonMonitorInterface

        #region yt-specific

        private double _currentValue;
        public double CurrentValue {
            get { return _currentValue; }
            private set {
                if (_currentValue != value) {
                    _currentValue = value;
                    RaisePropertyChanged();
                }
            }
        }
        public Task SetKValueAsync(double v) {
            // 12.34 becomes 1234 hundredths and is sent as 12 and 34. Math.Round rounds halves to
            // even.
            int hundredths = (int)Math.Round(v * 100);
            return SendCommandAsync(21, hundredths / 100, hundredths % 100);
        }
        private double _kValue;
        public double KValue {
            get { return _kValue; }
            private set {
                if (_kValue != value) {
                    _kValue = value;
                    RaisePropertyChanged();
                }
            }
        }

        public Task SyncDeviceTimeAsync() {
            var t = DateTime.Now;
            // Uses local time and sends the year minus 2000.
            return SendCommandAsync(11, t.Year - 2000, t.Month, t.Day, t.Hour, t.Minute, t.Second);
        }
        private DateTime _deviceTime;
        public DateTime DeviceTime {
            get { return _deviceTime; }
            private set {
                if (_deviceTime != value) {
                    _deviceTime = value;
                    RaisePropertyChanged();
                }
            }
        }

        public Task SetRecordPeriodAsync(int period)
            => SendCommandAsync(18, period / 60, period % 60);
        private int _recordPeriod;

        public int RecordPeriod {
            get { return _recordPeriod; }
            private set {
                if (_recordPeriod != value) {
                    _recordPeriod = value;
                    RaisePropertyChanged();
                }
            }
        }

        #endregion yt-specific

        #region SettingsItem

        /// <summary>
        /// Pairs the public trait description with untyped accessors so properties can be looked up
        /// by name.
        /// </summary>
        private struct PropertyTraitDetail {
            public MonitorDevicePropretyTrait trait;
            public Func<LD5RMonitor, object, Task> setter;
            public Func<LD5RMonitor, Task<object>> getter;
        }
        private static PropertyTraitDetail MakeTrait<T>(
            string name, PropertyType type, Func<string, object> converter, Func<object, string> formatter,
            Func<LD5RMonitor, T, Task> setter, Func<LD5RMonitor, Task<T>> getter
        ) {
            return new PropertyTraitDetail {
                trait = new MonitorDevicePropretyTrait {
                    Name = name, PropertyType = type, ValueType = typeof(T), Converter = converter, Formatter = formatter,
                },
                setter = setter == null ? null : new Func<LD5RMonitor, object, Task>((m, v) => setter(m, (T)v)),
                getter = m => getter(m).ContinueWith(t => ((object)t.Result))
            };
        }
        #endregion

        #region Download
        public Task<IEnumerable<string>> DownloadAsync() {
            return DownloadAsync(null);
        }

        public Task<IEnumerable<string>> DownloadAsync(IProgress<double> progress) {
            return Task.FromResult(Enumerable.Empty<string>());
        }

        public Task EraseStoredDataAsync() {
            // Command 49 is sent with no arguments.
            return SendCommandAsync(49);
        }
        #endregion Download
    }
}
