/*
 * Holds an editable copy of the application settings as bindable properties, which LoadFrom fills
 * from an AppSettings instance and the two consent stores. Numeric fields are kept as text, so the
 * user can type anything; nothing is validated until OK runs TryApply. TryApply checks grid size,
 * geometry, the five animation styles and shortcut uniqueness in that order, and stops with a
 * warning at the first failure. Only when every check passes does it write the values back into
 * the shared AppSettings object and the consent stores, then run the host callbacks, and then OK
 * closes the dialog. Reset reloads the fields from a fresh AppSettings without touching the stored
 * one, and Cancel just closes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quaviren.Foundation;
using Quaviren.Geometry;
using Quaviren.Settings;
using Quaviren.Settings.Animations;

namespace Quaviren.Supervisor.SettingsEditor
{
    /// <summary>
    /// View-model for the Quaviren configuration dialog. The user edits the
    /// <see cref="AppSettings"/> via bound shortcut controls and the General settings; OK applies the changes to
    /// the current application instance, Cancel discards them, and Reset returns every
    /// value to its default.
    /// </summary>
    public sealed partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// The settings object passed in by the caller. It is read at construction and written only
        /// by TryApply, so edits stay in this view-model until OK succeeds.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Host callbacks for a successful apply: the background commit runs first, then the apply
        /// hook, after all values have been written.
        /// </summary>
        private readonly Action _commitBackgrounds;
        private readonly Action _onApply;
        /// <summary>
        /// _warn shows a message and is awaited before TryApply returns false; _confirmReset
        /// decides whether Reset goes ahead; _close ends the dialog from OK and Cancel.
        /// </summary>
        private readonly Func<string, Task> _warn;
        private readonly Func<Task<bool>> _confirmReset;
        private readonly Action _close;

        /// <summary>
        /// The five animation editors are created once and refilled in place by LoadFrom; TryRead
        /// on each one turns its input into the value stored on OK.
        /// </summary>
        public AnimationStyleViewModel SlideHorizontal { get; } = new();
        public AnimationStyleViewModel SlideVertical { get; } = new();
        public AnimationStyleViewModel OverlayOpenZoom { get; } = new();
        public AnimationStyleViewModel OverlayCloseZoom { get; } = new();
        public AnimationStyleViewModel WindowDropSettle { get; } = new();

        /// <summary>
        /// Every property is filled by LoadFrom before the constructor returns, so bindings show
        /// the saved values from the start.
        /// </summary>
        public SettingsViewModel(
            AppSettings settings,
            Action commitBackgrounds,
            Action onApply,
            Func<string, Task> warn,
            Func<Task<bool>> confirmReset,
            Action close)
        {
            _settings = settings;
            _commitBackgrounds = commitBackgrounds;
            _onApply = onApply;
            _warn = warn;
            _confirmReset = confirmReset;
            _close = close;
            // The MemberNotNull attribute on LoadFrom tells nullable analysis that the four text
            // properties are assigned here.
            LoadFrom(settings);
        }

        // ── General ───────────────────────────────────────────────────────

        [ObservableProperty]
        public partial string RowsText { get; set; }

        [ObservableProperty]
        public partial string ColumnsText { get; set; }

        [ObservableProperty]
        public partial string DesktopMarginText { get; set; }

        [ObservableProperty]
        public partial string CornerRadiusText { get; set; }

        [ObservableProperty]
        public partial bool WrapAround { get; set; }

        // ── Shortcuts ─────────────────────────────────────────────────────

        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditSwitchLeftRight))]
        public partial bool OverrideSwitchShortcuts { get; set; }

        /// <summary>
        /// Toggling "Override switch shortcuts" repopulates the four switch chords with whichever
        /// preset (Ctrl+Win / Ctrl+Alt) corresponds to the new value.
        /// </summary>
        partial void OnOverrideSwitchShortcutsChanged(bool value)
        {
            // All four switch chords are replaced on each change of the flag, which discards any
            // custom chord; for example, turning the flag on sets SwitchLeft to Ctrl+Win+Left, and
            // turning it off sets Ctrl+Alt+Left.
            SwitchLeft = value ? KeyChord.CtrlWin(Avalonia.Input.Key.Left) : KeyChord.CtrlAlt(Avalonia.Input.Key.Left);
            SwitchRight = value ? KeyChord.CtrlWin(Avalonia.Input.Key.Right) : KeyChord.CtrlAlt(Avalonia.Input.Key.Right);
            SwitchUp = value ? KeyChord.CtrlWin(Avalonia.Input.Key.Up) : KeyChord.CtrlAlt(Avalonia.Input.Key.Up);
            SwitchDown = value ? KeyChord.CtrlWin(Avalonia.Input.Key.Down) : KeyChord.CtrlAlt(Avalonia.Input.Key.Down);
        }

        /// <summary>
        /// True when the switch row is user-configurable — i.e. the preset toggle is off.
        /// </summary>
        public bool CanEditSwitchLeftRight => !OverrideSwitchShortcuts;

        [ObservableProperty]
        public partial KeyChord SwitchLeft { get; set; }

        [ObservableProperty]
        public partial KeyChord SwitchRight { get; set; }

        [ObservableProperty]
        public partial KeyChord SwitchUp { get; set; }

        [ObservableProperty]
        public partial KeyChord SwitchDown { get; set; }

        [ObservableProperty]
        public partial KeyChord MoveLeft { get; set; }

        [ObservableProperty]
        public partial KeyChord MoveRight { get; set; }

        [ObservableProperty]
        public partial KeyChord MoveUp { get; set; }

        [ObservableProperty]
        public partial KeyChord MoveDown { get; set; }

        [ObservableProperty]
        public partial KeyChord ToggleGrid { get; set; }

        [ObservableProperty]
        public partial KeyChord ToggleGridPerMonitor { get; set; }

        [ObservableProperty]
        public partial bool ControlWindowsWithAltWinMouse { get; set; }

        // ── Privacy consent ───────────────────────────────────────────────
        // Seeded from and committed to the persisted consent stores on OK; Cancel discards a checkbox change.

        [ObservableProperty]
        public partial bool AutomaticErrorReportingEnabled { get; set; }

        [ObservableProperty]
        public partial bool UsageInformationEnabled { get; set; }

        // ── Animations ────────────────────────────────────────────────────

        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditAnimationToggles)),
         NotifyPropertyChangedFor(nameof(CanEditSlideDetails)),
         NotifyPropertyChangedFor(nameof(CanEditZoomDetails)),
         NotifyPropertyChangedFor(nameof(CanEditDropSettleDetails))]
        public partial bool EnableAnimations { get; set; }

        [ObservableProperty]
        public partial bool EnableAnimationsInRemoteDesktop { get; set; }

        /// <summary>
        /// CanEditSlideDetails depends on both this flag and EnableAnimations, so both notify it.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditSlideDetails))]
        public partial bool AnimateDesktopSwitch { get; set; }

        [ObservableProperty]
        public partial bool TaskbarStaysStillDuringSwitch { get; set; }

        [ObservableProperty]
        public partial bool AnimateWindowMove { get; set; }

        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditZoomDetails))]
        public partial bool AnimateOverlayOpenClose { get; set; }

        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditDropSettleDetails))]
        public partial bool AnimateWindowDropSettle { get; set; }

        /// <summary>Animation toggles are only relevant while the master switch is on.</summary>
        public bool CanEditAnimationToggles => EnableAnimations;

        /// <summary>Switch-slide timing is editable only when both the switch slide and the master switch are on.</summary>
        public bool CanEditSlideDetails => EnableAnimations && AnimateDesktopSwitch;

        /// <summary>Open/close-zoom timing is editable only when both the zoom and the master switch are on.</summary>
        public bool CanEditZoomDetails => EnableAnimations && AnimateOverlayOpenClose;

        /// <summary>Drop-settle timing is editable only when both the drop and the master switch are on.</summary>
        public bool CanEditDropSettleDetails => EnableAnimations && AnimateWindowDropSettle;

        // ── Commands ──────────────────────────────────────────────────────

        [RelayCommand]
        private async Task Ok()
        {
            // On failure the warning has already been shown and nothing has been written, so the
            // dialog stays open with the user's edits.
            if (await TryApply())
                _close();
        }

        /// <summary>
        /// Closes without writing; edits live only in this view-model's properties, so the shared
        /// settings keep their values.
        /// </summary>
        [RelayCommand]
        private void Cancel() => _close();

        [RelayCommand]
        private async Task Reset()
        {
            // The fresh AppSettings supplies defaults for the fields only; _settings is unchanged
            // until OK, so Cancel after Reset keeps the stored values.
            if (await _confirmReset())
                LoadFrom(new AppSettings());
        }

        // ── Loading / validation / applying ───────────────────────────────

        [MemberNotNull(nameof(RowsText), nameof(ColumnsText), nameof(DesktopMarginText), nameof(CornerRadiusText))]
        private void LoadFrom(AppSettings settings)
        {
            // Invariant formatting matches the invariant parse in TryParseGeometry, so a margin of
            // 1.5 shows as "1.5" and reads back the same in any locale.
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
            AnimateWindowDropSettle = settings.AnimateWindowDropSettle;
            SlideHorizontal.Load(settings.SlideHorizontal);
            SlideVertical.Load(settings.SlideVertical);
            OverlayOpenZoom.Load(settings.OverlayOpenZoom);
            OverlayCloseZoom.Load(settings.OverlayCloseZoom);
            WindowDropSettle.Load(settings.WindowDropSettle);

            ControlWindowsWithAltWinMouse = settings.ControlWindowsWithAltWinMouse;

            // Consent is read from the current stores, not from the settings argument, so Reset
            // reloads the persisted consent choices rather than defaults.
            AutomaticErrorReportingEnabled = ErrorReportingConsent.Current.AutomaticReportingEnabled;
            UsageInformationEnabled = UsageInformationConsent.Current.IsEnabled;

            // This must come before the four switch assignments. Setting the flag can trigger
            // OnOverrideSwitchShortcutsChanged, which overwrites them with a preset, and assigning
            // the saved chords afterwards restores them.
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

        private async Task<bool> TryApply()
        {
            // Checks run in this order and the first failure returns, so later checks and all
            // writes are skipped.
            if (!TryParseGrid(out var grid))
            {
                await _warn("Rows and Columns must each be a whole number from 1 to 6.");
                return false;
            }
            if (!TryParseGeometry(out var margin, out var radius))
            {
                await _warn("Desktop margin and corner radius must be zero or positive numbers.");
                return false;
            }
            // The non-short-circuit | runs all five TryRead calls. Every out variable is then
            // definitely assigned for the writes below, as the compiler requires.
            if (!SlideHorizontal.TryRead(out var slideHorizontal)
                | !SlideVertical.TryRead(out var slideVertical)
                | !OverlayOpenZoom.TryRead(out var overlayOpen)
                | !OverlayCloseZoom.TryRead(out var overlayClose)
                | !WindowDropSettle.TryRead(out var dropSettle))
            {
                await _warn("Each animation's duration must be a whole number of milliseconds from 50 to 5000, and its easing speeds numbers from 0 to 5.");
                return false;
            }
            if (!HasNoDuplicateShortcuts())
            {
                await _warn("Each shortcut must be unique.");
                return false;
            }

            // Writing starts only after every check has passed, so a rejected OK never leaves
            // _settings partly updated.
            _settings.Rows = grid.Rows;
            _settings.Columns = grid.Cols;
            _settings.DesktopMargin = margin;
            _settings.CornerRadius = radius;
            _settings.WrapAround = WrapAround;

            _settings.SlideHorizontal = slideHorizontal;
            _settings.SlideVertical = slideVertical;
            _settings.OverlayOpenZoom = overlayOpen;
            _settings.OverlayCloseZoom = overlayClose;
            _settings.WindowDropSettle = dropSettle;
            _settings.EnableAnimations = EnableAnimations;
            _settings.EnableAnimationsInRemoteDesktop = EnableAnimationsInRemoteDesktop;
            _settings.AnimateDesktopSwitch = AnimateDesktopSwitch;
            _settings.TaskbarStaysStillDuringSwitch = TaskbarStaysStillDuringSwitch;
            _settings.AnimateWindowMove = AnimateWindowMove;
            _settings.AnimateOverlayOpenClose = AnimateOverlayOpenClose;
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

            // The consent choices go to their own stores, separate from _settings.
            ErrorReportingConsent.Current.SetAutomaticReportingEnabled(AutomaticErrorReportingEnabled);
            UsageInformationConsent.Current.SetEnabled(UsageInformationEnabled);

            // The host callbacks run last, once _settings and the consent stores hold the new
            // values.
            _commitBackgrounds();
            _onApply();
            return true;
        }

        /// <summary>
        /// Builds a new array from the current chord values on each access. These ten chords are
        /// the ones checked for duplicates; the mouse option is not a chord and is not included.
        /// </summary>
        private IEnumerable<KeyChord> AllChords => new[]
        {
            SwitchLeft, SwitchRight, SwitchUp, SwitchDown,
            MoveLeft, MoveRight, MoveUp, MoveDown,
            ToggleGrid, ToggleGridPerMonitor,
        };

        private bool HasNoDuplicateShortcuts()
        {
            // Unbound chords are left out, so any number of shortcuts can be cleared at the same
            // time.
            var bound = AllChords.Where(it => it.IsBound).ToList();
            // Distinct uses KeyChord's equality. For example, eight bound chords where MoveLeft
            // equals SwitchLeft give a distinct count of 7 against 8, so the method returns false.
            return bound.Count == bound.Distinct().Count();
        }

        // ── Parsing & range validation ────────────────────────────────────

        /// <summary>Parses Rows and Columns, which must each be an integer from 1 to 6 to be valid.</summary>
        private bool TryParseGrid(out GridShape parsedGrid)
        {
            // A failed parse leaves 0, which InRange rejects; for example, RowsText "abc" gives
            // rows 0 and a false result. The GridShape is built either way to assign the out
            // parameter, and TryApply uses it only on success.
            var rowsOk = int.TryParse(RowsText, out var rows);
            var colsOk = int.TryParse(ColumnsText, out var cols);
            parsedGrid = new GridShape(rows, cols);
            return rowsOk && colsOk && InRange(rows) && InRange(cols);
        }

        /// <summary>
        /// An inclusive range from 1 to AppSettings.MaxGridDimension, used for both rows and
        /// columns.
        /// </summary>
        internal static bool InRange(int dimension) => dimension is >= 1 and <= AppSettings.MaxGridDimension;

        private bool TryParseGeometry(out double parsedMargin, out double parsedRadius)
        {
            // NumberStyles.Float with the invariant culture accepts a dot decimal point, a sign,
            // an exponent and surrounding whitespace, but no thousands separator. So "2.5" and
            // "1e1" parse while "2,5" fails.
            var marginOk = double.TryParse(DesktopMarginText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedMargin);
            var radiusOk = double.TryParse(CornerRadiusText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedRadius);

            // Negative values parse but are rejected here, while zero is allowed for both; for
            // example, a margin of "-1" makes the method return false.
            return marginOk && radiusOk && parsedMargin >= 0 && parsedRadius >= 0;
        }
    }
}
