using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Owned;
using Quaviren.Core.Windows.Registry;
using Quaviren.Foundation.COM;
using Quaviren.Tests.WindowsShellFacade;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsShellFacade.WindowHandles.ApplicationViews;
using Quaviren.WindowsSubstrate.Abstractions.ApplicationViews;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
using Quaviren.WindowsSubstrate.ApplicationViews;
using Quaviren.WindowsSubstrate.OwnedWindows;
using Vanara.PInvoke;
using WindowStyles = Quaviren.WindowsSubstrate.Abstractions.WindowSystem.WindowStyles;

namespace Quaviren.Tests.Core;

/// <summary>
/// The core's window seams over the stand-in desktop: the Win32 owned-window fabric, the store of this process's own
/// windows and a window registry, installed for the calling test's context.
/// </summary>
internal static class StandInRegistry
{
    public static WindowRegistry Install(StandInDesktop desktop)
    {
        var ownWindows = new NonManagedQuavirenWindows();
        desktop.Keep(IOwnedWindowFabric.InstallForCurrentTestContext(new Win32OwnedWindowFabric()));
        desktop.Keep(NonManagedQuavirenWindows.InstallForCurrentTestContext(ownWindows));
        var sweep = new DesktopAffinitySweep(new ApplicationViewReader(new StandInApplicationViews()));
        var registry = new WindowRegistry(ownWindows, desktop.WindowSystem, sweep);
        desktop.Keep(WindowRegistry.InstallForCurrentTestContext(registry));
        return registry;
    }
}

/// <summary>
/// The immersive shell's view collection as the stand-in desktop has it: it has no immersive-shell COM objects, so
/// ShellComApplicationViews cannot enumerate views here. Every top-level window the desktop places on a virtual desktop
/// is a view, in z-order; the per-window lookup the reader checks them against is the project's documented one.
/// </summary>
internal sealed class StandInApplicationViews : IApplicationViews
{
    private readonly ShellComApplicationViews _documented = new();

    public IReadOnlyList<(HWND Window, Guid DesktopId)> ReadAllByZOrder() =>
        [.. StandInDesktop.Host.TopLevelWindows().Where(it => it.VirtualDesktopId != Guid.Empty).Select(it => (it.Handle, it.VirtualDesktopId))];

    public Guid? GetWindowDesktopId(HWND window) => _documented.GetWindowDesktopId(window);
}

/// <summary>A UI thread of the test's own: an apartment thread with a message loop.</summary>
internal sealed class ApartmentUiThread : IUiThread, IDisposable
{
    private readonly StaApartmentThread _apartment = new();
    private readonly int _threadId;

    public ApartmentUiThread() => _threadId = _apartment.Run(() => Environment.CurrentManagedThreadId);

    public bool IsCurrent => Environment.CurrentManagedThreadId == _threadId;

    public void Post(Action work) => _apartment.Post(work);

    public void PostBackground(Action work) => _apartment.Post(work);

    public void Run(Action work) => _apartment.Run(work);

    public IUiThreadTimer NewTimer(Action tick) => throw new NotSupportedException("The tests that use this UI thread start no timers.");

    public void Dispose() => _apartment.Dispose();
}

/// <summary>A visible popup window class of the test's own whose windows hand their mouse messages to a handler.</summary>
internal sealed class TestMessageWindowClass : RegisteredWindowClass<MessageReceivingWindow>
{
    protected override string ClassName => "QuavirenTestMessageWindow";

    protected override WindowStyles Styles => new(User32.WindowStyles.WS_POPUP | User32.WindowStyles.WS_VISIBLE, 0);

    protected override MessageReceivingWindow NewWindow(OwnedWindowHandle handle) => new(handle);

    public MessageReceivingWindow CreateAt(int x, int y, int width, int height) => Create(parent: null, x, y, width, height);

    /// <summary>Dispatches the messages waiting in the calling thread's queue, which the windows it created receive.</summary>
    public static void DispatchWaitingMessages()
    {
        while (User32.PeekMessage(out var message, HWND.NULL, 0, 0, User32.PM.PM_REMOVE))
        {
            User32.TranslateMessage(in message);
            User32.DispatchMessage(in message);
        }
    }
}
