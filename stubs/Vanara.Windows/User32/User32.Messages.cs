// Stand-in for Vanara.PInvoke.User32's message functions (user32.dll): posting, sending, the message
// loop and MsgWaitForMultipleObjectsEx over the in-memory per-thread queues.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static partial class User32
{
    public static bool PeekMessage(out MSG lpMsg, [Optional] HWND hWnd, [Optional] uint wMsgFilterMin, [Optional] uint wMsgFilterMax, [Optional] PM wRemoveMsg) =>
        Host.Peek(out lpMsg, hWnd, wMsgFilterMin, wMsgFilterMax, (wRemoveMsg & PM.PM_REMOVE) != 0);

    /// <summary>Waits for a posted message: 1 for a message, 0 for WM_QUIT, -1 for an invalid window.</summary>
    public static int GetMessage(out MSG lpMsg, [Optional] HWND hWnd, [Optional] uint wMsgFilterMin, [Optional] uint wMsgFilterMax) =>
        Host.Get(out lpMsg, hWnd, wMsgFilterMin, wMsgFilterMax);

    public static bool TranslateMessage(in MSG lpMsg) => Host.Translate(in lpMsg);

    public static IntPtr DispatchMessage(in MSG lpMsg) => Host.Dispatch(in lpMsg);

    public static IntPtr DefWindowProc(HWND hWnd, uint Msg, IntPtr wParam, IntPtr lParam) => Host.DefaultProcedure(hWnd, Msg, wParam, lParam);

    public static bool PostMessage([Optional] HWND hWnd, uint Msg, [Optional] IntPtr wParam, [Optional] IntPtr lParam) =>
        Host.Post(hWnd, Msg, wParam, lParam);

    public static bool PostThreadMessage(uint idThread, uint Msg, [Optional] IntPtr wParam, [Optional] IntPtr lParam) =>
        Host.PostThread(idThread, Msg, wParam, lParam);

    public static IntPtr SendMessage(HWND hWnd, uint msg, [Optional] IntPtr wParam, [Optional] IntPtr lParam) =>
        Host.Send(hWnd, msg, wParam, lParam, Kernel32.INFINITE, out _);

    /// <summary>Nonzero when the message was handled within <paramref name="uTimeout"/> milliseconds; its result goes to <paramref name="lpdwResult"/>.</summary>
    public static IntPtr SendMessageTimeout(HWND hWnd, uint Msg, IntPtr wParam, IntPtr lParam, SMTO fuFlags, uint uTimeout, ref IntPtr lpdwResult)
    {
        var result = Host.Send(hWnd, Msg, wParam, lParam, uTimeout, out var delivered);
        if (!delivered) return IntPtr.Zero;
        lpdwResult = result;
        return 1;
    }

    /// <summary>
    /// Waits on the given handles (raw handles of .NET wait handles) and the thread's queue: returns the index of a
    /// signalled handle, <paramref name="nCount"/> for queued input, WAIT_TIMEOUT, or WAIT_FAILED.
    /// </summary>
    public static uint MsgWaitForMultipleObjectsEx(uint nCount, [In, Optional] HANDLE[]? pHandles, uint dwMilliseconds, QS dwWakeMask, MWMO dwFlags) =>
        Host.MsgWait(pHandles, nCount, dwMilliseconds, (uint)dwWakeMask, (uint)dwFlags);
}
