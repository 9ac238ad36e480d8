/*
 * Keeps a working copy of the machine background, starting from the configured one or else the
 * live one. The mode list, fit list and colour swatches change that copy, and every desktop
 * preview is re-rendered after each change. Choosing Spotlight or Slideshow warns through the
 * callback and puts the list back on the current mode. Callers read the result through
 * WorkingConfiguration and WorkingMachineBackground.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Quaviren.Desktops.Backgrounds.Wallpapers;
using Quaviren.Foundation.Appearance;
using Quaviren.Settings.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;

namespace Quaviren.Supervisor.SettingsEditor;

internal sealed partial class DesktopBackgroundsViewModel : ObservableObject
{
    /// <summary>
    /// Twelve opaque colours (alpha 255), offered as swatches in this order.
    /// </summary>
    private static readonly Colour[] PaletteColours =
    [
        new(0, 0, 0, 255), new(45, 45, 48, 255), new(96, 96, 96, 255), new(0, 120, 215, 255),
        new(0, 153, 188, 255), new(16, 137, 62, 255), new(202, 80, 16, 255), new(196, 43, 28, 255),
        new(140, 40, 160, 255), new(227, 90, 160, 255), new(255, 185, 0, 255), new(255, 255, 255, 255),
    ];

    private readonly System.Func<string, Task> _warn;
    /// <summary>
    /// The edited background is never changed in place; it is replaced by with-copies and read by
    /// the mode flags, ModeNote and every render.
    /// </summary>
    private MachineBackground _workingBackground;

    public DesktopBackgroundsViewModel(DesktopBackgroundsSeed seed, System.Func<string, Task> warn)
    {
        _warn = warn;
        // This must be set before BuildPreviews and ChoiceOf below, because both read it.
        _workingBackground = seed.ConfiguredMachineBackground ?? seed.LiveMachineBackground;
        Columns = seed.Columns;
        PaletteSwatches = new List<PaletteColourSwatch>(
            from it in PaletteColours select new PaletteColourSwatch(it, PickColour));
        Previews = BuildPreviews(seed);

        // These setters raise the change hooks, but each hook sees the working copy's own mode or
        // fit and returns at once, so nothing renders here. The property initialisers have already
        // run, so the choice lists exist.
        SelectedMode = ChoiceOf(_workingBackground.Mode);
        SelectedFit = ChoiceOf(_workingBackground.Fit);
    }

    /// <summary>
    /// Spotlight and Slideshow can appear as the current mode but cannot be chosen;
    /// OnSelectedModeChanged rejects them.
    /// </summary>
    public IReadOnlyList<BackgroundModeChoice> ModeChoices { get; } =
    [
        new BackgroundModeChoice(BackgroundMode.Picture, "Picture", canBeImposed: true),
        new BackgroundModeChoice(BackgroundMode.SolidColour, "Solid colour", canBeImposed: true),
        new BackgroundModeChoice(BackgroundMode.Spotlight, "Windows Spotlight", canBeImposed: false),
        new BackgroundModeChoice(BackgroundMode.Slideshow, "Slideshow", canBeImposed: false),
    ];

    public IReadOnlyList<WallpaperFitChoice> FitChoices { get; } =
    [
        new WallpaperFitChoice(WallpaperFit.Fill, "Fill"),
        new WallpaperFitChoice(WallpaperFit.Fit, "Fit"),
        new WallpaperFitChoice(WallpaperFit.Stretch, "Stretch"),
        new WallpaperFitChoice(WallpaperFit.Tile, "Tile"),
        new WallpaperFitChoice(WallpaperFit.Center, "Center"),
        new WallpaperFitChoice(WallpaperFit.Span, "Span"),
    ];

    [ObservableProperty] private BackgroundModeChoice _selectedMode = null!;
    [ObservableProperty] private WallpaperFitChoice _selectedFit = null!;

    public IReadOnlyList<DesktopBackgroundPreview> Previews { get; }
    public IReadOnlyList<PaletteColourSwatch> PaletteSwatches { get; }
    public int Columns { get; }

    /// <summary>
    /// These three derive from the working copy, which raises no notifications, so
    /// TakeIntoWorkingCopy raises them by hand.
    /// </summary>
    public bool IsPictureMode => _workingBackground.Mode == BackgroundMode.Picture;
    public bool IsSolidColourMode => _workingBackground.Mode == BackgroundMode.SolidColour;

    public string ModeNote => _workingBackground.Mode switch
    {
        BackgroundMode.Picture => "Each desktop shows its own wallpaper.",
        BackgroundMode.SolidColour => "Every desktop shows one solid colour — pick it below.",
        BackgroundMode.Spotlight =>
            "Windows shows the same rotating photo on every desktop. Switch to Picture to give each desktop its own wallpaper (Windows Spotlight can't be turned back on from here).",
        BackgroundMode.Slideshow =>
            "A slideshow runs on every desktop (it bugs out when you switch). Switch to Picture to give each desktop its own wallpaper.",
        _ => ""
    };

    partial void OnSelectedModeChanged(BackgroundModeChoice value)
    {
        // This also stops re-entry: TakeIntoWorkingCopy updates the mode before setting
        // SelectedMode, so that nested call returns here.
        if (value.Mode == _workingBackground.Mode) return;

        if (value.CanBeImposed)
        {
            TakeIntoWorkingCopy(value.Mode);
            RenderPreviews();
        }
        else
        {
            // Only modes that can be imposed ever reach the working copy, so the list shows the
            // previous mode again. Posted, because the list's binding ignores a change made while it is still
            // writing this choice.
            Dispatcher.UIThread.Post(() => SelectedMode = ChoiceOf(_workingBackground.Mode));   // snap back
            ExplainCannotSwitchInto(value.Mode);
        }
    }

    partial void OnSelectedFitChanged(WallpaperFitChoice value)
    {
        if (value.Fit == _workingBackground.Fit) return;
        // A fit change leaves the mode alone, so the fit can still be changed while the mode is
        // solid colour.
        _workingBackground = _workingBackground with { Fit = value.Fit };
        RenderPreviews();
    }

    private void PickColour(Colour colour)
    {
        // Picking a swatch also switches to solid colour. From Picture, for example, the colour is
        // stored, the mode becomes SolidColour, SelectedMode follows without a second render, and
        // one render runs.
        _workingBackground = _workingBackground with { Colour = colour };
        TakeIntoWorkingCopy(BackgroundMode.SolidColour);
        RenderPreviews();
    }

    private void TakeIntoWorkingCopy(BackgroundMode mode)
    {
        _workingBackground = _workingBackground with { Mode = mode };
        SelectedMode = ChoiceOf(mode);
        OnPropertyChanged(nameof(IsPictureMode));
        OnPropertyChanged(nameof(IsSolidColourMode));
        OnPropertyChanged(nameof(ModeNote));
    }

    /// <summary>
    /// Because this is async void, the caller does not wait for the warning; the snap-back has
    /// already been posted before it.
    /// </summary>
    private async void ExplainCannotSwitchInto(BackgroundMode mode) => await _warn(CannotSwitchMessage(mode));

    private static string CannotSwitchMessage(BackgroundMode mode) => mode switch
    {
        BackgroundMode.Slideshow => "A slideshow does not work correctly with multiple Virtual Desktops",
        BackgroundMode.Spotlight => "Windows Spotlight uses internal Windows functionality that we cannot access. Please configure via Windows",
        _ => ""
    };

    /// <summary>
    /// One entry per preview, in seed desktop order, with surrounding whitespace trimmed from each
    /// name.
    /// </summary>
    internal IReadOnlyList<ConfiguredDesktop> WorkingConfiguration()
    {
        var list = new List<ConfiguredDesktop>();
        list.AddRange(from it in Previews select new ConfiguredDesktop(it.Name.Trim(), it.Wallpaper));
        return list.AsReadOnly();
    }

    /// <summary>The background to record, or <c>null</c> when its mode is neither Picture nor solid colour.</summary>
    internal MachineBackground? WorkingMachineBackground() =>
        _workingBackground.Mode is BackgroundMode.Picture or BackgroundMode.SolidColour ? _workingBackground : null;

    internal void SetAllWallpapers(WallpaperImageFile image)
    {
        // Every preview gets the same image path; RenderPreviews is not called here.
        foreach (var preview in Previews) preview.SetWallpaper(image.Path);
    }

    private void RenderPreviews()
    {
        foreach (var preview in Previews) preview.Render(_workingBackground);
    }

    private IReadOnlyList<DesktopBackgroundPreview> BuildPreviews(DesktopBackgroundsSeed seed)
    {
        var list = new List<DesktopBackgroundPreview>();
        // Desktops and configured entries pair by position, and desktops beyond the configured
        // list get a blank name and no wallpaper. For example, three desktops with two configured
        // entries give the third ("", null); surplus configured entries are dropped.
        list.AddRange(seed.Desktops.Select((desktop, position) =>
            new DesktopBackgroundPreview(desktop, Configured(position), _workingBackground)));
        return list.AsReadOnly();

        ConfiguredDesktop Configured(int position) =>
            position < seed.ConfiguredDesktops.Count
                ? seed.ConfiguredDesktops[position]
                : new ConfiguredDesktop("", null);
    }

    /// <summary>
    /// Single throws when the value is absent from its list, so any mode or fit passed here must be
    /// one listed above.
    /// </summary>
    private BackgroundModeChoice ChoiceOf(BackgroundMode mode) => ModeChoices.Single(it => it.Mode == mode);
    private WallpaperFitChoice ChoiceOf(WallpaperFit fit) => FitChoices.Single(it => it.Fit == fit);
}
