// Stand-in for the Windows input stream (the raw input thread): keyboard and mouse events from
// SendInput or the physical devices pass the low-level hooks (WH_KEYBOARD_LL / WH_MOUSE_LL) and then
// change the async key state, the cursor and the windows that get keys and clicks.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Vanara.PInvoke;

namespace Vanara.Windows.Host;

/// <summary>A mouse button of the physical mouse.</summary>
public enum MouseButton
{
    Left,
    Right,
    Middle,
}

public sealed partial class DesktopHost
{
    private abstract record DeviceEvent(bool Injected);

    private sealed record KeyEvent(int VirtualKey, bool Up, bool Extended, bool Injected) : DeviceEvent(Injected);

    private enum MouseAction { Move, Down, Up, Wheel, HorizontalWheel }

    private sealed record MouseEvent(MouseAction Action, MouseButton Button, int X, int Y, bool Absolute, int Delta, bool Injected) : DeviceEvent(Injected);

    private sealed record InputItem(DeviceEvent Event, ManualResetEventSlim? Done);

    private sealed record LowLevelHook(nint Handle, int Type, User32.HookProc Procedure, ThreadQueue Queue);

    private sealed class HookCall(LowLevelHook[] chain, nint wParam, nint lParam)
    {
        internal readonly LowLevelHook[] Chain = chain;
        internal readonly nint WParam = wParam;
        internal readonly nint LParam = lParam;
    }

    private const int WhKeyboardLowLevel = 13;
    private const int WhMouseLowLevel = 14;

    private readonly bool[] _keys = new bool[256];
    private POINT _cursor = new(960, 540);
    private readonly List<LowLevelHook> _hooks = [];
    private nint _nextHook = 0x2_0010;
    private readonly Dictionary<nint, HookCall> _hookCalls = [];
    [ThreadStatic] private static (HookCall Call, int Index)? _runningHook;

    private readonly BlockingCollection<InputItem> _input = [];
    private Thread? _inputThread;
    private int _pendingInput;
    private readonly ManualResetEventSlim _inputIdle = new(true);

    // ---------------------------------------------------------------- public device API

    /// <summary>A physical key press (not injected): through the hooks, then the key state and the focused window.</summary>
    public void KeyDown(int virtualKey) => Feed(new KeyEvent(virtualKey, Up: false, Extended: false, Injected: false), wait: true);

    /// <summary>A physical key release.</summary>
    public void KeyUp(int virtualKey) => Feed(new KeyEvent(virtualKey, Up: true, Extended: false, Injected: false), wait: true);

    /// <summary>Moves the physical mouse to a screen point.</summary>
    public void MouseMoveTo(int x, int y) => Feed(new MouseEvent(MouseAction.Move, MouseButton.Left, x, y, true, 0, false), wait: true);

    /// <summary>Presses or releases a physical mouse button at the cursor.</summary>
    public void MouseButtonChange(MouseButton button, bool down) =>
        Feed(new MouseEvent(down ? MouseAction.Down : MouseAction.Up, button, 0, 0, false, 0, false), wait: true);

    /// <summary>Turns the physical wheel (120 per notch; positive is away from the user or to the right).</summary>
    public void MouseWheel(int delta, bool horizontal = false) =>
        Feed(new MouseEvent(horizontal ? MouseAction.HorizontalWheel : MouseAction.Wheel, MouseButton.Left, 0, 0, false, delta, false), wait: true);

    /// <summary>Waits until the input stream has handled everything queued so far (SendInput is asynchronous).</summary>
    public bool WaitForInputIdle(TimeSpan timeout) => _inputIdle.Wait(timeout);

    // ---------------------------------------------------------------- reads

    internal bool IsKeyDownLocked(int virtualKey) => virtualKey is >= 0 and < 256 && _keys[virtualKey];

    internal short AsyncKeyState(int virtualKey)
    {
        lock (Sync) return IsKeyDownLocked(virtualKey) ? unchecked((short)0x8000) : (short)0;
    }

    internal POINT CursorPosition()
    {
        lock (Sync) return _cursor;
    }

    // ---------------------------------------------------------------- hooks

    internal nint SetHook(int type, User32.HookProc? procedure, int threadId)
    {
        lock (Sync)
        {
            if (type is not (WhKeyboardLowLevel or WhMouseLowLevel))
            {
                Err.Set(Err.InvalidHookFilter);
                return 0;
            }
            if (threadId != 0)
            {
                Err.Set(Err.GlobalOnlyHook);
                return 0;
            }
            if (procedure is null)
            {
                Err.Set(Err.InvalidParameter);
                return 0;
            }
            var hook = new LowLevelHook(_nextHook, type, procedure, CurrentQueueLocked());
            _nextHook += 4;
            _hooks.Add(hook);
            return hook.Handle;
        }
    }

