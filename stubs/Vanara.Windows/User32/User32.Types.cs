// Stand-in for the types of Vanara.PInvoke.User32 (Vanara 4.2.1) that the tree and the desktop model
// use: handles, delegates, structs and the enum values called.
using System.Runtime.InteropServices;
using Vanara.Windows.Host;

namespace Vanara.PInvoke;

public static partial class User32
{
    // ---------------------------------------------------------------- delegates

    public delegate bool EnumWindowsProc(HWND hwnd, IntPtr lParam);

    public delegate IntPtr WindowProc(HWND hwnd, uint uMsg, IntPtr wParam, IntPtr lParam);

    public delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    public delegate void WinEventProc(HWINEVENTHOOK hWinEventHook, EventConstant winEvent, HWND hwnd, ObjectIdentifier idObject, int idChild, uint idEventThread, uint dwmsEventTime);

    public delegate bool MonitorEnumProc(HMONITOR hMonitor, HDC hdcMonitor, PRECT lprcMonitor, IntPtr dwData);

    // ---------------------------------------------------------------- handles

    /// <summary>A window handle that destroys the window when disposed.</summary>
    public class SafeHWND : SafeHANDLE, IUserHandle
    {
        public SafeHWND(IntPtr preexistingHandle, bool ownsHandle = true) : base(preexistingHandle, ownsHandle) { }

        public static SafeHWND Null => new(IntPtr.Zero, false);

        public static implicit operator HWND(SafeHWND h) => h.handle;

        protected override bool InternalReleaseHandle() => DestroyWindow(handle);
    }

    /// <summary>A low-level hook handle.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HHOOK(IntPtr preexistingHandle) : IUserHandle
    {
        private readonly IntPtr handle = preexistingHandle;

        public static HHOOK NULL => new(IntPtr.Zero);

        public readonly bool IsNull => handle == IntPtr.Zero;

        public readonly bool IsInvalid => IsNull;

        public static implicit operator HHOOK(IntPtr h) => new(h);

        public static explicit operator IntPtr(HHOOK h) => h.handle;

        public readonly IntPtr DangerousGetHandle() => handle;
    }

    /// <summary>A hook handle that unhooks when disposed.</summary>
    public class SafeHHOOK : SafeHANDLE, IUserHandle
    {
        public SafeHHOOK(IntPtr preexistingHandle, bool ownsHandle = true) : base(preexistingHandle, ownsHandle) { }

        public static implicit operator HHOOK(SafeHHOOK h) => h.handle;

        protected override bool InternalReleaseHandle() => UnhookWindowsHookEx(handle);
    }

    /// <summary>A WinEvent hook handle.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HWINEVENTHOOK(IntPtr preexistingHandle) : IUserHandle
    {
        private readonly IntPtr handle = preexistingHandle;

        public static HWINEVENTHOOK NULL => new(IntPtr.Zero);

        public readonly bool IsNull => handle == IntPtr.Zero;

        public readonly bool IsInvalid => IsNull;

        public static implicit operator HWINEVENTHOOK(IntPtr h) => new(h);

        public static explicit operator IntPtr(HWINEVENTHOOK h) => h.handle;

        public readonly IntPtr DangerousGetHandle() => handle;
    }

    /// <summary>A WinEvent hook handle that unhooks when disposed.</summary>
    public class SafeHWINEVENTHOOK : SafeHANDLE, IUserHandle
    {
        public SafeHWINEVENTHOOK(IntPtr preexistingHandle, bool ownsHandle = true) : base(preexistingHandle, ownsHandle) { }

        public static implicit operator HWINEVENTHOOK(SafeHWINEVENTHOOK h) => h.handle;

        protected override bool InternalReleaseHandle() => UnhookWinEvent(handle);
    }

    // ---------------------------------------------------------------- structs

