using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Quaviren.Desktops.Grid;
using Quaviren.Input.Hotkeys;
using System;
using System.Collections.Generic;
using Vanara.PInvoke;
using FluentAvalonia.UI.Controls;
using Quaviren.Windowing;

namespace Quaviren.Settings.Editor;

public partial class SettingsWindow : Window, IOwnedWindow
{
    // While focus is on a shortcut recorder the global hotkeys must be suspended —
    // otherwise a chord you already have bound would fire its desktop switch instead
    // of being captured. It's suspended only while a recorder has focus in the active
    // window, not for the window's whole lifetime: stealing the keyboard indefinitely
    // would kill every desktop hotkey when switching away from this window.
    private readonly GlobalHotkeys _globalHotkeys;
    private IDisposable? _interceptionSuspension;
    public HWND Handle => new(TryGetPlatformHandle()!.Handle);

    public SettingsWindow(AppSettings settings, GlobalHotkeys globalHotkeys, DesktopGrid desktops, Action onApply, bool premiumActive)
    {
        InitializeComponent();
        _globalHotkeys = globalHotkeys;

        var backgroundsEditor = new DesktopBackgroundsEditor(desktops, settings.QuavirenManagesDesktopBackgrounds);
        BackgroundsHost.Content = backgroundsEditor;

        DataContext = new SettingsViewModel(
            settings, premiumActive,
            // Background changes are persisted through the desktop grid when the
            // settings are applied.
            persistBackgrounds: () =>
            {
                // Reads the editor's working state when settings are applied, not when the window
                // is built.
                desktops.PersistConfiguration(backgroundsEditor.WorkingMachineBackground(), backgroundsEditor.WorkingConfiguration());
                settings.QuavirenManagesDesktopBackgrounds = backgroundsEditor.QuavirenManagesDesktopBackgrounds;
            },
            onApply: onApply,
            confirm: message => MessageDialogs.ShowMessage(this, message),
            ask: () => MessageDialogs.Confirm(this, "Reset all settings to defaults?",
                yesLabel: "Yes", noLabel: "No"),
            onClose: Close);

        WireInterceptionSuspensionTracking();
        // Releases the suspension if the window closes while a capture box still has focus;
        // otherwise hotkeys would stay off.
        Closed += (_, _) => ReleaseInterceptionSuspension();
        NavView.SelectedItem = DesktopsNavItem;
    }

    /// <summary>Each pane section and the nav item that selects it.</summary>
    private IEnumerable<(FANavigationViewItem Item, Avalonia.Controls.Control Section)> PaneSections =>
        [(DesktopsNavItem, DesktopsSection), (HotkeysNavItem, HotkeysSection),
         (WindowManagementNavItem, WindowManagementSection), (AnimationsNavItem, AnimationsSection),
         (WallpapersNavItem, WallpapersSection)];

    private void NavSection_Changed(object? sender, FANavigationViewSelectionChangedEventArgs e)
    {
        foreach (var (item, section) in PaneSections)
            section.IsVisible = item == e.SelectedItem;
    }

    /// <summary>Jumps the pane to its wallpapers section.</summary>
    internal void SelectWallpapersSection() => NavView.SelectedItem = WallpapersNavItem;

    public void BringToFront()
    {
        WindowForegroundOperations.BringToForeground(this);
        Activate();
    }

    private void WireInterceptionSuspensionTracking()
    {
        // Bubble lets focus changes on any descendant control reach this handler.
        AddHandler(GotFocusEvent, (_, _) => SyncInterceptionSuspensionToFocus(), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(LostFocusEvent, (_, _) => SyncInterceptionSuspensionToFocus(), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Switching windows changes IsActive without any focus event inside this window, so
        // activation changes must re-run the check too.
        Activated += (_, _) => SyncInterceptionSuspensionToFocus();
        Deactivated += (_, _) => SyncInterceptionSuspensionToFocus();
    }

    private void SyncInterceptionSuspensionToFocus()
    {
        // Both conditions are needed: a capture box keeps keyboard focus after the user switches
        // to another window, so checking focus alone would leave hotkeys suspended while this
        // window is in the background.
        bool shouldSuspend = IsActive && TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is ChordCaptureBox;

        if (shouldSuspend)
            _interceptionSuspension ??= _globalHotkeys.SuspendInterception();
        else
            ReleaseInterceptionSuspension();
    }

    private void ReleaseInterceptionSuspension()
    {
        // Clearing the field after disposing makes repeated calls harmless and lets the next focus
        // take a new suspension.
        _interceptionSuspension?.Dispose();
        _interceptionSuspension = null;
    }

}
