using System;
using System.Text.Json.Serialization;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Settings.Animations;
using Quaviren.WindowsSubstrate.Abstractions.RemoteDesktop;
using Avalonia.Input;

namespace Quaviren.Settings;

/// <summary>
/// The user's preferences: the grid, animation tuning, and the key chords the switch, toggle and
/// move shortcuts listen for. A plain mutable document that <see cref="SettingsStore"/> reads and
/// writes as one JSON file in the active profile's folder. The overlay reads it through
/// <see cref="IOverlayConfiguration"/>.
/// </summary>
public sealed class AppSettings : IOverlayConfiguration
{
    /// <summary>The largest <see cref="Rows"/> or <see cref="Columns"/> count worth configuring.</summary>
    public const int MaxGridDimension = 6;

    /// <summary>The shortest duration an animation style is clamped to.</summary>
    public const int MinAnimationMilliseconds = 50;

    /// <summary>The longest duration an animation style is clamped to.</summary>
    public const int MaxAnimationMilliseconds = 5000;

    /// <summary>The slowest start or end speed an <see cref="EasingCurve"/> is clamped to.</summary>
    public const double MinEasingSpeed = 0;

    /// <summary>The fastest start or end speed an <see cref="EasingCurve"/> is clamped to.</summary>
    public const double MaxEasingSpeed = 5;

    /// <summary>
    /// How many rows the grid has - clamped on set to
    /// <c>1-<see cref="MaxGridDimension"/></c>.
    /// </summary>
    public int Rows
    {
        get => field;
        // Clamping in the setter means a saved file with 0 or 9 rows loads as 1 or 6 rather than
        // failing, so Rows is always usable as a divisor or loop bound.
        set => field = Math.Clamp(value, 1, MaxGridDimension);
    } = 4;

    /// <summary>
    /// How many columns the grid has - clamped like <see cref="Rows"/>, and independently of it.
    /// </summary>
    public int Columns
    {
        get => field;
        // Same clamp as Rows; a 6x1 or 1x6 grid is allowed, since neither dimension limits the
        // other.
        set => field = Math.Clamp(value, 1, MaxGridDimension);
    } = 4;

    /// <summary>
    /// Whether moving right off the rightmost desktop comes around to the leftmost and vice versa
    /// (and the same vertically); when false it just stays put at that end.
    /// </summary>
    public bool WrapAround { get; set; }

    /// <summary>
    /// Whether to animate while a Remote Desktop session is active. Consulted through
    /// <see cref="AnimationsEnabled"/>, which checks the session live, so toggling it takes effect
    /// without a restart.
    /// </summary>
    public bool EnableAnimationsInRemoteDesktop { get; set; }

    /// <summary>
    /// Whether animation is allowed right now: <see cref="EnableAnimations"/> is on, and either no
    /// Remote Desktop session is active or <see cref="EnableAnimationsInRemoteDesktop"/> is on -
    /// checked live each time it is asked.
    /// </summary>
    [JsonIgnore]
    public bool AnimationsEnabled =>
        EnableAnimations && (EnableAnimationsInRemoteDesktop || !IRemoteDesktopSession.Current.IsActive);

    /// <summary>
    /// How a left or right desktop switch slides - its duration and easing curve, clamped on set.
    /// </summary>
    public AnimationStyle SlideHorizontal
    {
        get => field;
        // The setter runs during deserialization too, so out-of-range durations or speeds in a
        // hand-edited file are pulled into range on load; the initializer value bypasses this and
        // must itself stay in range.
        set => field = Clamped(value);
    } = new(TimeSpan.FromMilliseconds(450), EasingCurve.EaseOut);

    /// <summary>
    /// How an up or down desktop switch slides, clamped like <see cref="SlideHorizontal"/>.
    /// </summary>
    public AnimationStyle SlideVertical
    {
        get => field;
        // Clamped on set for the same reason as SlideHorizontal, including when the value comes
        // from the settings file.
        set => field = Clamped(value);
    } = new(TimeSpan.FromMilliseconds(450), EasingCurve.EaseOut);