    [StructLayout(LayoutKind.Sequential)]
    public struct GUITHREADINFO
    {
        public uint cbSize;
        public GUITHREADINFOFlags flags;
        public HWND hwndActive;
        public HWND hwndFocus;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPLACEMENT
    {
        public uint length;
        public ShowWindowCommand showCmd;
        public RECT rcNormalPosition;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEX
    {
        public uint cbSize;
        public WindowProc lpfnWndProc;
        public HINSTANCE hInstance;
        public string lpszClassName;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public LLKHF flags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        public POINT pt;
        public uint mouseData;
        public LLMHF flags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public KEYEVENTF dwFlags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public int mouseData;
        public MOUSEEVENTF dwFlags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public INPUTTYPE type;
        private UNION union;

        public MOUSEINPUT mi { readonly get => union.mi; set => union.mi = value; }

        public KEYBDINPUT ki { readonly get => union.ki; set => union.ki = value; }

        [StructLayout(LayoutKind.Explicit)]
        private struct UNION
        {
            [FieldOffset(0)] public MOUSEINPUT mi;
            [FieldOffset(0)] public KEYBDINPUT ki;
        }

        /// <summary>Keyboard input of a virtual key.</summary>
        public INPUT(KEYEVENTF keyFlags, ushort vkOrScan)
        {
            type = INPUTTYPE.INPUT_KEYBOARD;
            union = new UNION { ki = new KEYBDINPUT { dwFlags = keyFlags, wVk = vkOrScan } };
        }

        /// <summary>Mouse input.</summary>
        public INPUT(MOUSEEVENTF mouseFlags, int mouseData = 0, int dx = 0, int dy = 0)
        {
            type = INPUTTYPE.INPUT_MOUSE;
            union = new UNION { mi = new MOUSEINPUT { dwFlags = mouseFlags, mouseData = mouseData, dx = dx, dy = dy } };
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        public uint cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public MonitorInfoFlags dwFlags;
    }

    // ---------------------------------------------------------------- enums

    [Flags]
    public enum WindowStyles : uint
    {
        WS_OVERLAPPED = 0x0000_0000,
        WS_POPUP = 0x8000_0000,
        WS_CHILD = 0x4000_0000,
        WS_VISIBLE = 0x1000_0000,
    }

    [Flags]
    public enum WindowStylesEx : uint
    {
        WS_EX_TOPMOST = 0x0000_0008,
        WS_EX_TRANSPARENT = 0x0000_0020,
        WS_EX_TOOLWINDOW = 0x0000_0080,
        WS_EX_APPWINDOW = 0x0004_0000,
        WS_EX_LAYERED = 0x0008_0000,
        WS_EX_NOREDIRECTIONBITMAP = 0x0020_0000,
        WS_EX_NOACTIVATE = 0x0800_0000,
    }

    [Flags]
    public enum SetWindowPosFlags : uint
    {
        SWP_NOSIZE = 0x0001,
        SWP_NOMOVE = 0x0002,
        SWP_NOZORDER = 0x0004,
        SWP_NOACTIVATE = 0x0010,
        SWP_FRAMECHANGED = 0x0020,
        SWP_SHOWWINDOW = 0x0040,
    }

    public enum WindowLongFlags
    {
        GWL_EXSTYLE = -20,
        GWL_STYLE = -16,
    }

    [Flags]
    public enum LayeredWindowAttributes : uint
    {
        LWA_ALPHA = 0x2,
    }

    public enum GetWindowCmd : uint
    {
        GW_HWNDNEXT = 2,
        GW_OWNER = 4,
    }

    public enum GetAncestorFlag
    {
        GA_PARENT = 1,
        GA_ROOT = 2,
    }

    [Flags]
    public enum GUITHREADINFOFlags : uint
    {
        GUI_INMOVESIZE = 0x02,
        GUI_INMENUMODE = 0x04,
        GUI_SYSTEMMENUMODE = 0x08,
        GUI_POPUPMENUMODE = 0x10,
    }

    /// <summary>The window messages the tree reads and the ones the desktop model sends.</summary>
    public enum WindowMessage : uint
    {
        WM_DESTROY = 0x0002,
        WM_CLOSE = 0x0010,
        WM_QUIT = 0x0012,
        WM_SYSCOLORCHANGE = 0x0015,
        WM_SETTINGCHANGE = 0x001A,
        WM_CANCELMODE = 0x001F,
        WM_DISPLAYCHANGE = 0x007E,
        WM_KEYDOWN = 0x0100,
        WM_KEYUP = 0x0101,
        WM_CHAR = 0x0102,
        WM_SYSKEYDOWN = 0x0104,
        WM_SYSKEYUP = 0x0105,
        WM_MOUSEMOVE = 0x0200,
        WM_LBUTTONDOWN = 0x0201,
        WM_LBUTTONUP = 0x0202,
        WM_RBUTTONDOWN = 0x0204,
        WM_RBUTTONUP = 0x0205,
        WM_MBUTTONDOWN = 0x0207,
        WM_MBUTTONUP = 0x0208,
        WM_MOUSEWHEEL = 0x020A,
        WM_MOUSEHWHEEL = 0x020E,
        WM_CAPTURECHANGED = 0x0215,
    }

    public enum PM : uint
    {
        PM_NOREMOVE = 0x0000,
        PM_REMOVE = 0x0001,
    }

    [Flags]
    public enum QS : uint
    {
        QS_ALLINPUT = 0x04FF,
    }

    [Flags]
    public enum MWMO : uint
    {
        MWMO_INPUTAVAILABLE = 0x0004,
    }

    [Flags]
    public enum SMTO : uint
    {
        SMTO_NORMAL = 0x0000,
    }

    public enum VK : ushort
    {
        VK_SHIFT = 0x10,
        VK_CONTROL = 0x11,
        VK_MENU = 0x12,
        VK_LWIN = 0x5B,
        VK_RWIN = 0x5C,
        VK_LSHIFT = 0xA0,
        VK_RSHIFT = 0xA1,
        VK_LCONTROL = 0xA2,
        VK_RCONTROL = 0xA3,
        VK_LMENU = 0xA4,
        VK_RMENU = 0xA5,
    }

    public enum SPI : uint
    {
        SPI_SETDESKWALLPAPER = 0x0014,
        SPI_SETWORKAREA = 0x002F,
        SPI_GETWORKAREA = 0x0030,
        SPI_GETDROPSHADOW = 0x1024,
    }

    public enum SystemMetric
    {
        SM_CXSCREEN = 0,
        SM_CYSCREEN = 1,
        SM_CXDRAG = 68,
        SM_CYDRAG = 69,
        SM_XVIRTUALSCREEN = 76,
        SM_YVIRTUALSCREEN = 77,
        SM_CXVIRTUALSCREEN = 78,
        SM_CYVIRTUALSCREEN = 79,
        SM_CMONITORS = 80,
        SM_REMOTESESSION = 0x1000,
    }

    [Flags]
    public enum MB_FLAGS : uint
    {
        MB_OK = 0x0000,
        MB_YESNO = 0x0004,
        MB_ICONEXCLAMATION = 0x0030,
        MB_ICONWARNING = 0x0030,
        MB_DEFBUTTON2 = 0x0100,
        MB_DEFBUTTON3 = 0x0200,
        MB_DEFBUTTON4 = 0x0300,
    }

    public enum MB_RESULT
    {
        IDOK = 1,
        IDCANCEL = 2,
        IDYES = 6,
        IDNO = 7,
    }

    public enum HookType
    {
        WH_KEYBOARD_LL = 13,
        WH_MOUSE_LL = 14,
    }

    [Flags]
    public enum LLKHF : uint
    {
        LLKHF_EXTENDED = 0x01,
        LLKHF_INJECTED = 0x10,
        LLKHF_ALTDOWN = 0x20,
        LLKHF_UP = 0x80,
    }

    [Flags]
    public enum LLMHF : uint
    {
        LLMHF_INJECTED = 0x01,
    }

    public enum INPUTTYPE : uint
    {
        INPUT_MOUSE = 0,
        INPUT_KEYBOARD = 1,
    }

    [Flags]
    public enum KEYEVENTF : uint
    {
        KEYEVENTF_EXTENDEDKEY = 0x0001,
        KEYEVENTF_KEYUP = 0x0002,
        KEYEVENTF_UNICODE = 0x0004,
    }

    [Flags]
    public enum MOUSEEVENTF : uint
    {
        MOUSEEVENTF_MOVE = 0x0001,
        MOUSEEVENTF_LEFTDOWN = 0x0002,
        MOUSEEVENTF_LEFTUP = 0x0004,
        MOUSEEVENTF_RIGHTDOWN = 0x0008,
        MOUSEEVENTF_RIGHTUP = 0x0010,
        MOUSEEVENTF_MIDDLEDOWN = 0x0020,
        MOUSEEVENTF_MIDDLEUP = 0x0040,
        MOUSEEVENTF_WHEEL = 0x0800,
        MOUSEEVENTF_HWHEEL = 0x1000,
        MOUSEEVENTF_VIRTUALDESK = 0x4000,
        MOUSEEVENTF_ABSOLUTE = 0x8000,
    }

    public enum EventConstant : uint
    {
        EVENT_MIN = 0x0000_0001,
        EVENT_SYSTEM_FOREGROUND = 0x0003,
        EVENT_SYSTEM_MINIMIZESTART = 0x0016,
        EVENT_SYSTEM_MINIMIZEEND = 0x0017,
        EVENT_OBJECT_CREATE = 0x8000,
        EVENT_OBJECT_DESTROY = 0x8001,
        EVENT_OBJECT_SHOW = 0x8002,
        EVENT_OBJECT_HIDE = 0x8003,
        EVENT_OBJECT_REORDER = 0x8004,
        EVENT_OBJECT_LOCATIONCHANGE = 0x800B,
        EVENT_OBJECT_NAMECHANGE = 0x800C,
        EVENT_OBJECT_CLOAKED = 0x8017,
        EVENT_OBJECT_UNCLOAKED = 0x8018,
        EVENT_MAX = 0x7FFF_FFFF,
    }

    public enum ObjectIdentifier
    {
        OBJID_WINDOW = 0,
        OBJID_CLIENT = -4,
    }

    [Flags]
    public enum WINEVENT : uint
    {
        WINEVENT_OUTOFCONTEXT = 0x0,
        WINEVENT_SKIPOWNTHREAD = 0x1,
        WINEVENT_SKIPOWNPROCESS = 0x2,
    }

    [Flags]
    public enum MonitorInfoFlags : uint
    {
        MONITORINFOF_PRIMARY = 1,
    }

    /// <summary>The desktop this stand-in works over.</summary>
    private static DesktopHost Host => DesktopHost.Current;
}
