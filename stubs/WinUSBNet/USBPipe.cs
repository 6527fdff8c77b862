// Replacement for MadWizard.WinUSBNet, which no registry here serves: a pipe of a WinUSB
// interface. Every transfer is an overlapped one, so a read waiting on the IN pipe does not hold
// up a write on the OUT pipe.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MadWizard.WinUSBNet
{
    public class USBPipe
    {
        readonly IntPtr handle;
        readonly byte pipeId;

        internal USBPipe(IntPtr handle, byte pipeId)
        {
            this.handle = handle;
            this.pipeId = pipeId;
        }

        public int Read(byte[] buffer) => Read(buffer, 0, buffer.Length);

        public int Read(byte[] buffer, int offset, int length) => EndRead(BeginRead(buffer, offset, length, null, null));

        public void Write(byte[] buffer) => Write(buffer, 0, buffer.Length);

        public void Write(byte[] buffer, int offset, int length) => EndWrite(BeginWrite(buffer, offset, length, null, null));

        public IAsyncResult BeginRead(byte[] buffer, int offset, int length, AsyncCallback userCallback, object stateObject)
            => Begin(true, buffer, offset, length, userCallback, stateObject);

        public int EndRead(IAsyncResult asyncResult) => ((Task<int>)asyncResult).GetAwaiter().GetResult();

        public IAsyncResult BeginWrite(byte[] buffer, int offset, int length, AsyncCallback userCallback, object stateObject)
            => Begin(false, buffer, offset, length, userCallback, stateObject);

        public void EndWrite(IAsyncResult asyncResult) => EndRead(asyncResult);

        /// <summary>
        /// Ends the pending transfers of this pipe; they fail with ERROR_OPERATION_ABORTED.
        /// </summary>
        public void Abort()
        {
            if (!WinUsbApi.WinUsb_AbortPipe(handle, pipeId))
                throw WinUsbApi.Error("Failed to abort pipe.");
        }

        Task<int> Begin(bool read, byte[] buffer, int offset, int length, AsyncCallback userCallback, object stateObject)
        {
            if (offset < 0 || length < 0 || buffer.Length - offset < length)
                throw new ArgumentOutOfRangeException(nameof(offset));
            var tcs = new TaskCompletionSource<int>(stateObject);
            var done = new ManualResetEvent(false);
            // The buffer and the OVERLAPPED stay fixed in memory until the transfer completes.
            var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            var overlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeOverlapped)));
            Marshal.StructureToPtr(new NativeOverlapped { EventHandle = done.SafeWaitHandle.DangerousGetHandle() }, overlapped, false);
            void Release()
            {
                pin.Free();
                Marshal.FreeHGlobal(overlapped);
                done.Dispose();
            }

            var data = Marshal.UnsafeAddrOfPinnedArrayElement(buffer, offset);
            var message = read ? "Failed to read from pipe." : "Failed to write to pipe.";
            bool started = read
                ? WinUsbApi.WinUsb_ReadPipe(handle, pipeId, data, length, IntPtr.Zero, overlapped)
                : WinUsbApi.WinUsb_WritePipe(handle, pipeId, data, length, IntPtr.Zero, overlapped);
            if (!started && Marshal.GetLastWin32Error() != WinUsbApi.ERROR_IO_PENDING)
            {
                var error = WinUsbApi.Error(message);
                Release();
                throw error;
            }

            // The event is signalled when the transfer ends, whether it succeeded or not. The
            // OVERLAPPED then holds its NTSTATUS and byte count; they are read from it, not from
            // winusb.dll, whose interface a close may have freed by then.
            ThreadPool.RegisterWaitForSingleObject(done, (state, timedOut) =>
            {
                var result = Marshal.PtrToStructure<NativeOverlapped>(overlapped);
                int status = (int)result.InternalLow.ToInt64(), transferred = (int)result.InternalHigh.ToInt64();
                var error = status >= 0 ? null : new USBException(message, new Win32Exception(WinUsbApi.RtlNtStatusToDosError(status)));
                Release();
                if (error == null)
                    tcs.SetResult(transferred);
                else
                    tcs.SetException(error);
            }, null, Timeout.Infinite, true);

            if (userCallback != null)
                tcs.Task.ContinueWith(t => userCallback(t));
            return tcs.Task;
        }
    }
}
