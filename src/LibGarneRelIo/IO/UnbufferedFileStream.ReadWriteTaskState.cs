using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Zalmerix.IO
{
	public partial class UnbufferedFileStream
	{
		/// <summary>
		/// One overlapped ReadFile or WriteFile at the stream's position, from the native call to
		/// the end of its task. Being the Overlapped that is packed, it is found again from the
		/// native pointer that a completion brings.
		/// </summary>
		internal sealed unsafe class ReadWriteTaskState : Overlapped, IOverlapped
		{
			internal const int ERROR_HANDLE_EOF = 38;
			const int ERROR_IO_PENDING = 997;
			const int ERROR_OPERATION_ABORTED = 995;

			readonly UnbufferedFileStream stream;
			readonly TaskCompletionSource<int> tcs;
			NativeOverlapped* native;
			IntPtr bufferPtr;
			IoCompletionCallback callback;
			RegisteredWaitHandle eventWait;
			ManualResetEvent ioEvent;
			CancellationToken token;
			CancellationTokenRegistration cancelRegistration;

			/// <summary>
			/// The task carries state as its AsyncState, as BeginRead and BeginWrite give it back.
			/// </summary>
			public ReadWriteTaskState(UnbufferedFileStream stream, object state)
			{
				this.stream = stream;
				tcs = new TaskCompletionSource<int>(state, TaskCreationOptions.RunContinuationsAsynchronously);
			}

			public static ReadWriteTaskState FromNative(IntPtr overlapped)
			{
				return (ReadWriteTaskState)Unpack((NativeOverlapped*)overlapped);
			}

			public long Offset {
				get { return ((long)OffsetHigh << 32) | (uint)OffsetLow; }
			}

			public IntPtr BufferPtr {
				get { return bufferPtr; }
			}

			/// <summary>
			/// Pins the buffer. The callback runs once, whichever way the completion comes.
			/// </summary>
			public IntPtr Pack(IoCompletionCallback callback, byte[] buffer)
			{
				this.callback = callback;
				native = UnsafePack((ec, nb, p) => Complete((int)ec, (int)nb), buffer);
				bufferPtr = Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);
				return (IntPtr)native;
			}

			/// <summary>
			/// Puts an event of its own into the packed OVERLAPPED and waits for it on the thread
			/// pool, for a handle that is bound to no completion port.
			/// </summary>
			public void BindEvent(SafeFileHandle handle)
			{
				ioEvent = new ManualResetEvent(false);
				native->EventHandle = ioEvent.SafeWaitHandle.DangerousGetHandle();
				eventWait = ThreadPool.UnsafeRegisterWaitForSingleObject(ioEvent, (s, timedOut) => {
					int nb;
					int ec = NativeMethods.GetOverlappedResult(handle, (IntPtr)native, out nb, false) ? 0 : Marshal.GetLastWin32Error();
					Complete(ec, nb);
				}, null, Timeout.Infinite, true);
			}

			public void Complete(int ec, int nb)
			{
				callback(ec, nb, this);
			}

			/// <summary>
			/// A call that fails at once throws Win32Exception and no completion follows. Otherwise the
			/// task ends with the completion, and a cancelled token cancels the I/O.
			/// </summary>
			public Task<int> ReadWriteFileNativeAsync(byte[] buffer, int offset, int count, bool writing, CancellationToken cancellationToken)
			{
				long position = stream.Position;
				OffsetLow = unchecked((int)position);
				OffsetHigh = (int)(position >> 32);
				token = cancellationToken;

				IntPtr overlapped = Pack(OnCompleted, buffer);
				if (stream.CurrentIoMode == AsyncIoMode.EventCallback) {
					BindEvent(stream.SafeHandle);
				}
				bool done = writing
					? NativeMethods.WriteFile(stream.SafeHandle, BufferPtr + offset, count, IntPtr.Zero, overlapped)
					: NativeMethods.ReadFile(stream.SafeHandle, BufferPtr + offset, count, IntPtr.Zero, overlapped);
				int error = done ? 0 : Marshal.GetLastWin32Error();
				if (error != 0 && error != ERROR_IO_PENDING) {
					Release();
					throw new Win32Exception(error);
				}

				if (token.CanBeCanceled) {
					cancelRegistration = token.Register(() => {
						lock (this) {
							if (native != null) {
								NativeMethods.CancelIoEx(stream.SafeHandle, (IntPtr)native);
							}
						}
					});
				}
				return tcs.Task;
			}

			void OnCompleted(int ec, int nb, IOverlapped overlapped)
			{
				// Release frees the Overlapped's data, through which its offset is read.
				long position = overlapped.Offset;
				Release();
				cancelRegistration.Dispose();
				switch (ec) {
					case 0:
						stream.TryAddPosition(position, nb);
						tcs.TrySetResult(nb);
						break;

					case ERROR_HANDLE_EOF:
						tcs.TrySetResult(0);
						break;

					case ERROR_OPERATION_ABORTED when token.IsCancellationRequested:
						tcs.TrySetCanceled(token);
						break;

					default:
						var e = new Win32Exception(ec);
						tcs.TrySetException(new IOException(e.Message, e));
						break;
				}
			}

			/// <summary>
			/// Frees the OVERLAPPED and unpins the buffer; under the lock, so that a cancellation
			/// never names a freed OVERLAPPED.
			/// </summary>
			void Release()
			{
				lock (this) {
					eventWait?.Unregister(null);
					ioEvent?.Dispose();
					Free(native);
					native = null;
				}
			}
		}
	}
}