    internal bool Unhook(nint handle)
    {
        lock (Sync)
        {
            if (_hooks.RemoveAll(it => it.Handle == handle) > 0) return true;
            Err.Set(Err.InvalidHookHandle);
            return false;
        }
    }

    internal nint CallNextHook(nint hook, int code, nint wParam, nint lParam)
    {
        HookCall? call;
        int index;
        lock (Sync)
        {
            if (_runningHook is { } running && running.Call.LParam == lParam)
                (call, index) = running;
            else if (_hookCalls.TryGetValue(lParam, out call))
                index = Array.FindIndex(call.Chain, it => it.Handle == hook);
            else return 0;
        }
        return index < 0 ? 0 : RunHook(call, index + 1);
    }

    /// <summary>Calls the chain from <paramref name="index"/> on: each hook on its own thread, within the hook timeout.</summary>
    private nint RunHook(HookCall call, int index)
    {
        for (; index < call.Chain.Length; index++)
        {
            var hook = call.Chain[index];
            lock (Sync)
                if (!_hooks.Contains(hook) || !hook.Queue.IsAlive) continue;
            var hookIndex = index;
            nint Invoke()
            {
                var previous = _runningHook;
                _runningHook = (call, hookIndex);
                try { return hook.Procedure(0, call.WParam, call.LParam); }
                finally { _runningHook = previous; }
            }
            if (hook.Queue.Thread == Thread.CurrentThread) return Invoke();

            var done = new ManualResetEvent(false);
            nint verdict = 0;
            lock (Sync)
                CallLocked(hook.Queue, () =>
                {
                    try { verdict = Invoke(); }
                    finally { done.Set(); }
                });
            if (WaitWhilePumping(done, (uint)LowLevelHooksTimeout.TotalMilliseconds)) return verdict;
            // Timed out: the system passes the input on to the next hook.
        }
        return 0;
    }

    private nint RunHookChain<T>(int type, nint wParam, T info) where T : struct
    {
        LowLevelHook[] chain;
        lock (Sync) chain = [.. _hooks.Where(it => it.Type == type && it.Queue.IsAlive).Reverse()];
        if (chain.Length == 0) return 0;
        var memory = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        try
        {
            Marshal.StructureToPtr(info, memory, false);
            var call = new HookCall(chain, wParam, memory);
            lock (Sync) _hookCalls[memory] = call;
            try { return RunHook(call, 0); }
            finally { lock (Sync) _hookCalls.Remove(memory); }
        }
        finally
        {
            Marshal.FreeHGlobal(memory);
        }
    }

    // ---------------------------------------------------------------- the input stream

    internal uint SendInput(User32.INPUT[]? inputs, uint count, int size)
    {
        if (inputs is null || size != Marshal.SizeOf<User32.INPUT>() || inputs.Length < count)
        {
            Err.Set(Err.InvalidParameter);
            return 0;
        }
        for (var index = 0; index < count; index++)
        {
            var input = inputs[index];
            if (input.type == User32.INPUTTYPE.INPUT_KEYBOARD)
            {
                var keyboard = input.ki;
                var virtualKey = (keyboard.dwFlags & User32.KEYEVENTF.KEYEVENTF_UNICODE) != 0 ? 0xE7 /* VK_PACKET */ : keyboard.wVk;
                Feed(new KeyEvent(virtualKey, (keyboard.dwFlags & User32.KEYEVENTF.KEYEVENTF_KEYUP) != 0,
                    (keyboard.dwFlags & User32.KEYEVENTF.KEYEVENTF_EXTENDEDKEY) != 0, Injected: true), wait: false);
                continue;
            }
            var mouse = input.mi;
            var flags = mouse.dwFlags;
            if ((flags & User32.MOUSEEVENTF.MOUSEEVENTF_MOVE) != 0)
            {
                var absolute = (flags & User32.MOUSEEVENTF.MOUSEEVENTF_ABSOLUTE) != 0;
                var (x, y) = absolute ? FromNormalized(mouse.dx, mouse.dy, (flags & User32.MOUSEEVENTF.MOUSEEVENTF_VIRTUALDESK) != 0) : (mouse.dx, mouse.dy);
                Feed(new MouseEvent(MouseAction.Move, MouseButton.Left, x, y, absolute, 0, true), wait: false);
            }
            (User32.MOUSEEVENTF Flag, MouseAction Action, MouseButton Button)[] buttons =
            [
                (User32.MOUSEEVENTF.MOUSEEVENTF_LEFTDOWN, MouseAction.Down, MouseButton.Left),
                (User32.MOUSEEVENTF.MOUSEEVENTF_LEFTUP, MouseAction.Up, MouseButton.Left),
                (User32.MOUSEEVENTF.MOUSEEVENTF_RIGHTDOWN, MouseAction.Down, MouseButton.Right),
                (User32.MOUSEEVENTF.MOUSEEVENTF_RIGHTUP, MouseAction.Up, MouseButton.Right),
                (User32.MOUSEEVENTF.MOUSEEVENTF_MIDDLEDOWN, MouseAction.Down, MouseButton.Middle),
                (User32.MOUSEEVENTF.MOUSEEVENTF_MIDDLEUP, MouseAction.Up, MouseButton.Middle),
            ];
            foreach (var (flag, action, button) in buttons)
                if ((flags & flag) != 0) Feed(new MouseEvent(action, button, 0, 0, false, 0, true), wait: false);
            if ((flags & User32.MOUSEEVENTF.MOUSEEVENTF_WHEEL) != 0)
                Feed(new MouseEvent(MouseAction.Wheel, MouseButton.Left, 0, 0, false, unchecked((int)mouse.mouseData), true), wait: false);
            if ((flags & User32.MOUSEEVENTF.MOUSEEVENTF_HWHEEL) != 0)
                Feed(new MouseEvent(MouseAction.HorizontalWheel, MouseButton.Left, 0, 0, false, unchecked((int)mouse.mouseData), true), wait: false);
        }
        return count;
    }

