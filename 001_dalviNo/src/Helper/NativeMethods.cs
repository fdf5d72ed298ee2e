using System;
using System.Runtime.InteropServices;
using System.Text;

namespace dalviNo.Helper
{
    /// <summary>
    /// The Windows entry points (user32, dwmapi, advapi32, kernel32) the app calls directly, with
    /// their constants and structures. Functions that report failure through the last Win32 error
    /// set SetLastError, so callers can read it with Marshal.GetLastWin32Error().
    /// </summary>
    public static class NativeMethods
    {
        #region Constants

        public const int S_OK = 0;

        // Window styles (GWL_STYLE / GWL_EXSTYLE), compared against the 64-bit style values
        public const ulong WS_POPUP = 0x80000000;
        public const ulong WS_EX_TOOLWINDOW = 0x00000080;

        // Access rights of process tokens
        public const uint TOKEN_DUPLICATE = 0x0002;
        public const uint TOKEN_QUERY = 0x0008;

        // MonitorFromWindow: the monitor nearest to the window if it lies on none
        public const uint MONITOR_DEFAULTTONEAREST = 0x00000002;

        // GetWindow: the window below in Z order
        public const uint GW_HWNDNEXT = 2;

        private const int KL_NAMELENGTH = 9;

        #endregion

        #region Enums

        public enum WINDOWLONGPTR_FLAGS : int
        {
            EXSTYLE = -20,
            STYLE = -16
        }

        [Flags]
        public enum WINDOWSTYLE : uint
        {
            WS_MAXIMIZEBOX = 0x00010000,
            WS_MINIMIZEBOX = 0x00020000
        }

        public enum ANCESTOR_FLAGS : uint
        {
            ROOTOWNER = 3
        }

        public enum SHOW_CMD : int
        {
            RESTORE = 9
        }

        public enum DWM_WINDOW_ATTRIBUTE : int
        {
            EXTENDED_FRAME_BOUNDS = 9,
            CLOAKED = 14
        }

        [Flags]
        public enum DWM_THUMBNAIL_PROPERTIES_FLAGS : uint
        {
            DWM_TNP_RECTDESTINATION = 0x00000001,
            DWM_TNP_RECTSOURCE = 0x00000002,
            DWM_TNP_VISIBLE = 0x00000008
        }

        [Flags]
        public enum PRINTWINDOW_FLAGS : uint
        {
            NONE = 0x00000000,
            RENDERFULLCONTENT = 0x00000002
        }

        public enum POINTER_INPUT_TYPE : uint
        {
            TOUCH = 2
        }

        [Flags]
        public enum POINTER_FLAGS : uint
        {
            UP = 0x00040000
        }

        [Flags]
        public enum TOUCH_FLAGS : uint
        {
            NONE = 0x00000000
        }

        [Flags]
        public enum TOUCH_MASK : uint
        {
            CONTACTAREA = 0x00000001
        }

        [Flags]
        public enum ProcessAccessFlags : uint
        {
            QueryInformation = 0x00000400,
            QueryLimitedInformation = 0x00001000
        }

        public enum SecurityImpersonationLevel : int
        {
            SecurityImpersonation = 2
        }

        public enum TokenType : int
        {
            TokenImpersonation = 2
        }

        public enum WellKnownSidType : int
        {
            WinBuiltinAdministratorsSid = 26
        }

        public enum TOKEN_INFORMATION_CLASS : int
        {
            TokenElevationType = 18
        }

        public enum TOKEN_ELEVATION_TYPE : int
        {
            TokenElevationTypeFull = 2,
            TokenElevationTypeLimited = 3
        }

        [Flags]
        public enum MOUSEEVENTF : uint
        {
            LEFTDOWN = 0x0002,
            LEFTUP = 0x0004
        }

        #endregion

