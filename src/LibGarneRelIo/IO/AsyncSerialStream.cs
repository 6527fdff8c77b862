using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace Zalmerix.IO
{
	/// <summary>
	/// A serial port opened by its path (\\.\COMn) for overlapped I/O. The line settings go to the
	/// driver at once.
	/// </summary>
	public class AsyncSerialStream : UnbufferedFileStream
	{
		const uint MAXDWORD = 0xFFFFFFFF;

		/// <summary>
		/// The DCB values of ONESTOPBIT, ONE5STOPBITS and TWOSTOPBITS are the indices.
		/// </summary>
		static readonly StopBits[] stopBitsOfDcb = { StopBits.One, StopBits.OnePointFive, StopBits.Two };

		int readTimeout;

		public AsyncSerialStream(string path) :
			base(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)
		{
			ReadTimeout = -1;
		}

		public int BaudRate {
			get { return (int)GetState().BaudRate; }
			set {
				var dcb = GetState();
				dcb.BaudRate = (uint)value;
				SetState(dcb);
			}
		}

		public int DataBits {
			get { return GetState().ByteSize; }
			set {
				var dcb = GetState();
				dcb.ByteSize = (byte)value;
				SetState(dcb);
			}
		}

		/// <summary>
		/// Parity has the DCB's values; any parity but None turns parity checking (fParity) on.
		/// </summary>
		public Parity Parity {
			get { return (Parity)GetState().Parity; }
			set {
				var dcb = GetState();
				dcb.Parity = (byte)value;
				dcb.Flags = value == Parity.None ? dcb.Flags & ~2u : dcb.Flags | 2u;
				SetState(dcb);
			}
		}

		public StopBits StopBits {
			get { return stopBitsOfDcb[GetState().StopBits]; }
			set {
				int index = Array.IndexOf(stopBitsOfDcb, value);
				if (index < 0) {
					throw new ArgumentOutOfRangeException(nameof(value));
				}
				var dcb = GetState();
				dcb.StopBits = (byte)index;
				SetState(dcb);
			}
		}

		/// <summary>
		/// In milliseconds. With MAXDWORD as the interval and the multiplier, a read returns as soon
		/// as a byte has come, with all that has come, or with nothing after the constant. -1 waits
		/// for that first byte as long as the driver allows (MAXDWORD - 1), and 0 returns at once.
		/// </summary>
		public override int ReadTimeout {
			get { return readTimeout; }
			set {
				var timeouts = new NativeMethods.COMMTIMEOUTS {
					ReadIntervalTimeout = MAXDWORD,
					ReadTotalTimeoutMultiplier = value == 0 ? 0 : MAXDWORD,
					ReadTotalTimeoutConstant = value == -1 ? MAXDWORD - 1 : (uint)value,
				};
				Check(NativeMethods.SetCommTimeouts(SafeHandle, ref timeouts));
				readTimeout = value;
			}
		}

		/// <summary>
		/// The bytes that the driver has received and no read has taken yet.
		/// </summary>
		public int BytesToRead {
			get {
				Check(NativeMethods.ClearCommError(SafeHandle, out _, out var stat));
				return (int)stat.cbInQue;
			}
		}

		NativeMethods.DCB GetState()
		{
			var dcb = new NativeMethods.DCB { DCBlength = Marshal.SizeOf(typeof(NativeMethods.DCB)) };
			Check(NativeMethods.GetCommState(SafeHandle, ref dcb));
			return dcb;
		}

		/// <summary>
		/// Windows takes binary mode only, so fBinary is always set.
		/// </summary>
		void SetState(NativeMethods.DCB dcb)
		{
			dcb.Flags |= 1u;
			Check(NativeMethods.SetCommState(SafeHandle, ref dcb));
		}

		static void Check(bool succeeded)
		{
			if (!succeeded) {
				var e = new Win32Exception(Marshal.GetLastWin32Error());
				throw new IOException(e.Message, e);
			}
		}
	}
}
