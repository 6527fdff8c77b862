/*
 * Drives a sensor over either a private WinUSB interface or a serial port, using a line-based text
 * protocol in which the host sends newline-separated commands and the device answers with lines
 * whose first character tags their meaning. A background reader loop, started once per device,
 * owns all reading after construction: it splits incoming bytes into lines and either updates
 * observable properties or completes the pending TaskCompletionSource of whichever request is
 * waiting. Public request methods register such a source under the shared lock, write their
 * command (usually opened by "\ns\n"), await the reply under a timeout, and then send "p\n". The
 * serial number comes from a USB string descriptor when one is present, or else from probing the
 * device.
 */
using MadWizard.WinUSBNet;
using Zalmerix.IO;
using Zalmerix.GarneRel.Properties;
using Zalmerix.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Zalmerix.GarneRel.Monitors
{
	/// <summary>
	/// Exposes device settings both as typed properties and through the name-keyed trait table at
	/// the end of the class, and supports downloading recorded data.
	/// </summary>
	public class PSNMMonitor
		: MonitorDeviceBase, IRecordedDataDownloadable
	{
		/// <summary>
		/// Device interface class used to find the WinUSB path; when no path exists for it, the
		/// constructor falls back to a serial port.
		/// </summary>
		public static readonly Guid GUID_PrivateWinUSB = new Guid("{B4D41166-F309-457F-92AD-1359B051A5A3}");
		/// <summary>
		/// Claims devices by USB vendor and product ID and builds their descriptions through
		/// GetMonitorDescriptionAsync.
		/// </summary>
		public class PSNMMonitorFactory
			: IMonitorDeviceFactory
		{
			#region IMonitorDeviceFactory
			public Task<MonitorDeviceDescription> CreateAsync(DeviceDescription desc, CancellationToken token)
			{
				return GetMonitorDescriptionAsync(desc, token);
			}

			public bool IsCreatable(DeviceDescription desc)
			{
				return desc.VID == 0x130a && desc.PID == 0x5740;
			}
			#endregion
		}

		#region Serial Communication
		/// <summary>
		/// Milliseconds allowed for short command exchanges and for the closing "p\n" writes.
		/// </summary>
		private const int CommunicationTimeout = 5000;
		private Stream stream;
		/// <summary>
		/// Serializes writes and guards the task-source and progress fields that are shared between
		/// request methods and the reader loop.
		/// </summary>
		private AsyncLock locker = new AsyncLock();
		/// <summary>
		/// Read chunk size for the reader loop: 64 bytes over WinUSB, reset to 1 for a serial port.
		/// </summary>
		private int _bufferSize = 64;
		private string _devicePath;
		/// <summary>
		/// Set by SetSerialStringAsync before it writes the command; completed by the reader when a
		/// '!' line arrives.
		/// </summary>
		private TaskCompletionSource<string> setSerialTaskSource;
		private string _deviceSerial;

		private IProgress<double> progressTarget;
		/// <summary>
		/// Collects ',' data lines during a download; the reader swaps it for a fresh list when the
		/// empty ',' terminator arrives.
		/// </summary>
		private List<string> dumpBuffer;
		private TaskCompletionSource<List<string>> dumpBufferTaskSource;

		private TaskCompletionSource<int> eraseTaskSource;

		private DateTime _deviceTime;
		private int _recordPeriod;
		private double _kValue;
		private bool _alwaysMobile;
		private bool _dontOverlap;

		private double _currentValue;
		/// <summary>
		/// Completed by the CurrentValue setter on every parsed '#' line, whether or not the value
		/// changed, then replaced so the next waiter gets a new slot.
		/// </summary>
		private TaskCompletionSource<double> currentValueSlot = new TaskCompletionSource<double>();

		private string _firmVer = "";


		/// <summary>
		/// Opens the transport only; the reader loop is started separately by the description
		/// factory.
		/// </summary>
		private PSNMMonitor(DeviceDescription info)
		{
			try
			{
				_devicePath = HDevInfo.GetDeviceInterfacePath(info.InstanceId, GUID_PrivateWinUSB);
				if (!string.IsNullOrEmpty(_devicePath))
				{
					USBDevice dev = null;
					try
					{
						dev = new USBDevice(_devicePath);
						// Prefers a CDC data interface, then a vendor-specific one, then whatever
						// interface comes first.
						var interf = dev.Interfaces.FirstOrDefault(t => t.BaseClass == USBBaseClass.CDCData)
							?? dev.Interfaces.FirstOrDefault(t => t.BaseClass == USBBaseClass.VendorSpecific)
							?? dev.Interfaces.FirstOrDefault();
						this.stream = new WinUsbInterfaceStream(interf);
						this.stream.Flush();
						// Clearing the local once the stream is built keeps the finally block from
						// disposing the device; it is disposed only if building the stream threw.
						dev = null;
					}
					finally
					{
						dev?.Dispose();
					}
				}
				else
				{
					// Serial fallback: the COM port name if the device has one, otherwise the USB
					// device interface path.
					_devicePath = HDevInfo.GetDeviceRegistryProperty(info.InstanceId, HDevInfo.Guids.DEVINTERFACE_COMPORT, "PortName")
						?? HDevInfo.GetDeviceInterfacePath(info.InstanceId, HDevInfo.Guids.DEVINTERFACE_USB_DEVICE);
					// A port name such as "COM12" becomes "\\.\COM12", the device-namespace form,
					// which also works for port numbers above 9.
					if (_devicePath.StartsWith("COM"))
					{
						_devicePath = "\\\\.\\" + _devicePath;
					}

					// One-byte reads let the reader loop see each byte as soon as the serial port
					// delivers it.
					this._bufferSize = 1;
					this.stream = new AsyncSerialStream(_devicePath)
					{
						ReadTimeout = -1,
					};
				}
			}
			catch (USBException ex)
			{
				// Converts WinUSB errors into the exception type produced by the stream wrapper,
				// so callers see one kind of failure.
				throw WinUsbInterfaceStream.WrapException(ex);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				stream?.Dispose();
			}
			this.stream = null;
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds a description whose factory opens a new instance and starts its reader loop; when
		/// the serial has to be probed, the probing instance is disposed before that factory ever
		/// runs.
		/// </summary>
		static async Task<MonitorDeviceDescription> GetMonitorDescriptionAsync(DeviceDescription info, CancellationToken token)
		{
			// A non-empty string descriptor at this index is taken directly as the serial, with no
			// traffic to the device.
			var ident = info.GetUsbStringDescriptor(0x81);

			if (!string.IsNullOrEmpty(ident))
			{
				return new MonitorDeviceDescription(
					typeof(PSNMMonitor),
					"P-Sensor",
					ident,
					info.InstanceId,
					() =>
					{
						var d = new PSNMMonitor(info)
						{
							_deviceSerial = ident,
						};
						d.ReaderLoop();
						return Task.FromResult(d as MonitorDeviceBase);
					});
			}
			else
			{
				using (var d = new PSNMMonitor(info))
				{
					try
					{
						await d.stream.FlushAsync(token).ConfigureAwait(false);
						// Each "\ns\n" write gets 200 ms; a timed-out write is retried with the
						// same index, so the loop ends only after three successful writes or when
						// the outer token is cancelled.
						for (int i = 0; i < 3; ++i)
						{
							try
							{
								var ct = new CancellationTokenSource(200);
								await d.WriteAsync("\ns\n", ct.Token);
							}
							catch (OperationCanceledException)
							{
								token.ThrowIfCancellationRequested();
								--i;
							}
						}
						await d.stream.FlushAsync(token);
						// Polls with "!\n" until a line starting with '!' comes back; its
						// remainder is the serial, so "!AB000012" gives "AB000012". Blank lines
						// and 200 ms timeouts just repeat the poll.
						while (ident == null)
						{
							token.ThrowIfCancellationRequested();
							try
							{
								var ct = new CancellationTokenSource(200);
								await d.WriteAsync("!\n", ct.Token);
								var line = await d.ReadLineAsync(64, ct.Token);
								if (line.Length == 0)
								{
									continue;
								}
								if (line[0] == '!')
								{
									ident = line.Substring(1).Trim();
									break;
								}
							}
							catch (OperationCanceledException)
							{
							}
						}
					}
					finally
					{
						// Runs on success, failure or cancellation, so the probe always ends with
						// "p" followed by an empty line.
						await d.WriteAsync("p\n", token);
						await d.WriteAsync("\n", token);
					}
					return new MonitorDeviceDescription(
						typeof(PSNMMonitor),
						"P-Sensor",
						ident,
						info.InstanceId,
						() =>
						{
							var d2 = new PSNMMonitor(info)
							{
								_deviceSerial = ident,
							};
							d2.ReaderLoop();
							return Task.FromResult(d2 as MonitorDeviceBase);
						});
				}
			}
		}


		Task WriteAsync(string text)
		{
			return WriteAsync(text, CancellationToken.None);
		}

		/// <summary>
		/// Encodes the text as UTF-8 and writes it while holding the lock, so concurrent commands
		/// do not interleave. Timeouts and cancellations are rethrown unchanged; any other error is
		/// first recorded in Exception.
		/// </summary>
		async Task WriteAsync(string text, CancellationToken token)
		{
			try
			{
				var data = Encoding.UTF8.GetBytes(text);
				using (await locker.LockAsync(token).ConfigureAwait(false))
				{
					await this.stream.WriteAsync(data, 0, data.Length, token);
				}
			}
			catch (TimeoutException)
			{
				throw;
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				Exception = ex;
				throw;
			}
		}

		/// <summary>
		/// Reads one byte at a time until a newline and returns the text before it, without the
		/// newline. Newlines that arrive while nothing has been read yet are skipped, so empty
		/// lines never end the read.
		/// </summary>
		async Task<string> ReadLineAsync(int limit, CancellationToken token)
		{
			var buf = new byte[limit];
			int start = 0;
			while (true)
			{
				// At the limit, the index steps back, so each extra byte overwrites the last slot;
				// with limit 64, at most 63 stored bytes plus the newline fit, and a longer line
				// keeps its first 63 bytes with only the final one replaced.
				if (start >= limit)
				{
					--start;
				}
				if (await stream.ReadAsync(buf, start, 1, token) < 1)
				{
					throw new EndOfStreamException();
				}
				if (buf[start] != '\n')
				{
					++start;
				}
				else
				{
					if (start != 0)
					{
						break;
					}
				}
			}
			return Encoding.UTF8.GetString(buf, 0, start);
		}

		/// <summary>
		/// Parses with the invariant culture and invokes the action only on success; text that does
		/// not parse is ignored silently. The int and DateTime overloads below use the current
		/// culture.
		/// </summary>
		void TryParseAndDo(string s, Action<double> f)
		{
			double v;
			if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
			{
				f(v);
			}
		}
		void TryParseAndDo(string s, Action<int> f)
		{
			int v;
			if (int.TryParse(s, out v))
			{
				f(v);
			}
		}
		void TryParseAndDo(string s, Action<DateTime> f)
		{
			DateTime v;
			if (DateTime.TryParse(s, out v))
			{
				f(v);
			}
		}

		/// <summary>
		/// Runs until the stream ends or fails; the error is then stored in Exception and no
		/// further lines are handled. Being async void, callers cannot await it.
		/// </summary>
		async void ReaderLoop()
		{
			try
			{
				this.dumpBuffer = new List<string>();
				byte[] buffer;

				// Asks for the initial state; the answers arrive as tagged lines handled by the
				// switch below.
				await WriteAsync("\ns\n").ConfigureAwait(false);
				await WriteAsync("t\nk\np\nv\n");
				await WriteAsync("f\n#\nq\n");

				int bufLen = 0;
				buffer = new byte[_bufferSize];
				while (true)
				{
					// When the bytes already buffered hold a full line, the read is skipped so
					// lines that arrived together are handled one after another.
					if (!buffer.Take(bufLen).Contains((byte)'\n'))
					{
						var newBuffer = new byte[bufLen + _bufferSize];
						Buffer.BlockCopy(buffer, 0, newBuffer, 0, buffer.Length);

						// The buffer is grown by _bufferSize before each read, and the new bytes
						// are appended after bufLen.
						int len = await stream.ReadAsync(newBuffer, bufLen, _bufferSize).ConfigureAwait(false);
						if (len <= 0)
						{
							throw new EndOfStreamException();
						}

						buffer = newBuffer;
						bufLen += len;
						// Without a newline in the new bytes, the buffer is trimmed to its valid
						// length and reading continues until a line is complete.
						if (!buffer.Skip(bufLen - len).Take(len).Contains((byte)'\n'))
						{
							buffer = buffer.Take(bufLen).ToArray();
							continue;
						}
					}

					var lineLength = buffer.TakeWhile(x => x != '\n').Count();
					// Each line begins with a one-character tag that selects the handler below;
					// the text after the tag is the payload. "#123" gives tag '#' and payload
					// "123".
					// A blank line has no tag; it gives an empty payload and matches no handler.
					var line = lineLength == 0 ? "" : Encoding.UTF8.GetString(buffer, 1, lineLength - 1);
					char identifier = (char)buffer[0];

					// Drops the handled line together with its newline; with a 10-byte buffer and
					// a 4-byte line, bytes 5 to 9 remain and bufLen becomes 5.
					buffer = buffer.Take(bufLen).Skip(lineLength + 1).ToArray();
					bufLen -= lineLength + 1;

					switch (identifier)
					{
						case 'v':
							FirmVer = line;
							break;

						case '#':
							TryParseAndDo(line, (double v) => { this.CurrentValue = v; });
							break;

						case 'T':
							// A bare 'T' line makes the host push its own clock to the device
							// instead of reading the device's time.
							if (line.Length == 0)
							{
								await SyncDeviceTimeAsync();
							}
							else
							{
								TryParseAndDo(line, (DateTime v) => { this.DeviceTime = v; });
							}
							break;

						case 'P':
							TryParseAndDo(line, (int v) => { this.RecordPeriod = v; });
							break;

						case 'K':
							TryParseAndDo(line, (double v) => { this.KValue = v; });
							break;

						// Each flag letter in the payload sets one setting: lower case clears it
						// and upper case sets it; any other letter is ignored.
						case 'f':
							foreach (var c in line)
							{
								switch (c)
								{
									case 'a':
										this.DontOverlap = false;
										break;

									case 'A':
										this.DontOverlap = true;
										break;

									case 'c':
										this.AlwaysMobileMode = false;
										break;

									case 'C':
										this.AlwaysMobileMode = true;
										break;
								}
							}
							break;

						case 'e':
							using (await locker.LockAsync())
							{
								// The erase is confirmed only when the payload reads "rased", that
								// is, the whole line reads "erased".
								if (line.StartsWith("rased"))
								{
									this.eraseTaskSource?.TrySetResult(0);
								}
							}
							break;

						case '!':
							using (await locker.LockAsync())
							{
								this._deviceSerial = line;
								this.setSerialTaskSource?.TrySetResult(line);
								RaisePropertyChanged(nameof(DeviceSerial));
							}
							break;

						case ',':
							if (line.Length == 0)
							{
								// The empty ',' line ends a download: the collected lines are
								// handed to the waiting source, and a fresh list is put in place
								// for the next one.
								var dumped = Interlocked.Exchange(ref this.dumpBuffer, new List<string>());
								try
								{
									using (await locker.LockAsync())
									{
										this.dumpBufferTaskSource?.TrySetResult(dumped);
									}
								}
								catch { }
							}
							else
							{
								// Before any download, and again after one finishes, dumpBuffer is
								// null, so a stray ',' line is dropped.
								this.dumpBuffer?.Add(line);
							}
							break;

						case '%':
							using (await locker.LockAsync())
							{
								TryParseAndDo(line, (double d) => { this.progressTarget?.Report(d); });
							}
							break;
					}
				}
			}
			catch (Exception ex)
			{
				Exception = ex;
			}
		}
		#endregion

		public override string DevicePath => _devicePath;

		/// <summary>
		/// Accepts two word characters followed by one to six digits; the prefix is upper-cased and
		/// the number zero-padded to six digits, so "ab12" gives "AB000012", while "ab1234567"
		/// throws.
		/// </summary>
		private static string VerifySerialString(string serial)
		{
			var m = Regex.Match(serial, @"^(\w\w)(\d{1,6})$");
			if (!m.Success)
			{
				throw new SerialFormatException("XX999999");
			}
			return m.Groups[1].Value.ToUpperInvariant() + int.Parse(m.Groups[2].Value).ToString("000000");
		}

		/// <summary>
		/// One 5-second token covers taking the lock, writing and waiting for the echoed '!' line.
		/// A cancelled wait becomes TimeoutException.
		/// </summary>
		public async Task SetSerialStringAsync(string serial)
		{
			serial = VerifySerialString(serial);
			var cts = new CancellationTokenSource(CommunicationTimeout);
			var tcs = new TaskCompletionSource<string>();

			// The source is registered before the command is written, so an echo that arrives
			// quickly is not missed.
			using (await locker.LockAsync(cts.Token).ConfigureAwait(false))
			{
				setSerialTaskSource = tcs;
			}

			try
			{
				await WriteAsync("\ns\n!" + serial + "\n", cts.Token);
				using (cts.Token.Register(() => tcs.TrySetCanceled()))
				{
					string s = await tcs.Task;
					// Compares the echo case-insensitively; a different serial counts as a failed
					// write.
					if (s.ToUpper() != serial.ToUpper())
					{
						throw new InvalidOperationException("set serial failed");
					}
				}
			}
			catch (OperationCanceledException)
			{
				if (cts.IsCancellationRequested)
				{
					throw new TimeoutException("SetString");
				}
				else
				{
					throw;
				}
			}
			finally
			{
				// The closing "p" gets a fresh timed token, so it is still sent after a timeout.
				await WriteAsync("p\n", new CancellationTokenSource(CommunicationTimeout).Token);
			}
		}

		public override string DeviceSerial => _deviceSerial;

		public override string ProductName => "P-Sensor";

		/// <summary>
		/// Shortcut for DownloadAsync without progress reporting.
		/// </summary>
		public Task<IEnumerable<string>> DownloadAsync()
		{
			return DownloadAsync(null);
		}

		/// <summary>
		/// Reports NaN at the start and end and passes intermediate '%' values to progress. Returns
		/// the ',' data lines gathered until the terminator, or throws TimeoutException after five
		/// minutes.
		/// </summary>
		public async Task<IEnumerable<string>> DownloadAsync(IProgress<double> progress)
		{
			if (progress != null)
			{
				progress.Report(double.NaN);
			}
			var timeout = TimeSpan.FromMinutes(5);
			var cts = new CancellationTokenSource(timeout);
			var tcs = new TaskCompletionSource<List<string>>();

			using (await locker.LockAsync(cts.Token).ConfigureAwait(false))
			{
				this.progressTarget = progress;
				this.dumpBufferTaskSource = tcs;
			}

			// Clears the collection before the command so that lines from earlier traffic are not
			// returned.
			Interlocked.Exchange(ref this.dumpBuffer, new List<string>());
			try
			{
				await WriteAsync("\ns\nd\n", cts.Token);
				using (cts.Token.Register(() => tcs.TrySetCanceled()))
				{
					return await tcs.Task;
				}
			}
			catch (OperationCanceledException)
			{
				if (cts.IsCancellationRequested)
				{
					throw new TimeoutException(nameof(DownloadAsync));
				}
				else
				{
					throw;
				}
			}
			finally
			{
				// Clearing the buffer makes the reader drop ',' lines that arrive after this
				// download has ended.
				Interlocked.Exchange(ref this.dumpBuffer, null);
				await WriteAsync("p\n", new CancellationTokenSource(CommunicationTimeout).Token);
				if (progress != null)
				{
					progress.Report(double.NaN);
				}
			}
		}

		/// <summary>
		/// Requests all 512 pages one at a time with "d{i}" and concatenates their lines in page
		/// order. The whole run shares one five-minute limit.
		/// </summary>
		public async Task<List<string>> ForceDownloadAllAsync(IProgress<double> progress)
		{
			var ret = new List<string>();
			if (progress != null)
			{
				progress.Report(double.NaN);
			}
			var timeout = TimeSpan.FromMinutes(5);
			var cts = new CancellationTokenSource(timeout);
			try
			{
				await WriteAsync("\n", cts.Token);
				for (int i = 0; i < 512; ++i)
				{
					var tcs = new TaskCompletionSource<List<string>>();

					using (await locker.LockAsync(cts.Token).ConfigureAwait(false))
					{
						// Percent lines from the device are not forwarded here; progress is
						// reported per page below.
						this.progressTarget = null;
						this.dumpBufferTaskSource = tcs;
					}
					Interlocked.Exchange(ref this.dumpBuffer, new List<string>());
					await WriteAsync($"s\nd{i}\n", cts.Token);
					using (cts.Token.Register(() => tcs.TrySetCanceled()))
					{
						ret.AddRange(await tcs.Task);
					}
					if (progress != null)
					{
						// After page i, reports i/512, so the first page gives 0 and the last
						// gives 511/512, just under 1.
						progress.Report(i / 512.0);
					}
					await WriteAsync("p\n", cts.Token);
				}
			}
			catch (OperationCanceledException)
			{
				if (cts.IsCancellationRequested)
				{
					throw new TimeoutException(nameof(ForceDownloadAllAsync));
				}
				else
				{
					throw;
				}
			}
			finally
			{
				Interlocked.Exchange(ref this.dumpBuffer, null);
				await WriteAsync("p\n", new CancellationTokenSource(CommunicationTimeout).Token);
			}
			return ret;
		}


		/// <summary>
		/// Sends the erase command and waits up to one minute for the "erased" line.
		/// </summary>
		public async Task EraseStoredDataAsync()
		{
			var timeout = TimeSpan.FromMinutes(1);
			var cts = new CancellationTokenSource(timeout);
			var tcs = new TaskCompletionSource<int>();

			using (await locker.LockAsync(cts.Token).ConfigureAwait(false))
			{
				this.eraseTaskSource = tcs;
			}

			try
			{
				await WriteAsync("\ns\ne\n", cts.Token);

				using (cts.Token.Register(() => tcs.TrySetCanceled()))
				{
					await tcs.Task;
				}
			}
			catch (OperationCanceledException)
			{
				if (cts.IsCancellationRequested)
				{
					throw new TimeoutException("EraseStoredData");
				}
				else
				{
					throw;
				}
			}
			finally
			{
				await WriteAsync("p\n", new CancellationTokenSource(CommunicationTimeout).Token);
			}
		}



		#region Device Time
		/// <summary>
		/// Sends the host's local time in the sortable "s" pattern (yyyy-MM-ddTHH:mm:ss) followed
		/// by "Z". DeviceTime is not updated here; it changes only when the device reports a 'T'
		/// line.
		/// </summary>
		public Task SyncDeviceTimeAsync()
		{
			return WriteAsync("\ns\nt" + DateTime.Now.ToString("s") + "Z\nq\n", new CancellationTokenSource(CommunicationTimeout).Token);
		}

		public DateTime DeviceTime
		{
			get => _deviceTime;
			private set
			{
				if (_deviceTime != value)
				{
					_deviceTime = value;
					RaisePropertyChanged(nameof(DeviceTime));
				}
			}
		}
		#endregion

		#region Record Period
		/// <summary>
		/// Writes the period as a plain integer with no range check; the range 1 to 3600 is applied
		/// only by the trait converter below.
		/// </summary>
		public async Task SetRecordPeriodAsync(int period)
		{
			await WriteAsync("\ns\np" + period + "\nq\n", new CancellationTokenSource(CommunicationTimeout).Token);
		}
		public int RecordPeriod
		{
			get => _recordPeriod;
			private set
			{
				if (_recordPeriod != value)
				{
					_recordPeriod = value;
					RaisePropertyChanged(nameof(RecordPeriod));
				}
			}
		}
		#endregion

		#region K Value
		public async Task SetKValueAsync(double kvalue)
		{
			// The value is formatted with the invariant culture, so the decimal separator is a dot.
			await WriteAsync("\ns\nk" + kvalue.ToString(CultureInfo.InvariantCulture) + "\nq\n", new CancellationTokenSource(CommunicationTimeout).Token);
		}
		public double KValue
		{
			get => _kValue;
			private set
			{
				if (_kValue != value)
				{
					_kValue = value;
					RaisePropertyChanged(nameof(KValue));
				}
			}
		}
		#endregion

		#region Always Mobile Mode
		/// <summary>
		/// "fC" sets the mode and "fc" clears it, the same letters the reader parses from 'f'
		/// lines.
		/// </summary>
		public async Task SetAlwaysMobileModeAsync(bool enable)
		{
			await WriteAsync(enable ? "\ns\nfC\nq\n" : "\ns\nfc\nq\n", new CancellationTokenSource(CommunicationTimeout).Token);
		}
		public bool AlwaysMobileMode
		{
			get => _alwaysMobile;
			private set
			{
				if (_alwaysMobile != value)
				{
					_alwaysMobile = value;
					RaisePropertyChanged(nameof(AlwaysMobileMode));
				}
			}
		}
		#endregion

		#region Don't Overlap
		/// <summary>
		/// "fA" sets the flag and "fa" clears it.
		/// </summary>
		public async Task SetDontOverlapAsync(bool dont)
		{
			await WriteAsync(dont ? "\ns\nfA\nq\n" : "\ns\nfa\nq\n", new CancellationTokenSource(CommunicationTimeout).Token);
		}
		public bool DontOverlap
		{
			get => _dontOverlap;
			private set
			{
				if (_dontOverlap != value)
				{
					_dontOverlap = value;
					RaisePropertyChanged(nameof(DontOverlap));
				}
			}
		}
		#endregion

		public Task SendResetCommandAsync() => WriteAsync("\ns\nx\n", new CancellationTokenSource(CommunicationTimeout).Token);

		#region IMonitorDevice

		/// <summary>
		/// Requests fresh values and waits until a '#' reply completes the current-value slot. Any
		/// cancellation, including the five-second timeout, is reported as TimeoutException.
		/// </summary>
		public override async Task ReloadValuesAsync()
		{
			var cts = new CancellationTokenSource(CommunicationTimeout);
			// The slot is taken before the request is written, so a reply that comes at once still
			// completes the slot awaited here.
			var slot = currentValueSlot;
			try
			{
				await WriteAsync("\ns\nt\nk\np\n#\nq\n", cts.Token);
				using (cts.Token.Register(() => slot.TrySetCanceled()))
				{
					await slot.Task;
				}
			}
			catch (OperationCanceledException)
			{
				throw new TimeoutException("ReloadValueAsync");
			}
		}

		public double CurrentValue
		{
			get => _currentValue;
			private set
			{
				if (_currentValue != value)
				{
					_currentValue = value;
					RaisePropertyChanged(nameof(CurrentValue));
				}
				// The slot is completed even when the value is unchanged, so ReloadValuesAsync
				// still finishes when the device repeats the previous reading.
				currentValueSlot.TrySetResult(value);
				currentValueSlot = new TaskCompletionSource<double>();
			}
		}

		public string FirmVer
		{
			get => _firmVer;
			private set
			{
				if (_firmVer != value)
				{
					_firmVer = value;
					RaisePropertyChanged(nameof(FirmVer));
				}
			}
		}

		#region Device Property Access

		/// <summary>
		/// Pairs a published trait with untyped accessors so that properties can be read and
		/// written by name.
		/// </summary>
		struct PropertyTraitDetail
		{
			public MonitorDevicePropretyTrait trait;
			public Func<PSNMMonitor, object, Task> setter;
			public Func<PSNMMonitor, Task<object>> getter;
		}

		/// <summary>
		/// Wraps typed accessors: the setter casts the incoming object to T, and the getter boxes
		/// the result of the typed task.
		/// </summary>
		static PropertyTraitDetail MakeTrait<T>(string name, PropertyType type, Func<string, object> converter, Func<object, string> formatter, Func<PSNMMonitor, T, Task> setter, Func<PSNMMonitor, Task<T>> getter)
		{
			return new PropertyTraitDetail()
			{
				trait = new MonitorDevicePropretyTrait()
				{
					Name = name,
					PropertyType = type,
					ValueType = typeof(T),
					Converter = converter,
					Formatter = formatter,
				},
				setter = (m, v) => setter(m, (T)v),
				getter = (m) => getter(m).ContinueWith(t => (object)t.Result),
			};
		}

		public struct SerialNumberString
		{
			public char Prefix1;
			public char Prefix2;
			public uint Number;
		}

		/// <summary>
		/// The order of this list is the order in which DevicePropertyTraits reports properties;
		/// converters validate text input, and formatters render values for display.
		/// </summary>
		static readonly List<PropertyTraitDetail> traits = new List<PropertyTraitDetail>()
		{
			MakeTrait<string>("DeviceSerial", PropertyType.DeviceSerial,
				s => VerifySerialString(s),
				null,
				(m, v) => m.SetSerialStringAsync(v),
				m => Task.FromResult(m.DeviceSerial)),

			MakeTrait<string>("FirmVer", PropertyType.HiddenReadOnly,
				null,
				s => s.ToString(),
				null,
				m => Task.FromResult(m.FirmVer)),

			MakeTrait<double>("CurrentValue", PropertyType.CurrentValue,
				null,
				o => string.Format("{0:0} ug/m^3", o),
				null,
				m => Task.FromResult(m.CurrentValue)),

			MakeTrait<DateTime>("DeviceTime", PropertyType.DeviceTime,
				null,
				null,
				(m, v) => m.SyncDeviceTimeAsync(),
				m => Task.FromResult(m.DeviceTime)),

			MakeTrait<double>("KValue", PropertyType.HiddenReadWrite,
				DefaultConverters.DoubleRange(0.01, 100),
				o => string.Format("{0:00.00}", o),
				(m, v) => m.SetKValueAsync(v),
				m => Task.FromResult(m.KValue)),

			MakeTrait<int>("RecordPeriod", PropertyType.GenericReadWrite,
				DefaultConverters.IntRange(1, 3600),
				o => string.Format("{0} {1}", o, Resources.Seconds),
				(m, v) => m.SetRecordPeriodAsync(v),
				m => Task.FromResult(m.RecordPeriod)),

			MakeTrait<bool>("DontOverlap", PropertyType.HiddenReadOnly,
				null,
				o => (bool?)o == true ? Resources.DontOverlapTrue : Resources.DontOverlapFalse,
				(m, v) => m.SetDontOverlapAsync(v),
				m => Task.FromResult(m.DontOverlap)),

			MakeTrait<bool>("AlwaysMobileMode", PropertyType.HiddenReadWrite,
				null,
				o => (bool?)o == true ? Resources.AlwaysMobileModeTrue : Resources.AlwaysMobileModeFalse,
				(m, v) => m.SetAlwaysMobileModeAsync(v),
				m => Task.FromResult(m.AlwaysMobileMode)),
		};
		/// <summary>
		/// Property names must be unique, because ToDictionary throws on a duplicate key.
		/// </summary>
		static readonly Dictionary<string, PropertyTraitDetail> traitsDic = traits.ToDictionary(t => t.trait.Name);

		public override IEnumerable<MonitorDevicePropretyTrait> DevicePropertyTraits => traits.Select(t => t.trait);

		/// <summary>
		/// Looks up the trait by its exact name; an unknown name throws KeyNotFoundException.
		/// </summary>
		public override Task<object> GetDevicePropertyAsync(string name)
		{
			return traitsDic[name].getter(this);
		}

		public override Task SetDevicePropertyAsync(string name, object value)
		{
			return traitsDic[name].setter(this, value);
		}
		#endregion

		#endregion
	}
}
