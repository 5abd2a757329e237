/*
 * Holds Win32 interop constants and the signature of a hook procedure callback.
 */
using System;

namespace BelsaTra.Utils {
	public class Win32Defs {
		public const int CCHDEVICENAME = 32;
		public const UInt32 MONITOR_DEFAULTTONEAREST = 0x00000002;

		public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
	}
}