    /// <summary>
    /// Whether the taskbar stays still during a desktop switch.
    /// </summary>
    public bool TaskbarStaysStillDuringSwitch { get; set; }

    /// <summary>
    /// The zoom the overlay opens with, clamped on set.
    /// </summary>
    public AnimationStyle OverlayOpenZoom
    {
        get => field;
        // Clamped on set, so a loaded 10-second open zoom becomes 5000 ms.
        set => field = Clamped(value);
    } = new(TimeSpan.FromMilliseconds(300), EasingCurve.EaseOut);

    /// <summary>
    /// The zoom the overlay closes with, clamped on set.
    /// </summary>
    public AnimationStyle OverlayCloseZoom
    {
        get => field;
        // Clamped on set, so a loaded 10 ms close zoom becomes 50 ms.
        set => field = Clamped(value);
    } = new(TimeSpan.FromMilliseconds(300), EasingCurve.EaseOut);

    /// <summary>
    /// The settle a dropped window plays onto its destination, clamped on set.
    /// </summary>
    public AnimationStyle WindowDropSettle
    {
        get => field;
        // Clamped on set like the other styles; the 180 ms default sits inside the 50-5000 ms
        // range.
        set => field = Clamped(value);
    } = new(TimeSpan.FromMilliseconds(180), EasingCurve.EaseOut);

    /// <summary>
    /// Rebuilds the style rather than returning it, so both the duration and each easing speed are
    /// bounded. For example, 20 ms with speeds (-1, 7) becomes 50 ms with (0, 5). Because the
    /// bounds are applied to TotalMilliseconds, a fractional 120.4 ms stays 120.4 here and is
    /// rounded only when written to the file.
    /// </summary>
    private static AnimationStyle Clamped(AnimationStyle style) => new(
        TimeSpan.FromMilliseconds(Math.Clamp(style.Duration.TotalMilliseconds,
            MinAnimationMilliseconds, MaxAnimationMilliseconds)),
        new EasingCurve(
            Math.Clamp(style.Easing.StartSpeed, MinEasingSpeed, MaxEasingSpeed),
            Math.Clamp(style.Easing.EndSpeed, MinEasingSpeed, MaxEasingSpeed)));

    /// <inheritdoc cref="IOverlayConfiguration.OpenCloseZoomAnimates"/>
    /// <remarks>
    /// The conjunction of <see cref="AnimateOverlayOpenClose"/> and
    /// <see cref="AnimationsEnabled"/> (the latter checked live).
    /// </remarks>
    internal bool OpenCloseZoomAnimates => AnimateOverlayOpenClose && AnimationsEnabled;

    /// <inheritdoc cref="IOverlayConfiguration.WindowDropSettleAnimates"/>
    /// <remarks>
    /// The conjunction of <see cref="AnimateWindowDropSettle"/> and
    /// <see cref="AnimationsEnabled"/> (the latter checked live).
    /// </remarks>
    internal bool WindowDropSettleAnimates => AnimateWindowDropSettle && AnimationsEnabled;

    /// <summary>
    /// Whether the switch chords override the system's own shortcuts for the same keys.
    /// </summary>
    public bool OverrideSwitchShortcuts { get; set; } = true;

    /// <summary>The overlay's preview margin and corner radius.</summary>
    PreviewStyle IOverlayConfiguration.PreviewStyle =>
        new(DesktopMargin, CornerRadius);

    /// <summary>
    /// The interface members forward to the same values, so the overlay sees changes the moment a
    /// property is set, not a snapshot.
    /// </summary>
    bool IOverlayConfiguration.WrapAround => WrapAround;

    /// <summary>
    /// Includes the live Remote Desktop check through AnimationsEnabled, so its answer can change
    /// between calls with no setting being changed.
    /// </summary>
    bool IOverlayConfiguration.OpenCloseZoomAnimates => OpenCloseZoomAnimates;

    /// <summary>
    /// Like OpenCloseZoomAnimates, this is re-evaluated on every read and follows the session
    /// state.
    /// </summary>
    bool IOverlayConfiguration.WindowDropSettleAnimates => WindowDropSettleAnimates;

