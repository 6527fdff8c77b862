using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Zalmerix.IO
{
	/// <summary>
	/// The kernel32 calls of the streams, in the forms they call them.
	/// </summary>
	static class NativeMethods
	{
		const uint GENERIC_READ = 0x80000000;
		const uint GENERIC_WRITE = 0x40000000;
		const uint OPEN_ALWAYS = 4;
		const uint FILE_FLAG_OVERLAPPED = 0x40000000;

		#region Thread pool I/O
		[DllImport("kernel32", SetLastError = true)]
		public static extern PThreadpoolIo CreateThreadpoolIo(SafeFileHandle fl, IntPtr pfnio, IntPtr pv, IntPtr pcbe);

		[DllImport("kernel32")]
		public static extern void StartThreadpoolIo(PThreadpoolIo pio);

		[DllImport("kernel32")]
		public static extern void CancelThreadpoolIo(PThreadpoolIo pio);

		[DllImport("kernel32")]
		public static extern void WaitForThreadpoolIoCallbacks(PThreadpoolIo pio, bool fCancelPendingCallbacks);

		[DllImport("kernel32")]
		public static extern void CloseThreadpoolIo(IntPtr pio);
		#endregion

		#region Files
		[DllImport("kernel32", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern SafeFileHandle CreateFileW(string fileName, uint access, FileShare share, IntPtr securityAttributes, uint creation, uint flags, IntPtr templateFile);

		/// <summary>
		/// Every handle is opened for overlapped I/O, because UnbufferedFileStream reads and writes
		/// only through OVERLAPPED. FileMode has the values of the creation dispositions but for
		/// Append, which opens the file or creates it.
		/// </summary>
		public static SafeFileHandle CreateFile(string path, FileAccess access, FileShare share, FileMode mode, FileAttributes attributes, FileOptions options)
		{
			uint desired = ((access & FileAccess.Read) != 0 ? GENERIC_READ : 0) | ((access & FileAccess.Write) != 0 ? GENERIC_WRITE : 0);
			uint creation = mode == FileMode.Append ? OPEN_ALWAYS : (uint)mode;
			return CreateFileW(path, desired, share, IntPtr.Zero, creation, (uint)attributes | (uint)options | FILE_FLAG_OVERLAPPED, IntPtr.Zero);
		}

		[DllImport("kernel32", SetLastError = true)]
		static extern bool SetFilePointerEx(SafeFileHandle file, long distance, out long newPosition, SeekOrigin method);

		/// <summary>
		/// Null when the call fails; the last Win32 error then tells why.
		/// </summary>
		public static long? SetFilePointer(SafeFileHandle file, long distance, SeekOrigin origin)
		{
			return SetFilePointerEx(file, distance, out long position, origin) ? position : (long?)null;
		}

		public static long MaybeThrowLastError(long? value)
		{
			if (!value.HasValue) {
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			return value.Value;
		}

		[DllImport("kernel32", SetLastError = true)]
		public static extern bool SetEndOfFile(SafeFileHandle file);

		[DllImport("kernel32", SetLastError = true)]
		public static extern bool FlushFileBuffers(SafeFileHandle file);

		[DllImport("kernel32", SetLastError = true)]
		public static extern bool ReadFile(SafeFileHandle file, IntPtr buffer, int count, IntPtr read, IntPtr overlapped);

		[DllImport("kernel32", SetLastError = true)]
		public static extern bool WriteFile(SafeFileHandle file, IntPtr buffer, int count, IntPtr written, IntPtr overlapped);

		[DllImport("kernel32", SetLastError = true)]
		public static extern bool CancelIoEx(SafeFileHandle file, IntPtr overlapped);

		[DllImport("kernel32", SetLastError = true)]
		public static extern bool GetOverlappedResult(SafeFileHandle file, IntPtr overlapped, out int transferred, bool wait);
		#endregion

		#region Serial ports
		[StructLayout(LayoutKind.Sequential)]
		public struct DCB
		{
			public int DCBlength;
			public uint BaudRate;
			/// <summary>
			/// The bit fields: bit 0 is fBinary, bit 1 fParity, the flow control bits follow.
			/// </summary>
			public uint Flags;
			public ushort wReserved;
			public ushort XonLim;
			public ushort XoffLim;
			public byte ByteSize;
			public byte Parity;
			public byte StopBits;
			public byte XonChar;
			public byte XoffChar;
			public byte ErrorChar;
			public byte EofChar;
			public byte EvtChar;
			public ushort wReserved1;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct COMMTIMEOUTS
		{
			public uint ReadIntervalTimeout;
			public uint ReadTotalTimeoutMultiplier;
			public uint ReadTotalTimeoutConstant;
			public uint WriteTotalTimeoutMultiplier;
			public uint WriteTotalTimeoutConstant;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct COMSTAT
		{
			public uint Flags;
			public uint cbInQue;
			public uint cbOutQue;
		}

		[DllImport("kernel32", SetLastError = true)]
		public static extern bool GetCommState(SafeFileHandle file, ref DCB dcb);

		[DllImport("kernel32", SetLastError = true)]
		public static extern bool SetCommState(SafeFileHandle file, ref DCB dcb);

		[DllImport("kernel32", SetLastError = true)]
		public static extern bool SetCommTimeouts(SafeFileHandle file, ref COMMTIMEOUTS timeouts);

		[DllImport("kernel32", SetLastError = true)]
		public static extern bool ClearCommError(SafeFileHandle file, out int errors, out COMSTAT stat);
		#endregion
	}
}
