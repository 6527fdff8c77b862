/*
 * Drives PSNMMonitor's reader loop and commands without a port. Open creates the monitor without
 * running its constructor and fills its private fields by reflection, putting LineDevice where the
 * port stream would be. It then starts ReaderLoop. Each test pushes device lines with Send, waits
 * on monitor state with Until, and checks what the monitor wrote through Received.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zalmerix.GarneRel.Monitors;
using Zalmerix.Support;

namespace Zalmerix.Tests
{
    /// <summary>
    /// The P-Sensor's reader and commands over an in-memory line stream in place of its port,
    /// which only Windows opens.
    /// </summary>
    public class PSensorTests
    {
        [Fact]
        public async Task DownloadGivesTheRecordsAndLaterLinesLeaveTheReaderRunning()
        {
            var (monitor, device) = Open();
            var download = monitor.DownloadAsync();
            // The download request goes out as "d\n"; the reply is sent only after it appears, so
            // the monitor is already waiting for it.
            await Until(() => device.Received.Contains("d\n"));
            // The two lines starting with a comma carry the records, among % lines and a bare
            // comma line.
            device.Send("%0\n,2025-01-01T00:00:00,10\n,2025-01-01T00:01:00,11\n%100\n,\n");
            // The records come back without their leading comma.
            Assert.Equal(new[] { "2025-01-01T00:00:00,10", "2025-01-01T00:01:00,11" }, await download);
            // After the download the monitor's last write is "p\n".
            Assert.EndsWith("p\n", device.Received);

            // A record line after the download and a blank line are dropped; the reader goes on.
            device.Send(",late\n#5\n");
            await Until(() => monitor.CurrentValue == 5);
            device.Send("\n#6\n");
            await Until(() => monitor.CurrentValue == 6);
            // Until gives up silently, so this assert is the real check that the blank line did
            // not stop the reader.
            Assert.Equal(6, monitor.CurrentValue);
            // A null Exception shows that the dropped lines did not end the reader with an error.
            Assert.Null(monitor.Exception);
        }

        [Fact]
        public async Task NumbersToAndFromTheDeviceUseADotWhateverTheCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so culture-bound parsing or formatting
            // would misread "1.5" or write "0,25".
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var (monitor, device) = Open();
                device.Send("K1.5\n");
                // KValue starts at 0 because the uninitialised monitor's fields are all zero.
                await Until(() => monitor.KValue != 0);
                Assert.Equal(1.5, monitor.KValue);
                await monitor.SetKValueAsync(0.25);
                // Setting the K value writes "k0.25" and then "q".
                Assert.EndsWith("k0.25\nq\n", device.Received);
            }
            finally
            {
                // Restored so this thread is not left in de-DE for later code.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public async Task ASerialWithNoReplyTimesOutAndTheDeviceIsStillResumed()
        {
            var (monitor, device) = Open();
            // LineDevice never answers, so the command times out.
            await Assert.ThrowsAsync<TimeoutException>(() => monitor.SetSerialStringAsync("ab1"));
            // "ab1" went out upper-cased and zero-padded to six digits, as "!AB000001", and "p\n"
            // was still written after the timeout.
            Assert.EndsWith("!AB000001\np\n", device.Received);
        }

        /// <summary>
        /// Builds the monitor as its constructor would around an opened port, and starts its reader.
        /// </summary>
        static (PSNMMonitor, LineDevice) Open()
        {
            // GetUninitializedObject skips the constructor, so no port is opened; the fields these
            // tests reach are set below, and any other stays null or zero.
            var monitor = (PSNMMonitor)RuntimeHelpers.GetUninitializedObject(typeof(PSNMMonitor));
            var device = new LineDevice();
            Set(monitor, "stream", device);
            Set(monitor, "locker", new AsyncLock());
            Set(monitor, "_bufferSize", 64);
            Set(monitor, "currentValueSlot", new TaskCompletionSource<double>());
            Set(monitor, "_firmVer", "");
            // Whatever ReaderLoop returns is dropped; the tests then rely on the reader going on
            // in the background while they Send.
            typeof(PSNMMonitor).GetMethod("ReaderLoop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(monitor, null);
            return (monitor, device);
        }

        /// <summary>
        /// A misspelt or renamed field makes GetField return null, and SetValue then throws
        /// NullReferenceException.
        /// </summary>
        static void Set(object o, string field, object value)
            => typeof(PSNMMonitor).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);

        static async Task Until(Func<bool> done)
        {
            // Polls up to 300 times at 10 ms, about three seconds, and then returns without
            // failing; the caller's asserts decide the outcome.
            for (int i = 0; i < 300 && !done(); ++i)
                await Task.Delay(10);
        }

        /// <summary>
        /// Hands the reader what Send gives it and keeps what the monitor writes.
        /// </summary>
        sealed class LineDevice : Stream
        {
            /// <summary>
            /// Bytes queued by Send and taken by ReadAsync; the lock is needed because Send and the
            /// reader run on different threads.
            /// </summary>
            readonly List<byte> incoming = new List<byte>();
            /// <summary>
            /// Counts Sends, not bytes. When one read takes the bytes of several Sends, a leftover
            /// count only costs an extra pass that finds nothing and waits again.
            /// </summary>
            readonly SemaphoreSlim arrived = new SemaphoreSlim(0);
            readonly StringBuilder received = new StringBuilder();

            public string Received { get { lock (received) return received.ToString(); } }

            public void Send(string text)
            {
                lock (incoming) incoming.AddRange(Encoding.ASCII.GetBytes(text));
                arrived.Release();
            }

            public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
            {
                for (; ; )
                {
                    lock (incoming)
                    {
                        if (incoming.Count > 0)
                        {
                            // A Send longer than the reader's count is split over several reads;
                            // for example, 100 queued bytes and a count of 64 give 64 and then 36.
                            int n = Math.Min(count, incoming.Count);
                            incoming.CopyTo(0, buffer, offset, n);
                            incoming.RemoveRange(0, n);
                            return n;
                        }
                    }
                    // A cancelled token ends the wait by throwing OperationCanceledException out
                    // of ReadAsync.
                    await arrived.WaitAsync(token);
                }
            }

            /// <summary>
            /// Writes complete at once and are only recorded as ASCII for Received.
            /// </summary>
            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
            {
                lock (received) received.Append(Encoding.ASCII.GetString(buffer, offset, count));
                return Task.CompletedTask;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            /// <summary>
            /// The synchronous Read and Write throw, so only the async overloads carry data.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
