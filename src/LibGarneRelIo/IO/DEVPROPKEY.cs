using System;
using System.Runtime.InteropServices;

namespace Zalmerix.IO
{
	/// <summary>
	/// The native DEVPROPKEY: a property set and the id of a property in it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct DEVPROPKEY
	{
		public Guid fmtid;
		public uint pid;

		public DEVPROPKEY(Guid fmtid, uint pid)
		{
			this.fmtid = fmtid;
			this.pid = pid;
		}

		/// <summary>
		/// DEVPKEY_Device_Parent and DEVPKEY_Device_Children of devpkey.h.
		/// </summary>
		public static readonly DEVPROPKEY Device_Parent = new DEVPROPKEY(new Guid("4340a6c5-93fa-4706-972c-7b648008a5a7"), 8);
		public static readonly DEVPROPKEY Device_Children = new DEVPROPKEY(new Guid("4340a6c5-93fa-4706-972c-7b648008a5a7"), 9);
	}
}
