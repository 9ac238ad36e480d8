using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Quaviren.Foundation;
using Quaviren.Settings.Profiles;
using Quaviren.Tests.Supervisor;
using SkiaSharp;

namespace Quaviren.Tests.SettingsEditor;

/// <summary>
/// A user of the settings editor: a fresh per-user data folder (profiles, settings, reporting choices) with the
/// reporting consents the supervisor installs at its start, and the editor's windows closed at the end.
/// </summary>
internal sealed class EditorUser : IDisposable
{
    private readonly UserDataFolder _data = new();
    private readonly IDisposable _errorReporting = ErrorReportingConsent.InstallForProcess(new ErrorReportingConsent());
    private readonly IDisposable _usageInformation = UsageInformationConsent.InstallForProcess(new UsageInformationConsent());

    /// <summary>A file of the profile in use.</summary>
    public static string ProfileFile(string name) => Path.Combine(ProfileLibrary.Active.Folder, name);

    /// <summary>A picture file to choose as a wallpaper.</summary>
    public string Picture(string name)
    {
        var path = Path.Combine(_data.Path, name);
        using var bitmap = new SKBitmap(64, 36);
        bitmap.Erase(new SKColor(200, 120, 40));
        using var file = File.Create(path);
        bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        return path;
    }

    /// <summary>A path where no file is.</summary>
    public string Gone(string name) => Path.Combine(_data.Path, name);

    public void Dispose()
    {
        HeadlessUi.CloseAll();
        _usageInformation.Dispose();
        _errorReporting.Dispose();
        _data.Dispose();
    }
}

/// <summary>What a user does in the editor's window (call on the UI thread).</summary>
internal static class EditorUi
{
    /// <summary>The window's visible controls of a kind, in the order they are laid out.</summary>
    public static List<T> Visible<T>(Visual root) where T : Control =>
        [.. root.GetVisualDescendants().OfType<T>().Where(it => it.IsEffectivelyVisible)];

    /// <summary>Clicks the visible button showing <paramref name="content"/>; a dialog's button over the window's
    /// own.</summary>
    public static void Press(Window window, string content) =>
        Click(window, Visible<Button>(window).Last(it => it.Content as string == content));

    public static void Click(Window window, Control control)
    {
        Settle();
        var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Settle();
    }

    /// <summary>Types into a text box as a user replacing its text.</summary>
    public static void Type(TextBox box, string text)
    {
        box.Text = text;
        Settle();
    }

    /// <summary>The texts the window shows, dialogs included.</summary>
    public static List<string> Texts(Window window) =>
        [.. Visible<TextBlock>(window).Select(it => it.Text ?? "")];

    /// <summary>Lets bindings, layout and rendering catch up, as between a user's actions.</summary>
    public static void Settle()
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }
}
