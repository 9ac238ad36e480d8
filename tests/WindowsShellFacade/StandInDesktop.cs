using System.Reflection;
using System.Runtime.ExceptionServices;
using Compze.Abstractions.Tessaging.Public;
using Quaviren.Events;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Quaviren.WindowsSubstrate.WindowSystem;
using Vanara.PInvoke;
using Vanara.Windows.Host;

namespace Quaviren.Tests.WindowsShellFacade;

/// <summary>
/// The stand-in desktop as one test sees it: the project's Win32 window system (see <see cref="BandUnreadable"/>) and a
/// fresh event bus are installed for the calling test's context (so threads the test starts see them too), and the
/// other apps' windows the test opened are closed again when it is disposed.
/// </summary>
internal sealed class StandInDesktop : IDisposable
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);

    private readonly Stack<IDisposable> _installed = new();
    private readonly List<HWND> _opened = [];

    public EventBus Bus { get; } = new();

    public IWindowSystem WindowSystem { get; } = BandUnreadable.Over(new Win32WindowSystem());

    public static DesktopHost Host => DesktopHost.Current;

    public StandInDesktop()
    {
        Keep(IWindowSystem.InstallForCurrentTestContext(WindowSystem));
        Keep(EventBus.InstallForCurrentTestContext(Bus));
    }

    /// <summary>Disposed with the desktop, in reverse order of keeping.</summary>
    public T Keep<T>(T disposable) where T : IDisposable
    {
        _installed.Push(disposable);
        return disposable;
    }

    /// <summary>Another app opens a window (which it then activates).</summary>
    public HWND OpenOtherAppWindow(string title, int left, int top, int width, int height)
    {
        var window = Host.OpenWindow(title, new RECT(left, top, left + width, top + height));
        _opened.Add(window);
        return window;
    }

    /// <summary>The stand-in's own read-out of a top-level window; null once it is gone.</summary>
    public static HostWindowInfo? Info(HWND window) => Host.TopLevelWindows().FirstOrDefault(it => it.Handle == window);

    /// <summary>Every event of <typeparamref name="TEvent"/> published on <see cref="Bus"/> from now until disposal.</summary>
    public Heard<TEvent> Hear<TEvent>() where TEvent : ITevent => Keep(new Heard<TEvent>(Bus));

    /// <summary>Polls until <paramref name="condition"/> holds; fails the test naming <paramref name="what"/> when it never does.</summary>
    public static void WaitUntil(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) Assert.Fail($"Gave up waiting for {what}.");
            Thread.Sleep(10);
        }
    }

    public void Dispose()
    {
        foreach (var window in _opened) Host.CloseWindow(window);
        while (_installed.TryPop(out var installed)) installed.Dispose();
    }

    /// <summary>
    /// A window system that answers every call through the one it wraps except the window-band query: Win32WindowSystem
    /// reads bands through user32's undocumented GetWindowBand export, which Quaviren.UndocumentedDependencies.User32 binds straight to user32.dll, absent on
    /// this host. Here the query fails, an answer the code handles already (no band: the window does not follow every
    /// desktop by band).
    /// </summary>
    public class BandUnreadable : DispatchProxy
    {
        private static readonly MethodInfo TryGetWindowBand = typeof(IWindowSystemBands).GetMethod(nameof(IWindowSystemBands.TryGetWindowBand))!;

        private IWindowSystem _inner = null!;

        public static IWindowSystem Over(IWindowSystem inner)
        {
            var proxy = Create<IWindowSystem, BandUnreadable>();
            ((BandUnreadable)(object)proxy)._inner = inner;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod == TryGetWindowBand)
            {
                args![1] = 0u;
                return false;
            }
            try
            {
                return targetMethod!.Invoke(_inner, args);
            }
            catch (TargetInvocationException exception) when (exception.InnerException is { } inner)
            {
                ExceptionDispatchInfo.Throw(inner);
                throw;
            }
        }
    }

    /// <summary>The events of one type heard on a bus, from whichever thread published them.</summary>
    internal sealed class Heard<TEvent> : IDisposable where TEvent : ITevent
    {
        private readonly List<TEvent> _events = [];
        private readonly IDisposable _subscription;

        public Heard(EventBus bus) => _subscription = bus.Subscribe().For<TEvent>(it => { lock (_events) _events.Add(it); });

        public IReadOnlyList<TEvent> All
        {
            get { lock (_events) return [.. _events]; }
        }

        /// <summary>How many events have been heard so far.</summary>
        public int Count
        {
            get { lock (_events) return _events.Count; }
        }

        /// <summary>The first event heard after the first <paramref name="skipped"/> that matches, waiting for it if need be.</summary>
        public TEvent WaitFor(Func<TEvent, bool> match, string what, int skipped = 0)
        {
            TEvent? found = default;
            WaitUntil(() => (found = All.Skip(skipped).FirstOrDefault(match)) is not null, what);
            return found!;
        }

        public void Dispose() => _subscription.Dispose();
    }
}
