using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentAvalonia.Styling;

namespace Quaviren.Tests.Supervisor;

/// <summary>
/// The one headless Avalonia application the window tests share, on its own UI thread, started on first use.
/// Tests hand it work with <see cref="Run"/> and find the windows the code opened with <see cref="OpenWindows"/>.
/// </summary>
internal static class HeadlessUi
{
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(HeadlessUi), AvaloniaTestIsolationLevel.PerAssembly));
    private static readonly List<Window> Opened = [];

    /// <summary>The entry point Avalonia's headless session builds its application from.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApplication>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Runs <paramref name="work"/> on the UI thread and hands back its result.</summary>
    public static T Run<T>(Func<T> work) =>
        Session.Value.Dispatch(() => Task.FromResult(work()), CancellationToken.None).GetAwaiter().GetResult();

    public static void Run(Action work) => Run(() => { work(); return 0; });

    /// <summary>Lets the UI thread work until <paramref name="condition"/> holds there, or fails after 10 s.</summary>
    public static void WaitUntil(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!Run(() => { Dispatcher.UIThread.RunJobs(); return condition(); }))
        {
            Assert.True(DateTime.UtcNow < deadline, $"Timed out waiting until {what}.");
            Thread.Sleep(20);
        }
    }

    /// <summary>The windows shown and not yet closed, oldest first (call on the UI thread).</summary>
    public static IReadOnlyList<Window> OpenWindows => Opened.Where(window => window.IsVisible).ToList();

    /// <summary>The open window titled <paramref name="title"/>, the newest if several are (call on the UI thread).</summary>
    public static Window WindowTitled(string title) => OpenWindows.Last(window => window.Title == title);

    /// <summary>Clicks the button showing <paramref name="content"/> in <paramref name="window"/>.</summary>
    public static void Click(Window window, string content) =>
        Find<Button>(window, button => button.Content as string == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static T Find<T>(Window window, Func<T, bool> match) where T : Visual =>
        window.GetVisualDescendants().OfType<T>().First(match);

    public static void CloseAll() => Run(() =>
    {
        foreach (var window in OpenWindows)
        {
            window.Close();
        }
    });

    private sealed class TestApplication : Application
    {
        public override void OnFrameworkInitializationCompleted()
        {
            Styles.Add(new FluentAvaloniaTheme());
            Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));
            base.OnFrameworkInitializationCompleted();
        }
    }
}