        #region Structures and callbacks

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public readonly int Width => Right - Left;
            public readonly int Height => Bottom - Top;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE
        {
            public int Width;
            public int Height;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MONITORINFOEX
        {
            public int Size;
            public RECT Monitor;
            public RECT WorkArea;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;

            /// <summary>
            /// GetMonitorInfo reads the size field to tell which structure it was given.
            /// </summary>
            public static MONITORINFOEX Create()
            {
                return new MONITORINFOEX { Size = Marshal.SizeOf(typeof(MONITORINFOEX)), DeviceName = string.Empty };
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DwmThumbnailProperties
        {
            public DWM_THUMBNAIL_PROPERTIES_FLAGS dwFlags;
            public RECT rcDestination;
            public RECT rcSource;
            public byte opacity;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fVisible;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fSourceClientAreaOnly;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINTER_INFO
        {
            public POINTER_INPUT_TYPE pointerType;
            public uint pointerId;
            public uint frameId;
            public POINTER_FLAGS pointerFlags;
            public IntPtr sourceDevice;
            public IntPtr hwndTarget;
            public POINT ptPixelLocation;
            public POINT ptHimetricLocation;
            public POINT ptPixelLocationRaw;
            public POINT ptHimetricLocationRaw;
            public uint dwTime;
            public uint historyCount;
            public int inputData;
            public uint dwKeyStates;
            public ulong PerformanceCount;
            public int ButtonChangeType;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINTER_TOUCH_INFO
        {
            public POINTER_INFO pointerInfo;
            public TOUCH_FLAGS touchFlags;
            public TOUCH_MASK touchMasks;
            public RECT rcContact;
            public RECT rcContactRaw;
            public uint orientation;
            public uint pressure;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSEINPUT
        {
            public int dx;
            public int dy;
            public uint mouseData;
            public MOUSEEVENTF dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// INPUT of type INPUT_MOUSE. The keyboard and hardware members of the native union are
        /// smaller than MOUSEINPUT, so this layout has the size SendInput expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSE_INPUT
        {
            public uint type;
            public MOUSEINPUT mi;
        }

        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        public delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

        #endregion

        #region kernel32

        [DllImport("kernel32.dll")]
        public static extern void SetLastError(uint dwErrCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(ProcessAccessFlags dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        #endregion

        #region advapi32

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes, SecurityImpersonationLevel impersonationLevel, TokenType tokenType, out IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CreateWellKnownSid(WellKnownSidType wellKnownSidType, IntPtr domainSid, IntPtr pSid, ref uint cbSid);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CheckTokenMembership(IntPtr tokenHandle, IntPtr sidToCheck, [MarshalAs(UnmanagedType.Bool)] out bool isMember);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetTokenInformation(IntPtr tokenHandle, TOKEN_INFORMATION_CLASS tokenInformationClass, out TOKEN_ELEVATION_TYPE tokenInformation, int tokenInformationLength, out int returnLength);

        #endregion

        #region user32

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, SHOW_CMD nCmdShow);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetAncestor(IntPtr hwnd, ANCESTOR_FLAGS gaFlags);

        [DllImport("user32.dll")]
        public static extern IntPtr GetLastActivePopup(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, PRINTWINDOW_FLAGS nFlags);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool InitializeTouchInjection(uint maxCount, uint dwMode);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool InjectTouchInput(int count, [In] POINTER_TOUCH_INFO[] contacts);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint SendInput(uint nInputs, [In] MOUSE_INPUT[] pInputs, int cbSize);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetKeyboardLayoutName(StringBuilder pwszKLID);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, WINDOWLONGPTR_FLAGS nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
        private static extern int GetWindowLong32(IntPtr hWnd, WINDOWLONGPTR_FLAGS nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, WINDOWLONGPTR_FLAGS nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
        private static extern int SetWindowLong32(IntPtr hWnd, WINDOWLONGPTR_FLAGS nIndex, int dwNewLong);

        /// <summary>
        /// user32 exports GetWindowLongPtr only in 64-bit processes; a 32-bit process reads the
        /// same value through GetWindowLong.
        /// </summary>
        public static IntPtr GetWindowLongPtr(IntPtr hWnd, WINDOWLONGPTR_FLAGS nIndex)
        {
            return IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex) : new IntPtr(GetWindowLong32(hWnd, nIndex));
        }

        public static IntPtr SetWindowLongPtr(IntPtr hWnd, WINDOWLONGPTR_FLAGS nIndex, IntPtr dwNewLong)
        {
            return IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, nIndex, dwNewLong) : new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
        }

        /// <summary>
        /// The input locale identifier of the active keyboard layout as 8 hex digits, e.g.
        /// "00000407" for German or "0000040C" for French; the last four digits name the layout.
        /// Empty if it cannot be read.
        /// </summary>
        public static string GetKeyboardLayoutCode()
        {
            var name = new StringBuilder(KL_NAMELENGTH);
            return GetKeyboardLayoutName(name) ? name.ToString().ToUpperInvariant() : string.Empty;
        }

        #endregion

        #region dwmapi

        [DllImport("dwmapi.dll")]
        public static extern int DwmIsCompositionEnabled([MarshalAs(UnmanagedType.Bool)] out bool pfEnabled);

        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(IntPtr hwnd, DWM_WINDOW_ATTRIBUTE dwAttribute, [MarshalAs(UnmanagedType.Bool)] out bool pvAttribute, int cbAttribute);

        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(IntPtr hwnd, DWM_WINDOW_ATTRIBUTE dwAttribute, out RECT pvAttribute, int cbAttribute);

        [DllImport("dwmapi.dll")]
        public static extern int DwmRegisterThumbnail(IntPtr hwndDestination, IntPtr hwndSource, out IntPtr phThumbnailId);

        [DllImport("dwmapi.dll")]
        public static extern int DwmUnregisterThumbnail(IntPtr hThumbnailId);

        [DllImport("dwmapi.dll")]
        public static extern int DwmQueryThumbnailSourceSize(IntPtr hThumbnail, out SIZE pSize);

        [DllImport("dwmapi.dll")]
        public static extern int DwmUpdateThumbnailProperties(IntPtr hThumbnailId, ref DwmThumbnailProperties ptnProperties);

        #endregion
    }
}