    /// <summary>Maps SendInput's 0..65535 coordinates onto the primary monitor (or the virtual screen).</summary>
    private (int X, int Y) FromNormalized(int dx, int dy, bool virtualDesk)
    {
        lock (Sync)
        {
            var area = virtualDesk ? VirtualScreenLocked() : _monitors[0].Bounds;
            return (area.left + (int)((long)dx * area.Width / 65536), area.top + (int)((long)dy * area.Height / 65536));
        }
    }

    private void Feed(DeviceEvent deviceEvent, bool wait)
    {
        lock (Sync)
        {
            if (_inputThread is null)
            {
                _inputThread = new Thread(ProcessInput) { IsBackground = true, Name = "desktop input stream" };
                _inputThread.Start();
            }
            if (Interlocked.Increment(ref _pendingInput) == 1) _inputIdle.Reset();
        }
        var done = wait && Thread.CurrentThread != _inputThread ? new ManualResetEventSlim(false) : null;
        _input.Add(new InputItem(deviceEvent, done));
        done?.Wait();
    }

    private void ProcessInput()
    {
        foreach (var item in _input.GetConsumingEnumerable())
        {
            try
            {
                if (item.Event is KeyEvent key) ProcessKey(key);
                else ProcessMouse((MouseEvent)item.Event);
            }
            catch (Exception exception)
            {
                DesktopLog.Write($"input event failed: {exception.GetType().Name}: {exception.Message}");
            }
            finally
            {
                item.Done?.Set();
                lock (Sync)
                    if (Interlocked.Decrement(ref _pendingInput) == 0) _inputIdle.Set();
            }
        }
    }

    private static int SideOf(int virtualKey) => virtualKey switch
    {
        0x10 => 0xA0, // VK_SHIFT → VK_LSHIFT
        0x11 => 0xA2, // VK_CONTROL → VK_LCONTROL
        0x12 => 0xA4, // VK_MENU → VK_LMENU
        _ => virtualKey,
    };

    private static int GenericOf(int virtualKey) => virtualKey switch
    {
        0xA0 or 0xA1 => 0x10,
        0xA2 or 0xA3 => 0x11,
        0xA4 or 0xA5 => 0x12,
        _ => virtualKey,
    };

    private static bool IsExtendedKey(int virtualKey) =>
        virtualKey is 0x5B or 0x5C or 0xA3 or 0xA5 or (>= 0x21 and <= 0x28) or 0x2D or 0x2E or 0x6F or 0x90;

