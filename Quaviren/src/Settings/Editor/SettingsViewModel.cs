/*
 * Keeps an editable copy of the user's settings. LoadFrom copies an AppSettings into text, toggle,
 * chord and animation-style properties, both at construction and on Reset. Ok runs TryApply, which
 * checks the grid size, then margin and radius, then the animation styles, then shortcut
 * uniqueness. It stops at the first failure, shows a warning through the injected callback, and
 * leaves the dialog open. Only when every check passes does it write all values back into the
 * shared settings object, commit backgrounds, notify the caller and close.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quaviren.Composition.Animations;
using Quaviren.Input.Hotkeys;

namespace Quaviren.Settings.Editor;

/// <summary>
/// Backs the settings dialog: each of the user's settings arrives as an editable property, and
/// they only reach the loaded <see cref="AppSettings"/> when the user confirms.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The caller's instance, read once at construction and changed in place only by TryApply after
    /// every check has passed.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Runs after all fields have been written into _settings and before _onApply.
    /// </summary>
    private readonly Action _commitBackgrounds;
    private readonly Action _onApply;
    /// <summary>
    /// Awaited with a message before TryApply returns false, so a warning dialog finishes before Ok
    /// returns.
    /// </summary>
    private readonly Func<string, Task> _warn;
    /// <summary>
    /// Returns whether Reset should go ahead; false leaves every edit as it was.
    /// </summary>
    private readonly Func<Task<bool>> _confirmReset;
    /// <summary>
    /// Closes the dialog; Ok calls it only on success, Cancel always does.
    /// </summary>
    private readonly Action _close;

    /// <summary>
    /// These are get-only instances that are created once, so Reset reloads them in place and
    /// bindings keep pointing at the same objects.
    /// </summary>
    public AnimationStyleViewModel SlideHorizontal { get; } = new();
    public AnimationStyleViewModel SlideVertical { get; } = new();
    public AnimationStyleViewModel OverlayOpenZoom { get; } = new();
    public AnimationStyleViewModel OverlayCloseZoom { get; } = new();
    public AnimationStyleViewModel FocusRingFadeIn { get; } = new();
    public AnimationStyleViewModel WindowDropSettle { get; } = new();

    /// <summary>
    /// The constructor stores the callbacks and then pulls every value from the settings, so the
    /// dialog opens showing the current state.
    /// </summary>
    public SettingsViewModel(
        AppSettings settings,
        bool premiumActive,
        Action commitBackgrounds,
        Action onApply,
        Func<string, Task> warn,
        Func<Task<bool>> confirmReset,
        Action close)
    {
        _settings = settings;
        PremiumActive = premiumActive;
        _commitBackgrounds = commitBackgrounds;
        _onApply = onApply;
        _warn = warn;
        _confirmReset = confirmReset;
        _close = close;
        LoadFrom(settings);
    }

    /// <summary>
    /// Fixed at construction; neither Reset nor TryApply touches it.
    /// </summary>
    public bool PremiumActive { get; }

    // ─── Desktop ──────────────────────────────────────────────────────────────

    [ObservableProperty] private string rowsText = "";
    /// <summary>
    /// These texts hold whatever the user typed and are only parsed in TryApply, so invalid text
    /// can sit here until Ok is pressed.
    /// </summary>
    [ObservableProperty] private string columnsText = "";
    [ObservableProperty] private string desktopMarginText = "";
    [ObservableProperty] private string cornerRadiusText = "";
    [ObservableProperty] private bool wrapAround;

    // ─── Animations ───────────────────────────────────────────────────────────

    /// <summary>
    /// Master switch for all animations; the finer-grained toggles and timings below only
    /// apply while it is on.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanEditAnimationToggles))]
    [NotifyPropertyChangedFor(nameof(CanEditSlideDetails))]
    [NotifyPropertyChangedFor(nameof(CanEditZoomDetails))]
    [NotifyPropertyChangedFor(nameof(CanEditFocusRingDetails))]
    [NotifyPropertyChangedFor(nameof(CanEditDropSettleDetails))]
    [ObservableProperty] private bool enableAnimations;

    /// <summary>Whether animations also run inside a remote desktop session.</summary>
    [ObservableProperty] private bool enableAnimationsInRemoteDesktop;

    /// <summary>
    /// Slide windows when switching between desktops, rather than appearing on the new one directly.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanEditSlideDetails))]
    [ObservableProperty] private bool animateDesktopSwitch;

    /// <summary>
    /// Keep the taskbar fixed in place while windows slide on a desktop switch.
    /// </summary>
    [ObservableProperty] private bool taskbarStaysStillDuringSwitch;

    /// <summary>
    /// No CanEdit property depends on this toggle, so it notifies nothing extra.
    /// </summary>
    [ObservableProperty] private bool animateWindowMove;

    [NotifyPropertyChangedFor(nameof(CanEditZoomDetails))]
    [ObservableProperty] private bool animateOverlayOpenClose;

    [NotifyPropertyChangedFor(nameof(CanEditFocusRingDetails))]
    [ObservableProperty] private bool animateFocusRingReveal;

    [NotifyPropertyChangedFor(nameof(CanEditDropSettleDetails))]
    [ObservableProperty] private bool animateWindowDropSettle;

    /// <summary>Whether the individual animation toggles can be edited.</summary>
    public bool CanEditAnimationToggles => EnableAnimations;

    /// <summary>Whether the desktop-switch timings below actually apply.</summary>
    public bool CanEditSlideDetails => EnableAnimations && AnimateDesktopSwitch;
    /// <summary>
    /// The toolkit recomputes each CanEdit property whenever either of its inputs changes. For
    /// example, with EnableAnimations off every detail flag is false, whatever the individual
    /// toggles hold.
    /// </summary>
    public bool CanEditZoomDetails => EnableAnimations && AnimateOverlayOpenClose;
    public bool CanEditFocusRingDetails => EnableAnimations && AnimateFocusRingReveal;

    /// <summary>Whether the window drop settle timings below actually apply.</summary>
    public bool CanEditDropSettleDetails => EnableAnimations && AnimateWindowDropSettle;

    // ─── Input shortcuts ──────────────────────────────────────────────────────

    [ObservableProperty] private bool controlWindowsWithAltWinMouse;

    /// <summary>
    /// Whether the desktop-switch shortcuts are overridden; changing it resets the four switch chords.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanEditSwitchLeftRight))]
    [ObservableProperty] private bool overrideSwitchShortcuts;

    /// <summary>
    /// IsBound on these chords decides whether HasDistinctShortcuts counts them.
    /// </summary>
    [ObservableProperty] private KeyChord switchLeft;
    [ObservableProperty] private KeyChord switchRight;
    [ObservableProperty] private KeyChord switchUp;
    [ObservableProperty] private KeyChord switchDown;

    [ObservableProperty] private KeyChord moveLeft;
    [ObservableProperty] private KeyChord moveRight;
    [ObservableProperty] private KeyChord moveUp;
    [ObservableProperty] private KeyChord moveDown;
    [ObservableProperty] private KeyChord toggleGrid;
    [ObservableProperty] private KeyChord toggleGridPerMonitor;

    /// <summary>
    /// True only while the override is off.
    /// </summary>
    public bool CanEditSwitchLeftRight => !OverrideSwitchShortcuts;

    /// <summary>
    /// The toolkit calls this only when the value actually changes. Override on gives Ctrl+Win with
    /// the arrows; off gives Ctrl+Alt with the arrows.
    /// </summary>
    partial void OnOverrideSwitchShortcutsChanged(bool value)
    {
        // Flipping the override resets all four arrow chords at once.
        SwitchLeft = value ? KeyChord.CtrlWin(Key.Left) : KeyChord.CtrlAlt(Key.Left);
        SwitchRight = value ? KeyChord.CtrlWin(Key.Right) : KeyChord.CtrlAlt(Key.Right);
        SwitchUp = value ? KeyChord.CtrlWin(Key.Up) : KeyChord.CtrlAlt(Key.Up);
        SwitchDown = value ? KeyChord.CtrlWin(Key.Down) : KeyChord.CtrlAlt(Key.Down);
    }

    // ─── Actions ──────────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task Ok()
    {
        // On failure the dialog stays open and every edit is kept, so the user can correct the
        // field named in the warning.
        if (await TryApply())
        {
            _close();
        }
    }

    [RelayCommand]
    private void Cancel() => _close();

    [RelayCommand]
    private async Task Reset()
    {
        if (!await _confirmReset())
        {
            return;
        }

        // Loads the defaults of a new AppSettings into the editor only; _settings stays unchanged
        // unless the user then presses Ok, so Cancel after Reset keeps the old values.
        LoadFrom(new AppSettings());
    }

    /// <summary>
    /// Tells nullable analysis that these four properties are set once the call returns, which
    /// covers the constructor's use of it.
    /// </summary>
    [MemberNotNull(nameof(RowsText), nameof(ColumnsText), nameof(DesktopMarginText), nameof(CornerRadiusText))]
    private void LoadFrom(AppSettings settings)
    {
        // Formatting with the invariant culture matches TryParseNonNegative's invariant parsing,
        // so a margin of 8.5 shows as "8.5" and reads back as 8.5 on any machine.
        RowsText = settings.Rows.ToString(CultureInfo.InvariantCulture);
        ColumnsText = settings.Columns.ToString(CultureInfo.InvariantCulture);
        DesktopMarginText = settings.DesktopMargin.ToString(CultureInfo.InvariantCulture);
        CornerRadiusText = settings.CornerRadius.ToString(CultureInfo.InvariantCulture);
        WrapAround = settings.WrapAround;

        EnableAnimations = settings.EnableAnimations;
        EnableAnimationsInRemoteDesktop = settings.EnableAnimationsInRemoteDesktop;
        AnimateDesktopSwitch = settings.AnimateDesktopSwitch;
        TaskbarStaysStillDuringSwitch = settings.TaskbarStaysStillDuringSwitch;
        AnimateWindowMove = settings.AnimateWindowMove;
        AnimateOverlayOpenClose = settings.AnimateOverlayOpenClose;
        AnimateFocusRingReveal = settings.AnimateFocusRingReveal;
        AnimateWindowDropSettle = settings.AnimateWindowDropSettle;

        // Each style editor is refilled in place rather than replaced.
        SlideHorizontal.Load(settings.SlideHorizontal);
        SlideVertical.Load(settings.SlideVertical);
        OverlayOpenZoom.Load(settings.OverlayOpenZoom);
        OverlayCloseZoom.Load(settings.OverlayCloseZoom);
        FocusRingFadeIn.Load(settings.FocusRingFadeIn);
        WindowDropSettle.Load(settings.WindowDropSettle);

        ControlWindowsWithAltWinMouse = settings.ControlWindowsWithAltWinMouse;
        // Setting the override can trigger OnOverrideSwitchShortcutsChanged and replace the four
        // switch chords. The lines below must therefore follow it, so that the stored chords win.
        OverrideSwitchShortcuts = settings.OverrideSwitchShortcuts;
        SwitchLeft = settings.SwitchLeft;
        SwitchRight = settings.SwitchRight;
        SwitchUp = settings.SwitchUp;
        SwitchDown = settings.SwitchDown;

        MoveLeft = settings.MoveLeft;
        MoveRight = settings.MoveRight;
        MoveUp = settings.MoveUp;
        MoveDown = settings.MoveDown;
        ToggleGrid = settings.ToggleGrid;
        ToggleGridPerMonitor = settings.ToggleGridPerMonitor;
    }

    // ─── Validation & apply ───────────────────────────────────────────────────

    private async Task<bool> TryApply()
    {
        // Every check runs before any write, so a rejected Ok never leaves _settings partly
        // updated.
        if (!TryParseDimension(out int parsedRows, out int parsedColumns))
        {
            await _warn("Rows and Columns must each be a whole number from 1 to 6.");
            return false;
        }

        if (!TryParseNonNegative(out double parsedMargin, out double parsedRadius))
        {
            await _warn("Desktop margin and corner radius must be zero or positive numbers.");
            return false;
        }

        // The non-short-circuit & makes every TryRead run, so all six out variables are definitely
        // assigned for the writes below. With && the compiler would reject using them.
        bool animationsValid = SlideHorizontal.TryRead(out AnimationStyle slideHorizontal)
            & SlideVertical.TryRead(out AnimationStyle slideVertical)
            & OverlayOpenZoom.TryRead(out AnimationStyle overlayOpenZoom)
            & OverlayCloseZoom.TryRead(out AnimationStyle overlayCloseZoom)
            & FocusRingFadeIn.TryRead(out AnimationStyle focusRingFadeIn)
            & WindowDropSettle.TryRead(out AnimationStyle windowDropSettle);

        if (!animationsValid)
        {
            await _warn("Each animation's duration must be a whole number of milliseconds from 50 to 5000, and its easing speeds numbers from 0 to 5.");
            return false;
        }

        // Unbound chords are ignored here, so leaving several shortcuts empty does not count as a
        // clash.
        if (!HasDistinctShortcuts())
        {
            await _warn("Each shortcut must be unique.");
            return false;
        }

        _settings.Rows = parsedRows;
        _settings.Columns = parsedColumns;
        _settings.DesktopMargin = parsedMargin;
        _settings.CornerRadius = parsedRadius;
        _settings.WrapAround = WrapAround;

        // Reaching this point means all six styles passed validation.
        _settings.SlideHorizontal = slideHorizontal;
        _settings.SlideVertical = slideVertical;
        _settings.OverlayOpenZoom = overlayOpenZoom;
        _settings.OverlayCloseZoom = overlayCloseZoom;
        _settings.FocusRingFadeIn = focusRingFadeIn;
        _settings.WindowDropSettle = windowDropSettle;

        _settings.EnableAnimations = EnableAnimations;
        _settings.EnableAnimationsInRemoteDesktop = EnableAnimationsInRemoteDesktop;
        _settings.AnimateDesktopSwitch = AnimateDesktopSwitch;
        _settings.TaskbarStaysStillDuringSwitch = TaskbarStaysStillDuringSwitch;
        _settings.AnimateWindowMove = AnimateWindowMove;
        _settings.AnimateOverlayOpenClose = AnimateOverlayOpenClose;
        _settings.AnimateFocusRingReveal = AnimateFocusRingReveal;
        _settings.AnimateWindowDropSettle = AnimateWindowDropSettle;

        _settings.ControlWindowsWithAltWinMouse = ControlWindowsWithAltWinMouse;
        _settings.OverrideSwitchShortcuts = OverrideSwitchShortcuts;
        _settings.SwitchLeft = SwitchLeft;
        _settings.SwitchRight = SwitchRight;
        _settings.SwitchUp = SwitchUp;
        _settings.SwitchDown = SwitchDown;
        _settings.MoveLeft = MoveLeft;
        _settings.MoveRight = MoveRight;
        _settings.MoveUp = MoveUp;
        _settings.MoveDown = MoveDown;
        _settings.ToggleGrid = ToggleGrid;
        _settings.ToggleGridPerMonitor = ToggleGridPerMonitor;

        // Both callbacks run only after every value has been stored, so they see the complete new
        // settings.
        _commitBackgrounds();
        _onApply();
        return true;
    }

    private bool TryParseDimension(out int parsedRows, out int parsedColumns)
    {
        // Both texts are parsed even if the first fails. A failed parse leaves the out value at 0,
        // which the bool results guard against.
        bool rowsOk = int.TryParse(RowsText, out parsedRows);
        bool columnsOk = int.TryParse(ColumnsText, out parsedColumns);

        // "3" for both passes; "0" parses but fails the range check, and "abc" fails the parse.
        return rowsOk && columnsOk && IsValidDimension(parsedRows) && IsValidDimension(parsedColumns);
    }

    /// <summary>
    /// Inclusive on both ends, from 1 to AppSettings.MaxGridDimension.
    /// </summary>
    internal static bool IsValidDimension(int dimension) =>
        dimension is >= 1 and <= AppSettings.MaxGridDimension;

    private bool TryParseNonNegative(out double parsedMargin, out double parsedRadius)
    {
        // NumberStyles.Float accepts a sign, a decimal point and an exponent but not thousands
        // separators, so "1e1" reads as 10 while "1,000" is rejected.
        bool marginOk = double.TryParse(DesktopMarginText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedMargin);
        bool radiusOk = double.TryParse(CornerRadiusText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedRadius);

        // Negative values parse but fail here; for example "-2" for the margin rejects the whole
        // apply.
        return marginOk && radiusOk && parsedMargin >= 0 && parsedRadius >= 0;
    }

    private bool HasDistinctShortcuts()
    {
        // Uniqueness follows KeyChord's default equality. With ten chords of which two are
        // unbound, eight are compared; if two of those are equal, Distinct yields seven and the
        // check fails.
        List<KeyChord> chords = AllChords.Where(it => it.IsBound).ToList();
        return chords.Count == chords.Distinct().Count();
    }

    /// <summary>
    /// The sequence is built anew from the current property values on each access. Any chord left
    /// out of this list escapes the uniqueness check.
    /// </summary>
    private IEnumerable<KeyChord> AllChords =>
    [
        SwitchLeft,
        SwitchRight,
        SwitchUp,
        SwitchDown,
        MoveLeft,
        MoveRight,
        MoveUp,
        MoveDown,
        ToggleGrid,
        ToggleGridPerMonitor,
    ];
}
