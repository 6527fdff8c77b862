using System;
using System.ComponentModel;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Zalmerix.IO
{
	/// <summary>
	/// Binds a handle so that the completions of its overlapped I/O come back in the way that
	/// AsyncIoMode names.
	/// </summary>
	static class OverlappedHelper
	{
		/// <summary>
		/// The native thread pool calls this through a pointer that does not keep it alive, so it
		/// is held here for the life of the process.
		/// </summary>
		static PThreadpoolIo.IoCompletionCallbackDelegate threadpoolCallback = OnThreadpoolIoCompleted;

		/// <summary>
		/// Default and ThreadpoolIo give a thread-pool I/O object, which is started before each
		/// operation. UnsafeIocp binds the handle to the CLR's completion port, and EventCallback
		/// needs no binding, since each operation waits on its own event; both give null.
		/// </summary>
		public static PThreadpoolIo BindHandleForCallback(AsyncIoMode mode, SafeFileHandle handle)
		{
			switch (mode) {
				case AsyncIoMode.UnsafeIocp:
					if (!ThreadPool.BindHandle(handle)) {
						throw new Win32Exception();
					}
					return null;

				case AsyncIoMode.EventCallback:
					return null;

				default:
					var pio = PThreadpoolIo.Create(handle, ref threadpoolCallback, IntPtr.Zero);
					if (pio.IsInvalid) {
						throw new Win32Exception();
					}
					return pio;
			}
		}

		static void OnThreadpoolIoCompleted(IntPtr instancePtr, IntPtr contextPtr, IntPtr overlappedPtr, int ec, IntPtr numBytes, IntPtr pio)
		{
			UnbufferedFileStream.ReadWriteTaskState.FromNative(overlappedPtr).Complete(ec, (int)numBytes);
		}
	}
}
