/*
 * Builds the settings window from the app's settings, profiles and backgrounds data. The
 * constructor creates one backgrounds session and shares it between the backgrounds editor and the
 * save callback given to SettingsViewModel. Message and confirm dialogs are closures owned by this
 * window. Focus changes and activation changes all go to one sync method, which holds at most one
 * interception-suspension handle. Closing the window disposes any handle it still holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Quaviren.AvaloniaEX;
using Quaviren.AvaloniaEX.ControlsEX;
using Quaviren.Foundation;
using Quaviren.Settings;
using Quaviren.Settings.Profiles;
using FluentAvalonia.UI.Controls;

namespace Quaviren.Supervisor.SettingsEditor;

// The settings window: the seven settings sections as panes of a
// FluentAvalonia NavigationView. The layout binds to SettingsViewModel;
// the backgrounds and profiles editors are hosted from code.
//
// Keyboard-shortcut interception is suspended while a chord capture box in
// this window has keyboard focus and the window is active, and resumes once
// focus leaves it, so a configured chord can be captured here without the
// interception acting on the keystroke.
public partial class SettingsWindow : QuavirenAvaloniaWindow
{
    private readonly HotkeyInterceptionSuspension _hotkeyInterception;
    /// <summary>
    /// Null means no suspension is held. A non-null value is the single handle obtained from
    /// Suspend.
    /// </summary>
    private IDisposable? _interceptionSuspension;

    internal SettingsWindow(
        AppSettings settings,
        HotkeyInterceptionSuspension hotkeyInterception,
        DesktopBackgroundsSeed backgroundsSeed,
        PersistDesktopConfiguration persistBackgrounds,
        ProfileLibrary profiles,
        Action onApply,
        Action relaunch)
    {
        InitializeComponent();
        _hotkeyInterception = hotkeyInterception;

        // The persist closure below reads this same session object. A save therefore writes
        // whatever the editor is working on at that moment.
        var backgroundsSession = new DesktopBackgroundsViewModel(
            backgroundsSeed,
            message => MessageDialogs.ShowMessage(this, message));
        BackgroundsHost.Content = new DesktopBackgroundsEditor(backgroundsSession);
        ProfilesHost.Content = new ProfilesEditor(profiles, relaunch, Close,
            profile => MessageDialogs.Confirm(this,
                $"Delete the profile '{profile.Name}'? Its settings will be removed permanently.",
                "Delete",
                "Cancel"));
        // WorkingMachineBackground and WorkingConfiguration are evaluated only when the view model
        // invokes the closure, not when the window is built.
        DataContext = new SettingsViewModel(settings, () => persistBackgrounds(backgroundsSession.WorkingMachineBackground(), backgroundsSession.WorkingConfiguration()), onApply, message => MessageDialogs.ShowMessage(this, message),
            () => MessageDialogs.Confirm(this, "Reset all settings to defaults?", "Yes", "No"),
            Close);

        WireInterceptionSuspensionTracking();
        // Without this, closing the window while a chord box has focus would leave interception
        // suspended.
        Closed += (_, _) => ReleaseInterceptionSuspension();
        NavView.SelectedItem = DesktopsNavItem;
    }

    [Obsolete("For the XAML designer/previewer only")]
    public SettingsWindow()
    {
        InitializeComponent();
        // Focus tracking is not wired in this constructor, so the null-forgiven field is never
        // read here.
        _hotkeyInterception = null!;
    }

    private IEnumerable<(FANavigationViewItem Item, Control Section)> PaneSections =>
    [
        (DesktopsNavItem, DesktopsSection),
        (HotkeysNavItem, HotkeysSection),
        (WindowManagementNavItem, WindowManagementSection),
        (AnimationsNavItem, AnimationsSection),
        (WallpapersNavItem, WallpapersSection),
        (ProfilesNavItem, ProfilesSection),
        (ReportingNavItem, ReportingSection),
    ];

    // Only the selected pane is shown.
    private void NavSection_Changed(object? sender, FANavigationViewSelectionChangedEventArgs e)
    {
        foreach (var (item, section) in PaneSections)
        {
            // Sections are matched by reference to the selected item. A selection that matches no
            // pair hides every section.
            section.IsVisible = item == e.SelectedItem;
        }
    }

    internal void SelectWallpapersSection() => NavView.SelectedItem = WallpapersNavItem;

    private void WireInterceptionSuspensionTracking()
    {
        // Focus events from any descendant control reach this window, so focus moving between
        // inner controls re-runs the check.
        AddHandler(InputElement.GotFocusEvent, (_, _) => SyncInterceptionSuspensionToFocus(), RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        AddHandler(InputElement.LostFocusEvent, (_, _) => SyncInterceptionSuspensionToFocus(), RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        // Activation changes IsActive without moving focus, so the suspension is re-evaluated here
        // as well.
        Activated += (_, _) => SyncInterceptionSuspensionToFocus();
        Deactivated += (_, _) => SyncInterceptionSuspensionToFocus();
    }

    private void SyncInterceptionSuspensionToFocus()
    {
        // A null FocusManager counts as no chord box focused, which releases the suspension.
        if (IsActive && FocusManager?.GetFocusedElement() is ChordCaptureBox)
        {
            // The ??= operator means repeated focus events while the chord box stays focused call
            // Suspend only once.
            _interceptionSuspension ??= _hotkeyInterception.Suspend();
        }
        else
        {
            ReleaseInterceptionSuspension();
        }
    }

    private void ReleaseInterceptionSuspension()
    {
        _interceptionSuspension?.Dispose();
        // Clearing the field means a later call, such as the one from Closed after LostFocus, does
        // not dispose the same handle twice.
        _interceptionSuspension = null;
    }
}
