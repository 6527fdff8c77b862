/*
 * Adapts a WinUSBNet interface into a non-seekable Stream: reads go to the interface's IN pipe and
 * writes to its OUT pipe. CanRead and CanWrite reflect whether each pipe exists, and every
 * seek-related member throws. Each pipe operation catches USBException and passes it to
 * WrapException. That method turns it into a standard exception type based on the first recognised
 * Win32 error code in its chain. Flush aborts both pipes, and Dispose runs that abort once before
 * disposing the underlying USB device.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using MadWizard.WinUSBNet;
using Zalmerix.GarneRel.Properties;

namespace Zalmerix.IO
{
	/// <summary>
	/// MadWizard.WinUSBNet のインターフェースを利用したストリーム
	/// </summary>
	class WinUsbInterfaceStream : Stream
	{
		/// <summary>
		/// Win32 error codes that WrapException matches against Win32Exception.NativeErrorCode.
		/// </summary>
		const int ERROR_FILE_NOT_FOUND = 2;
		const int ERROR_PATH_NOT_FOUND = 3;
		const int ERROR_ACCESS_DENIED = 5;
		const int ERROR_INVALID_HANDLE = 6;
		const int ERROR_WRITE_FAULT = 29;
		const int ERROR_READ_FAULT = 30;
		const int ERROR_GEN_FAILURE = 31;
		const int ERROR_HANDLE_EOF = 38;

		/// <summary>
		/// Holds 0 or 1 and is swapped atomically in Dispose, so only the first call flushes.
		/// </summary>
		int disposed = 0;
		USBDevice device;
		USBPipe inPipe, outPipe;

		/// <summary>
		/// Declared as returning long only so that getters and Seek can return its call; it always
		/// throws.
		/// </summary>
		long ThrowCannotSeek() {
			throw new InvalidOperationException("This stream cannot be seeked.");
		}

		public WinUsbInterfaceStream(USBInterface intf)
		{
			// Only the device and pipe references are kept, so disposing this stream disposes the
			// whole device, not just this interface.
			device = intf.Device;
			inPipe = intf.InPipe;
			outPipe = intf.OutPipe;
		}

		public override bool CanRead {
			get { return inPipe != null; }
		}

		public override bool CanSeek {
			get { return false; }
		}

		public override bool CanWrite {
			get { return outPipe != null; }
		}

		public override long Length {
			get { return ThrowCannotSeek(); }
		}

		public override long Position {
			get { return ThrowCannotSeek(); }
			set { ThrowCannotSeek(); }
		}

		public override void Flush()
		{
			// Aborts pending transfers on each existing pipe rather than waiting for them to
			// finish.
			try {
				inPipe?.Abort();
				outPipe?.Abort();
			}
			catch (USBException e) {
				throw WrapException(e);
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return ThrowCannotSeek();
		}

		public override void SetLength(long value)
		{
			ThrowCannotSeek();
		}

		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			try {
				// Uses the IN pipe's own asynchronous read; the returned IAsyncResult must come
				// back through EndRead on this stream.
				return inPipe.BeginRead(buffer, offset, count, callback, state);
			}
			catch (USBException e) {
				throw WrapException(e);
			}
		}

		public override int EndRead(IAsyncResult asyncResult)
		{
			try {
				return inPipe.EndRead(asyncResult);
			}
			catch (USBException e) {
				throw WrapException(e);
			}
		}

		/// <summary>
		/// Extra overload that reads into the whole buffer.
		/// </summary>
		public int Read(byte[] buffer)
		{
			try {
				return inPipe.Read(buffer);
			}
			catch (USBException e) {
				throw WrapException(e);
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			try {
				return inPipe.Read(buffer, offset, count);
			}
			catch (USBException e) {
				throw WrapException(e);
			}
		}

		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			try {
				return outPipe.BeginWrite(buffer, offset, count, callback, state);
			}
			catch (USBException e) {
				throw WrapException(e);
			}
		}

		public override void EndWrite(IAsyncResult asyncResult)
		{
			try {
				outPipe.EndWrite(asyncResult);
			}
			catch (USBException e) {
				throw WrapException(e);
			}
		}

		public void Write(byte[] buffer)
		{
			try {
				outPipe.Write(buffer);
			}
			catch (USBException e) {
				throw WrapException(e);
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			try {
				outPipe.Write(buffer, offset, count);
			}
			catch (USBException e) {
				throw WrapException(e);
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Exchange returns the previous value, so a second Dispose skips Flush; errors from
			// Flush are swallowed so that the device is still released.
			var old = Interlocked.Exchange(ref disposed, 1);
			if (disposing) {
				try {
					if (old == 0) Flush();
				}
				catch {
				}
				device?.Dispose();
				device = null;
			}
			base.Dispose(disposing);
		}

		public static Exception WrapException(USBException e)
		{
			// A USBException with no inner exception always becomes a plain IOException.
			if (e.InnerException == null)
				return new IOException(e.Message, e);

			Exception subex = e;
			// Walks the chain starting at e itself and stops at the first Win32Exception whose
			// code is listed, skipping any others; for example, an inner code 5 yields
			// UnauthorizedAccessException.
			do {
				int? error = (subex as System.ComponentModel.Win32Exception)?.NativeErrorCode;
				if (error != null) {
					switch (error.Value) {
						case ERROR_FILE_NOT_FOUND:
						case ERROR_PATH_NOT_FOUND:
							return new FileNotFoundException(e.Message, e);

						case ERROR_ACCESS_DENIED:
							return new UnauthorizedAccessException(e.Message, e);

						case ERROR_INVALID_HANDLE:
						case ERROR_WRITE_FAULT:
						case ERROR_READ_FAULT:
						case ERROR_GEN_FAILURE:
							// Invalid-handle, read, write and general failure codes are all
							// reported as ObjectDisposedException.
							return new ObjectDisposedException(e.Message, e);

						case ERROR_HANDLE_EOF:
							return new EndOfStreamException(e.Message, e);
					}
				}
			} while ((subex = subex.InnerException) != null);

			// When no listed code appears anywhere in the chain, the result falls back to
			// IOException, still wrapping the original exception.
			return new IOException(e.Message, e);
		}
	}
}
