// Stand-in for Vanara.PInvoke.User32's input and hook functions (user32.dll): SendInput into the
// in-memory input stream, low-level keyboard/mouse hooks, WinEvent hooks, key state and cursor.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static partial class User32
{
    /// <summary>Queues injected input (marked LLKHF_INJECTED / LLMHF_INJECTED) and returns how many inputs were queued.</summary>
    public static uint SendInput(uint nInputs, [In, MarshalAs(UnmanagedType.LPArray)] INPUT[] pInputs, int cbSize) =>
        Host.SendInput(pInputs, nInputs, cbSize);

    public static short GetAsyncKeyState(int vKey) => Host.AsyncKeyState(vKey);

    public static bool GetCursorPos(out POINT lpPoint)
    {
        lpPoint = Host.CursorPosition();
        return true;
    }

    /// <summary>Installs a WH_KEYBOARD_LL or WH_MOUSE_LL hook on the calling thread, which must pump messages.</summary>
    public static SafeHHOOK SetWindowsHookEx(HookType idHook, HookProc lpfn, [In, Optional] HINSTANCE hmod, [Optional] int dwThreadId) =>
        new(Host.SetHook((int)idHook, lpfn, dwThreadId));

    public static IntPtr CallNextHookEx(HHOOK hhk, int nCode, IntPtr wParam, IntPtr lParam) =>
        Host.CallNextHook(hhk.DangerousGetHandle(), nCode, wParam, lParam);

    public static bool UnhookWindowsHookEx(HHOOK hhk) => Host.Unhook(hhk.DangerousGetHandle());

    /// <summary>An out-of-context WinEvent hook: events come on the calling thread's queue when it pumps.</summary>
    public static SafeHWINEVENTHOOK SetWinEventHook(EventConstant eventMin, EventConstant eventMax, HINSTANCE hmodWinEventProc,
        WinEventProc pfnWinEventProc, uint idProcess, uint idThread, WINEVENT dwFlags) =>
        new(Host.SetWinEventHook((uint)eventMin, (uint)eventMax, pfnWinEventProc, idProcess, idThread, (uint)dwFlags));

    public static bool UnhookWinEvent(HWINEVENTHOOK hWinEventHook) => Host.UnhookWinEvent(hWinEventHook.DangerousGetHandle());
}
