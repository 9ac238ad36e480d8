using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Quaviren.Desktops.Backgrounds.Wallpapers;

namespace Quaviren.Supervisor.SettingsEditor;

/// <summary>
/// The desktop backgrounds page: what every desktop shows, how a picture fits, the solid colour, and each
/// desktop's own wallpaper and name. The state lives in the <see cref="DesktopBackgroundsViewModel"/>; this
/// control adds the image picker.
/// </summary>
public partial class DesktopBackgroundsEditor : UserControl
{
    /// <summary>The image types offered by the wallpaper picker.</summary>
    private static readonly FilePickerFileType ImageFiles = new("Image files")
    {
        Patterns = ["*.jpg", "*.jpeg", "*.jpe", "*.jfif", "*.png", "*.bmp", "*.dib", "*.gif", "*.tif", "*.tiff", "*.heic", "*.heif", "*.avif"],
    };

    private readonly DesktopBackgroundsViewModel _backgrounds;

    internal DesktopBackgroundsEditor(DesktopBackgroundsViewModel backgrounds)
    {
        InitializeComponent();
        _backgrounds = backgrounds;
        DataContext = backgrounds;
    }

    [Obsolete("For the XAML designer/previewer only")]
    public DesktopBackgroundsEditor()
    {
        InitializeComponent();
        _backgrounds = null!;
    }

    /// <summary>A thumbnail picks its desktop's wallpaper; only under a picture, since under a colour there is no
    /// picture to change.</summary>
    private async void Preview_Click(object? sender, RoutedEventArgs e)
    {
        if (!_backgrounds.IsPictureMode || (sender as Control)?.DataContext is not DesktopBackgroundPreview preview)
        {
            return;
        }
        if (await ChooseImage($"Choose the wallpaper for {preview.Caption}") is { } image)
        {
            preview.SetWallpaper(image.Path);
        }
    }

    /// <summary>Puts the same picture behind every desktop at once.</summary>
    private async void SetAll_Click(object? sender, RoutedEventArgs e)
    {
        if (await ChooseImage("Choose the wallpaper for all desktops") is { } image)
        {
            _backgrounds.SetAllWallpapers(image);
        }
    }

    /// <summary>Keeps Enter in a name box from reaching the dialog, where it would press OK while the user is
    /// still typing.</summary>
    private void DesktopName_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
        }
    }

    /// <summary>A standard image picker; null when it is cancelled or the chosen file has no local path.</summary>
    private async Task<WallpaperImageFile?> ChooseImage(string title)
    {
        if (TopLevel.GetTopLevel(this) is not { } topLevel)
        {
            return null;
        }
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [ImageFiles, FilePickerFileTypes.All],
        });
        return files is [var file] && file.TryGetLocalPath() is { } path ? new WallpaperImageFile(path) : null;
    }
}