    /// <summary>
    /// The margin around each desktop preview in the overlay.
    /// </summary>
    public double DesktopMargin { get; set; } = 12;

    /// <summary>
    /// The corner radius of the desktop previews in the overlay.
    /// </summary>
    public double CornerRadius { get; set; } = 16;

    /// <summary>
    /// Whether animation is enabled at all - when false, <see cref="AnimateDesktopSwitch"/>,
    /// <see cref="AnimateWindowMove"/>, <see cref="AnimateOverlayOpenClose"/> and
    /// <see cref="AnimateWindowDropSettle"/> are all overridden.
    /// </summary>
    public bool EnableAnimations { get; set; } = true;

    /// <summary>
    /// Whether a desktop switch animates - <see cref="EnableAnimations"/> off overrides this too.
    /// </summary>
    public bool AnimateDesktopSwitch { get; set; } = true;

    /// <summary>
    /// Whether moving a window to another desktop animates.
    /// </summary>
    public bool AnimateWindowMove { get; set; } = true;

    /// <summary>
    /// Whether the overlay's open and close animate - see <see cref="OverlayOpenZoom"/> and
    /// <see cref="OverlayCloseZoom"/> for the shapes used; still overridden by
    /// <see cref="EnableAnimations"/>.
    /// </summary>
    public bool AnimateOverlayOpenClose { get; set; } = true;

    /// <summary>
    /// Whether a dropped window's settle animates - see <see cref="WindowDropSettle"/> for the shape
    /// used; still overridden by <see cref="EnableAnimations"/>.
    /// </summary>
    public bool AnimateWindowDropSettle { get; set; } = true;

    /// <summary>
    /// Whether windows can be controlled with alt+win and the mouse.
    /// </summary>
    public bool ControlWindowsWithAltWinMouse { get; set; }

    /// <summary>
    /// Key chord to switch to the grid field to the left.
    /// </summary>
    public KeyChord SwitchLeft { get; set; } = KeyChord.CtrlWin(Key.Left);

    /// <summary>Key chord to switch to the grid field to the right.</summary>
    public KeyChord SwitchRight { get; set; } = KeyChord.CtrlWin(Key.Right);

    /// <summary>Key chord to switch to the grid field above.</summary>
    public KeyChord SwitchUp { get; set; } = KeyChord.CtrlWin(Key.Up);

    /// <summary>Key chord to switch to the grid field below.</summary>
    public KeyChord SwitchDown { get; set; } = KeyChord.CtrlWin(Key.Down);

    /// <summary>
    /// Key chord to open the grid, or close it if already open.
    /// </summary>
    public KeyChord ToggleGrid { get; set; } = new(ctrl: false, win: true, alt: false, shift: true,
        key: Key.Space);

    /// <summary>
    /// Key chord to toggle whether the grid is shown per monitor.
    /// </summary>
    public KeyChord ToggleGridPerMonitor { get; set; } =
        new(ctrl: false, win: true, alt: true, shift: true, key: Key.Space);

    /// <summary>
    /// Key chord to move the window under the cursor one virtual desktop to the left.
    /// </summary>
    public KeyChord MoveLeft { get; set; } = new(ctrl: true, win: true, alt: false, shift: true,
        key: Key.Left);

    /// <summary>Key chord to move the window under the cursor one virtual desktop to the right.</summary>
    public KeyChord MoveRight { get; set; } = new(ctrl: true, win: true, alt: false, shift: true,
        key: Key.Right);

    /// <summary>Key chord to move the window under the cursor one virtual desktop upward.</summary>
    public KeyChord MoveUp { get; set; } = new(ctrl: true, win: true, alt: false, shift: true,
        key: Key.Up);

    /// <summary>Key chord to move the window under the cursor one virtual desktop downward.</summary>
    public KeyChord MoveDown { get; set; } = new(ctrl: true, win: true, alt: false, shift: true,
        key: Key.Down);
}
