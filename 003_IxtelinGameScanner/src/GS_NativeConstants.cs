/*
 * Holds the WM_COPYDATA message number, a set of command codes, and user32 declarations for
 * finding a window by class or title and sending it a message.
 */
namespace Ixtelin.GameScanner
{
    using System;
    using System.Runtime.InteropServices;

    public class GS_NativeConstants
    {
        public const int WM_COPYDATA = 0x004A;
        public const int ID_GS_ADD_GAME_TO_UGL = 0x1003;
        public const int ID_GS_REMOVE_GAME_FROM_UGL = 0x1004;
        public const int ID_GS_CLEAR_UGL = 0x1005;
        public const int ID_GS_SET_OVERLAY_STATE_ON = 0x1006; // Turn in game overlay on
        public const int ID_GS_SET_OVERLAY_STATE_OFF = 0x1007; // Turn in game overlay off
    }

    public class GS_NativeMethods
    {
        /// <summary>
        /// Sequential layout keeps the Win32 COPYDATASTRUCT field order. dwData and lpData are
        /// pointer-sized, so the struct is 12 bytes in a 32-bit process and 24 bytes in a 64-bit
        /// one, with 4 padding bytes after cbData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            [MarshalAs(UnmanagedType.SysUInt)] // 4 or 8 bytes (size of IntPtr, as ULONG_PTR)
            public UIntPtr dwData;

            [MarshalAs(UnmanagedType.U4)] // 4 bytes each (32)
            public uint cbData;

            [MarshalAs(UnmanagedType.SysInt)] // 8 bytes each (64) (size of IntPtr)
            public IntPtr lpData;
        }

        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpszClass,
           string lpszWindow);

        /// <summary>
        /// SendMessage blocks until the target window's procedure returns, and the returned IntPtr
        /// is that procedure's reply.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern IntPtr SendMessage(IntPtr hWnd,
           int msg, IntPtr wPar, IntPtr lPar);
    }
}
