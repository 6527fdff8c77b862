using System;
using Microsoft.Win32.SafeHandles;

namespace Zalmerix.IO
{
	/// <summary>
	/// Represents a thread pool implementation of Win32 I/O
	/// completion callback.
	/// </summary>
	delegate void IoCompletionCallback(int ec, int nb, IOverlapped overlapped);

	interface IOverlapped
	{
		long Offset { get; }

		/// <summary>
		/// Returns a native pointer that is only valid until the callback for this operation runs.
		/// </summary>
		IntPtr Pack(IoCompletionCallback callback, byte[] buffer);
		IntPtr BufferPtr { get; }

		void BindEvent(SafeFileHandle handle);
	}
}
