/*
 * Declares the user32 hook functions and the data types used to install a low-level mouse hook and
 * to report mouse messages as events. SetWindowsHookEx returns a handle that is later released
 * with UnhookWindowsHookEx, and the hook procedure passes each event on with CallNextHookEx.
 */
using System;
using System.Runtime.InteropServices;
using HookProc = BelsaTra.Utils.Win32Defs.HookProc;

namespace Utils
{
	#region NativeMethods
    internal class NativeMethods
    {
        [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr SetWindowsHookEx(HookType idHook, HookProc lpfn, IntPtr hMod, int dwThreadId);
        
        [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int UnhookWindowsHookEx(IntPtr hHook);
        
        [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr CallNextHookEx(IntPtr hHook, int nCode, UIntPtr wParam, IntPtr lParam);
    }

    public enum HookType
    {
        /// <summary>
        /// 14 is the Win32 id of the low-level mouse hook passed to SetWindowsHookEx.
        /// </summary>
        WH_MOUSE_LL = 14
    }

    public enum MouseMessage
    {
        /// <summary>
        /// These are the Win32 WM_ mouse message codes that arrive in the wParam of the hook
        /// callback.
        /// </summary>
        WM_MOUSEMOVE = 0x200,
        WM_LBUTTONDOWN = 0x201,
        WM_LBUTTONUP = 0x202,
        WM_RBUTTONDOWN = 0x204,
        WM_RBUTTONUP = 0x205,
        WM_MBUTTONDOWN = 0x207,
        WM_MBUTTONUP = 0x208,
        WM_MOUSEWHEEL = 0x20A
    }

    /// <summary>
    /// The Win32 POINT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MousePositionPoint
    {
        /// <summary>
        /// Sequential layout keeps x then y as two 32-bit ints, matching the native POINT for
        /// marshaling.
        /// </summary>
        public int x;
        public int y;
    }

    #region EVENT
    // MOUSE EVENT
    public class NewMouseMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Both values are set only by the constructor.
        /// </summary>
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
