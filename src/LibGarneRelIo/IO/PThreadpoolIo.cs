/*
 * Wraps a thread pool I/O object bound to a file handle as a SafeHandle, closed through
 * NativeMethods.CloseThreadpoolIo on release. Create binds the completion callback, Start is
 * called before each overlapped operation, and Cancel or WaitForCallbacks handle pending
 * completions.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Zalmerix.IO {
	sealed class PThreadpoolIo : SafeHandle {
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate void IoCompletionCallbackDelegate(IntPtr instancePtr, IntPtr contextPtr,  IntPtr overlappedPtr, Int32 ec, IntPtr numBytes, IntPtr pio);

		public override bool IsInvalid {
			get { return handle == IntPtr.Zero; }
		}
		protected override bool ReleaseHandle() {
			NativeMethods.CloseThreadpoolIo(handle);
			return true;
		}

		private PThreadpoolIo() : base(IntPtr.Zero, true) { }
		internal PThreadpoolIo(IntPtr handle, bool ownsHandle) : base(IntPtr.Zero, ownsHandle) {
			this.handle = handle;
		}

		/// <summary>
		/// Native code receives only a function pointer, so the caller must keep the delegate
		/// referenced while this object lives or it may be collected.
		/// </summary>
		public static PThreadpoolIo Create(SafeFileHandle handle, ref IoCompletionCallbackDelegate callback,  IntPtr data) {
			return NativeMethods.CreateThreadpoolIo(handle, Marshal.GetFunctionPointerForDelegate(callback),data, IntPtr.Zero);
		}
		public void Start() {
			NativeMethods.StartThreadpoolIo(this);
		}

		public void Cancel() {
			NativeMethods.CancelThreadpoolIo(this);
		}

		public void WaitForCallbacks(bool cancel) {
			NativeMethods.WaitForThreadpoolIoCallbacks(this, cancel);
		}
	}
}
