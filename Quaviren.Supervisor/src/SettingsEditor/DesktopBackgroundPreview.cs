using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using Quaviren.AvaloniaEX.AppearanceEX;
using Quaviren.Settings.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;

namespace Quaviren.Supervisor.SettingsEditor;

/// <summary>
/// One desktop on the backgrounds page: its name and wallpaper as edited, and a thumbnail of what it will show
/// under the machine background being edited. A picture wallpaper whose file is gone shows the
/// missing-wallpaper notice in place of the picture.
/// </summary>
internal sealed partial class DesktopBackgroundPreview : ObservableObject
{
    /// <summary>Wide enough for a sharp thumbnail, small enough that decoding a 4K wallpaper stays quick.</summary>
    private const int ThumbnailWidth = 480;

    private readonly PreviewedDesktop _desktop;
    private MachineBackground _background;
    private string? _decodedPath;
    private Bitmap? _decoded;

    public DesktopBackgroundPreview(PreviewedDesktop desktop, ConfiguredDesktop configured, MachineBackground background)
    {
        _desktop = desktop;
        Name = configured.Name;
        Wallpaper = configured.Wallpaper;
        Render(background);
    }

    /// <summary>The desktop's name as typed; trimmed when saved.</summary>
    [ObservableProperty]
    public partial string Name { get; set; }

    /// <summary>The path of this desktop's wallpaper, or null for none.</summary>
    public string? Wallpaper { get; private set; }

    public bool IsCurrent => _desktop.IsCurrent;

    public string Caption => _desktop.IsCurrent ? $"Desktop {_desktop.Number} (current)" : $"Desktop {_desktop.Number}";

    /// <summary>The machine background's colour, seen wherever the picture does not cover.</summary>
    [ObservableProperty]
    public partial IBrush Background { get; private set; }

    /// <summary>The wallpaper, shown only under a picture background.</summary>
    [ObservableProperty]
    public partial Bitmap? Thumbnail { get; private set; }

    /// <summary>How the thumbnail is laid over the preview, after the background's fit.</summary>
    [ObservableProperty]
    public partial Stretch Stretch { get; private set; }

    [ObservableProperty]
    public partial bool ShowsNotice { get; private set; }

    [ObservableProperty]
    public partial string NoticeTitle { get; private set; } = "";

    [ObservableProperty]
    public partial string NoticeDetail { get; private set; } = "";

    /// <summary>Makes <paramref name="path"/> this desktop's wallpaper and shows it.</summary>
    public void SetWallpaper(string path)
    {
        Wallpaper = path;
        Render(_background);
    }

    /// <summary>Shows this desktop as it will look under <paramref name="background"/>.</summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(Background))]
    public void Render(MachineBackground background)
    {
        _background = background;
        Background = new ImmutableSolidColorBrush(background.Colour.ToAvaloniaColour());
        Stretch = StretchFor(background.Fit);

        var picture = background.Mode == BackgroundMode.Picture ? Wallpaper : null;
        var missing = picture is not null && !File.Exists(picture);
        ShowsNotice = missing;
        NoticeTitle = missing ? MissingWallpaperNotice.Heading : "";
        NoticeDetail = missing ? picture! : "";
        Thumbnail = picture is null || missing ? null : Decoded(picture);
    }

    /// <summary>The picture at thumbnail size, decoded once per path; null when the file is not an image this
    /// platform can decode.</summary>
    private Bitmap? Decoded(string path)
    {
        if (_decodedPath != path)
        {
            _decodedPath = path;
            try
            {
                using var file = File.OpenRead(path);
                _decoded = Bitmap.DecodeToWidth(file, ThumbnailWidth);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException)
            {
                _decoded = null;
            }
        }
        return _decoded;
    }

    /// <summary>Tile and Center keep the picture's own proportions at thumbnail size, uncropped by scaling.</summary>
    private static Stretch StretchFor(WallpaperFit fit) => fit switch
    {
        WallpaperFit.Fill or WallpaperFit.Span => Stretch.UniformToFill,
        WallpaperFit.Fit => Stretch.Uniform,
        WallpaperFit.Stretch => Stretch.Fill,
        _ => Stretch.None,
    };
}