    private void ProcessKey(KeyEvent key)
    {
        var virtualKey = SideOf(key.VirtualKey & 0xFF);
        bool altDown;
        lock (Sync) altDown = IsKeyDownLocked(0x12) || (!key.Up && GenericOf(virtualKey) == 0x12);
        var controlDown = false;
        lock (Sync) controlDown = IsKeyDownLocked(0x11);
        var system = GenericOf(virtualKey) == 0x12 || virtualKey == 0x79 /* F10 */ || (altDown && !controlDown);
        var message = key.Up ? (system ? Wm.SysKeyUp : Wm.KeyUp) : (system ? Wm.SysKeyDown : Wm.KeyDown);
        var flags = (key.Up ? User32.LLKHF.LLKHF_UP : 0) | (key.Injected ? User32.LLKHF.LLKHF_INJECTED : 0) |
                    (altDown ? User32.LLKHF.LLKHF_ALTDOWN : 0) | (key.Extended || IsExtendedKey(virtualKey) ? User32.LLKHF.LLKHF_EXTENDED : 0);
        var info = new User32.KBDLLHOOKSTRUCT { vkCode = (uint)virtualKey, flags = flags, time = unchecked((uint)Environment.TickCount) };
        if (RunHookChain(WhKeyboardLowLevel, (nint)message, info) != 0) return; // swallowed

        lock (Sync)
        {
            var wasDown = _keys[virtualKey];
            _keys[virtualKey] = !key.Up;
            _keys[0x10] = _keys[0xA0] || _keys[0xA1];
            _keys[0x11] = _keys[0xA2] || _keys[0xA3];
            _keys[0x12] = _keys[0xA4] || _keys[0xA5];
            if (!key.Up && ShellSnapLocked(virtualKey)) return;
            if (Foreground is not { } foreground || !IsOwn(foreground) || LiveQueueLocked(foreground.ThreadId) is not { } queue) return;
            var target = queue.Focus ?? queue.Active ?? foreground;
            var lParam = (nint)(1 | (key.Up ? (3u << 30) : wasDown ? (1u << 30) : 0u) | (flags.HasFlag(User32.LLKHF.LLKHF_EXTENDED) ? 1u << 24 : 0u) | (altDown ? 1u << 29 : 0u));
            PostLocked(queue, NewMessage(target.Handle, message, GenericOf(virtualKey), lParam, _cursor), Qs.Key);
        }
    }

    private void ProcessMouse(MouseEvent mouse)
    {
        POINT position;
        lock (Sync)
            position = mouse.Action != MouseAction.Move ? _cursor
                : ClampToMonitorsLocked(mouse.Absolute ? mouse.X : _cursor.X + mouse.X, mouse.Absolute ? mouse.Y : _cursor.Y + mouse.Y);
        var message = (mouse.Action, mouse.Button) switch
        {
            (MouseAction.Move, _) => Wm.MouseMove,
            (MouseAction.Wheel, _) => Wm.MouseWheel,
            (MouseAction.HorizontalWheel, _) => Wm.MouseHWheel,
            (MouseAction.Down, MouseButton.Left) => Wm.LButtonDown,
            (MouseAction.Up, MouseButton.Left) => Wm.LButtonUp,
            (MouseAction.Down, MouseButton.Right) => Wm.RButtonDown,
            (MouseAction.Up, MouseButton.Right) => Wm.RButtonUp,
            (MouseAction.Down, _) => Wm.MButtonDown,
            _ => Wm.MButtonUp,
        };
        var info = new User32.MSLLHOOKSTRUCT
        {
            pt = position,
            mouseData = mouse.Action is MouseAction.Wheel or MouseAction.HorizontalWheel ? unchecked((uint)(mouse.Delta << 16)) : 0,
            flags = mouse.Injected ? User32.LLMHF.LLMHF_INJECTED : 0,
            time = unchecked((uint)Environment.TickCount),
        };
        if (RunHookChain(WhMouseLowLevel, (nint)message, info) != 0) return; // swallowed

        lock (Sync)
        {
            _cursor = position;
            var buttonKey = mouse.Button switch { MouseButton.Left => 0x01, MouseButton.Right => 0x02, _ => 0x04 };
            if (mouse.Action == MouseAction.Down) _keys[buttonKey] = true;
            if (mouse.Action == MouseAction.Up) _keys[buttonKey] = false;

            var target = mouse.Action is MouseAction.Wheel or MouseAction.HorizontalWheel
                ? HitTestLocked(position.X, position.Y)
                : Capture ?? HitTestLocked(position.X, position.Y);
            if (target is null) return;
            if (mouse.Action == MouseAction.Down && Capture is null)
            {
                var top = TopLevelOf(target);
                // The click activates the window on behalf of the app that owns it.
                using var _ = ActAs(top.ProcessId, top.ThreadId);
                if (!top.HasEx(Ws.ExNoActivate)) ActivateLocked(top, raise: true);
            }
            if (!IsOwn(target) || LiveQueueLocked(target.ThreadId) is not { } queue) return;
            var keyFlags = (_keys[0x01] ? 0x1 : 0) | (_keys[0x02] ? 0x2 : 0) | (_keys[0x10] ? 0x4 : 0) | (_keys[0x11] ? 0x8 : 0) | (_keys[0x04] ? 0x10 : 0);
            nint wParam, lParam;
            if (mouse.Action is MouseAction.Wheel or MouseAction.HorizontalWheel)
            {
                wParam = (nint)(uint)((mouse.Delta << 16) | keyFlags);
                lParam = Pack(position.X, position.Y);
            }
            else
            {
                var origin = ScreenRectOf(target);
                wParam = keyFlags;
                lParam = Pack(position.X - origin.left, position.Y - origin.top);
            }
            PostLocked(queue, NewMessage(target.Handle, message, wParam, lParam, position), KindOf(message));
        }
    }

    private static nint Pack(int low, int high) => (nint)(uint)((ushort)(short)low | ((uint)(ushort)(short)high << 16));
}
