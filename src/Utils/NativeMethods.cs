using System;
using System.Runtime.InteropServices;

namespace Utils
{
	#region NativeMethods
    internal class NativeMethods
    {
        /// <summary>
        /// Returns a zero handle on failure. The HookProc delegate must stay referenced while the
        /// hook is installed, or the collector may free it.
        /// </summary>
        [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr SetWindowsHookEx(HookType idHook, HookProc lpfn, IntPtr hMod, int dwThreadId);
        
        [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int UnhookWindowsHookEx(IntPtr hHook);
        
        /// <summary>
        /// Passes the message on to the next hook in the chain.
        /// </summary>
        [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr CallNextHookEx(IntPtr p0, int nCode, UIntPtr wParam, IntPtr lParam);
    }

    #region EVENT
    // MOUSE EVENT
    public class NewMouseMessageEventArgs : EventArgs
    {
        public MousePositionPoint Position { get; private set; }
        public MouseMessage MessageType { get; private set; }

        public NewMouseMessageEventArgs(MousePositionPoint position, MouseMessage msg)
        {
            Position = position;
            MessageType = msg;
        }
    }
    #endregion
	#endregion
}
