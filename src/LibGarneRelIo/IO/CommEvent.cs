using System;
using Microsoft.Win32.SafeHandles;
using Zalmerix.IO;

namespace Zalmerix.IO
{
	/// <summary>
	/// Serial port event mask bit-flags.
	/// </summary>
	[Flags]
	public enum CommEvent : int
	{
		/// <summary>
		/// Values are single bits, so combine events with | into one mask.
		/// </summary>
		None = 0,
		RxChar = 1,
		RxFlag = 2,
		TxEmpty = 4,
		Cts = 8,
		Dsr = 16,
		Rlsd = 32,
		Break = 64,
		Err = 128,
		Ring = 256
	}
}
