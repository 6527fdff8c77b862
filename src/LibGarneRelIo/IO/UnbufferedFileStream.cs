/*
 * A Stream over a Win32 file handle that keeps its own logical position (internalPos) and updates
 * it atomically. Every constructor funnels into the SafeFileHandle constructor. That constructor
 * records the access flags, binds the handle to a thread-pool I/O object (pio) using the I/O mode
 * captured from the creating thread, and then probes whether the handle can seek. The synchronous,
 * Begin/End and Task-based read and write APIs all converge on BeginReadWriteAsync. It validates
 * the arguments, starts pio, delegates to ReadWriteTaskState, and maps native failures to
 * IOException or EndOfStreamException. The stream owns both the handle and pio and releases them
 * in Dispose.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Zalmerix.IO
{
	public partial class UnbufferedFileStream : Stream
	{
		SafeFileHandle handle;
		/// <summary>
		/// Every use goes through ?., so a null binding simply skips Start, Cancel and
		/// WaitForCallbacks.
		/// </summary>
		PThreadpoolIo pio;
		/// <summary>
		/// Per-thread default mode; each new stream captures it at construction, so setting
		/// ThreadIoMode affects only streams created afterwards on that thread.
		/// </summary>
		static ThreadLocal<AsyncIoMode> _threadIoMode = new ThreadLocal<AsyncIoMode>();

		[Flags]
		enum InternalFlags : int {
			None = 0,
			Readable = 1,
			Writable = 2,
			Seekable = 4,
			Timeout = 8
		}

		InternalFlags _flags = InternalFlags.None;
		/// <summary>
		/// All reads and writes of this go through Interlocked, so concurrent operations see whole
		/// 64-bit values.
		/// </summary>
		long internalPos = 0;

		public static AsyncIoMode ThreadIoMode {
			get {
				return _threadIoMode.Value;
			}
			set {
				_threadIoMode.Value = value;
			}
		}

		/// <summary>
		/// Field initializers run before any constructor body, so the mode is fixed from the
		/// creating thread before BindHandleForCallback reads CurrentIoMode.
		/// </summary>
		AsyncIoMode _currentIoMode = ThreadIoMode;
		public AsyncIoMode CurrentIoMode {
			get {
				return _currentIoMode;
			}
		}

		internal SafeFileHandle SafeHandle {
			get {
				return handle;
			}
		}

		internal IntPtr DangerousGetHandle()
		{
			return handle.DangerousGetHandle();
		}

		public UnbufferedFileStream(string path, FileMode mode) :
			this(path, mode, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.None, System.IO.FileAttributes.Normal)
		{
		}

		public UnbufferedFileStream(string path, FileMode mode, FileAccess access) :
			this(path, mode, access, FileShare.ReadWrite, FileOptions.None, System.IO.FileAttributes.Normal)
		{
		}

		public UnbufferedFileStream(string path, FileMode mode, FileAccess access, FileShare share) :
			this(path, mode, access, share, FileOptions.None, System.IO.FileAttributes.Normal)
		{
		}

		public UnbufferedFileStream(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options) :
			this(path, mode, access, share, options, System.IO.FileAttributes.Normal)
		{
		}

		public UnbufferedFileStream(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options,
			FileAttributes attributes) :
			this(NativeMethods.CreateFile(path, access, share, mode, attributes, options), access)
		{
			// In Append mode on a seekable handle the starting position is the end of file, or 0
			// if SetFilePointer returns no value.
			if ((_flags & InternalFlags.Seekable) != 0 && mode == FileMode.Append) {
				internalPos = NativeMethods.SetFilePointer(handle, 0, SeekOrigin.End) ?? 0;
			}
		}

		internal UnbufferedFileStream(IntPtr handle, bool ownsHandle, FileAccess access) :
			this(new SafeFileHandle(handle, ownsHandle), access)
		{
			// When the caller keeps ownership of the handle, the original pio wrapper is marked
			// invalid so it will not release the binding, and it is replaced by a wrapper
			// constructed with false over the same native pointer.
			if (!ownsHandle && pio != null) {
				var oldpio = pio;
				pio = new PThreadpoolIo(oldpio.DangerousGetHandle(), false);
				oldpio.SetHandleAsInvalid();
			}
		}

		internal UnbufferedFileStream(SafeFileHandle newHandle, FileAccess access)
		{
			if (newHandle == null) {
				throw new ArgumentNullException(nameof(newHandle));
			}

			// The invalid-handle check must run before any other native call, so that the last
			// Win32 error still comes from CreateFile when ThrowLastError reads it.
			if (newHandle.IsInvalid) {
				ThrowLastError();
			}

			handle = newHandle;

			if ((access & FileAccess.Read) != 0) {
				_flags |= InternalFlags.Readable;
			}
			if ((access & FileAccess.Write) != 0) {
				_flags |= InternalFlags.Writable;
			}

			// If binding fails, the handle is disposed here, because the object is never returned
			// to a caller who could dispose it.
			try {
				pio = OverlappedHelper.BindHandleForCallback(CurrentIoMode, handle);
			}
			catch {
				handle.Dispose();
				handle = null;
				throw;
			}

			// Seekability is probed by a zero-distance move from the current position; a null
			// result leaves CanSeek false.
			if (NativeMethods.SetFilePointer(handle, 0, SeekOrigin.Current).HasValue) {
				_flags |= InternalFlags.Seekable;
			}
		}

		public override bool CanRead {
			get { return (_flags & InternalFlags.Readable) != 0; }
		}

		public override bool CanSeek {
			get { return (_flags & InternalFlags.Seekable) != 0; }
		}

		public override bool CanWrite {
			get { return (_flags & InternalFlags.Writable) != 0; }
		}

		public override bool CanTimeout {
			get { return (_flags & InternalFlags.Timeout) != 0; }
		}

		public override long Length {
			get {
				// Length moves the OS file pointer to the end; it does not change internalPos.
				return NativeMethods.MaybeThrowLastError(NativeMethods.SetFilePointer(handle, 0, SeekOrigin.End));
			}
		}

		public override void SetLength(long value)
		{
			if (value < 0) {
				throw new ArgumentOutOfRangeException(nameof(value), "newLength < 0");
			}

			// The file is resized through the OS pointer. The logical position is clamped only if
			// it lay beyond the new length and has not changed since it was read: at position 100,
			// SetLength(40) moves it to 40, while SetLength(200) leaves it at 100.
			long oldPos = Interlocked.Read(ref internalPos);

			NativeMethods.MaybeThrowLastError(NativeMethods.SetFilePointer(handle, value, SeekOrigin.Begin));
			if (!NativeMethods.SetEndOfFile(handle)) {
				ThrowLastError();
			}

			if (value < oldPos) {
				Interlocked.CompareExchange(ref internalPos, value, oldPos);
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			switch (origin) {
				case SeekOrigin.Begin:
					// Begin and Current only update internalPos, without touching the file or
					// checking the range, unlike the Position setter.
					Interlocked.Exchange(ref internalPos, offset);
					return offset;

				case SeekOrigin.Current:
					return Interlocked.Add(ref internalPos, offset);

				default:
					// End asks the OS for the end of file plus offset, so the result follows the
					// current length; for example, length 500 with offset -20 gives 480.
					long end = NativeMethods.MaybeThrowLastError(NativeMethods.SetFilePointer(handle, offset, SeekOrigin.End));
					Interlocked.Exchange(ref internalPos, end);
					return end;
			}
		}

		public override long Position {
			get {
				return Interlocked.Read(ref internalPos);
			}
			set {
				if (value < 0) {
					throw new ArgumentOutOfRangeException(nameof(value), "Position < 0");
				}
				Interlocked.Exchange(ref internalPos, value);
			}
		}

		/// <summary>
		/// The position advances only for seekable streams; non-seekable ones keep their position.
		/// </summary>
		internal void TryAddPosition(long oldPos, int advance)
		{
			if (CanSeek) {
				Interlocked.Add(ref internalPos, advance);
			}
		}

		/// <summary>
		/// Read one byte
		/// </summary>
		public Task<int> ReadByteAsync()
		{
			var buffer = new byte[1];
			// A read of zero bytes maps to -1, following the Stream.ReadByte convention for end of
			// stream.
			return ReadAsync(buffer, 0, 1).ContinueWith(t => t.Result == 0 ? -1 : buffer[0]);
		}

		/// <summary>
		/// Write one byte
		/// </summary>
		public Task WriteByteAsync(byte b)
		{
			return WriteAsync(new byte[] { b }, 0, 1);
		}

		public Task WriteAsync(byte[] buffer)
		{
			return WriteAsync(buffer, 0, buffer.Length, CancellationToken.None);
		}

		public Task WriteAsync(byte[] buffer, System.Threading.CancellationToken token)
		{
			return WriteAsync(buffer, 0, buffer.Length, token);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Blocks the calling thread on the same overlapped path that ReadAsync uses, with the
			// stream itself as the state object.
			return BeginReadWriteAsync(
				buffer, offset, count, CancellationToken.None, this, false
			).GetAwaiter().GetResult();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			BeginReadWriteAsync(
				buffer, offset, count, CancellationToken.None, this, true
			).GetAwaiter().GetResult();
		}

		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return BeginReadWrite(buffer, offset, count, callback, state, false);
		}

		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return BeginReadWrite(buffer, offset, count, callback, state, true);
		}

		public override int EndRead(IAsyncResult asyncResult)
		{
			return EndReadWrite(asyncResult);
		}

		public override void EndWrite(IAsyncResult asyncResult)
		{
			EndReadWrite(asyncResult);
		}

		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			return BeginReadWriteAsync(buffer, offset, count, cancellationToken, null, false);
		}

		public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			return BeginReadWriteAsync(buffer, offset, count, cancellationToken, null, true);
		}

		private IAsyncResult BeginReadWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state, bool writing)
		{
			// The returned Task<int> serves as the IAsyncResult; the callback runs in a
			// continuation and receives that task, which EndReadWrite later casts back.
			var task = BeginReadWriteAsync(buffer, offset, count, CancellationToken.None, state, writing);

			if (callback != null) {
				task.ContinueWith(t => callback(t));
			}

			return task;
		}

		private Task<int> BeginReadWriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken, object state, bool writing)
		{
			if (buffer == null) {
				throw new ArgumentNullException(nameof(buffer));
			}

			if (offset < 0) {
				throw new ArgumentOutOfRangeException("offset", "offset < 0");
			}
			if (count < 0) {
				throw new ArgumentOutOfRangeException("count", "count < 0");
			}
			if (buffer.Length - offset < count) {
				throw new ArgumentException("buffer.Length - offset < count");
			}

			// Zero-length requests complete at once with 0, without starting pio or touching the
			// handle.
			if (count == 0) {
				return Task.FromResult(0);
			}

			try {
				// Start is called before each operation is issued; on a synchronous Win32 failure
				// the catch below calls Cancel to balance it.
				pio?.Start();

				return
					new ReadWriteTaskState(this, state)
					.ReadWriteFileNativeAsync(buffer, offset, count, writing, cancellationToken);
			}
			catch (Win32Exception e) {
				pio?.Cancel();
				// ERROR_HANDLE_EOF maps to EndOfStreamException, and every other native error
				// becomes IOException.
				if (e.NativeErrorCode == ReadWriteTaskState.ERROR_HANDLE_EOF) {
					throw new EndOfStreamException(e.Message, e);
				}
				throw new IOException(e.Message, e);
			}
		}

		private int EndReadWrite(IAsyncResult asyncResult)
		{
			if (asyncResult == null) {
				throw new ArgumentNullException(nameof(asyncResult));
			}

			Task<int> task = asyncResult as Task<int>;
			if (task == null) {
				throw new ArgumentException("Invalid asyncResult");
			}

			// Waits on the wait handle and then disposes it; GetResult rethrows the task's own
			// exception rather than an AggregateException.
			asyncResult.AsyncWaitHandle.WaitOne();
			asyncResult.AsyncWaitHandle.Dispose();

			return task.GetAwaiter().GetResult();
		}

		public override void Flush()
		{
			// Flush
			pio?.WaitForCallbacks(false);
			// Outstanding pio callbacks are waited on (argument false) before the OS is asked to
			// flush the handle's buffers.
			NativeMethods.FlushFileBuffers(handle);
		}

		protected override void Dispose(bool disposing)
		{
			// The handle is disposed before pio, and both references are nulled, so a repeated
			// Dispose does nothing further.
			base.Dispose(disposing);
			if (handle != null && !handle.IsClosed) {
				handle.Dispose();
				handle = null;
			}
			if (pio != null && !pio.IsClosed) {
				pio.Dispose();
				pio = null;
			}
		}

		static void ThrowLastError()
		{
			// Must run straight after the failing native call, since GetLastWin32Error reports the
			// most recent error set by interop.
			throw new Win32Exception(Marshal.GetLastWin32Error());
		}
	}
}
