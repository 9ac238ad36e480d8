using System;
using Avalonia.Controls;
using Quaviren.Geometry;
using Quaviren.Updating;

namespace Quaviren.Supervisor.Tray;

/// <summary>
/// The supervisor's tray presence. Theme-independent; its number tracks the active desktop; the menu:
/// Settings · Help · Exit.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Avalonia.Controls.TrayIcon _icon;
    private readonly NativeMenu _menu;
    private NativeMenuItem? _updateItem;
    private NativeMenuItem? _restartWorkerItem;

    public TrayIcon(
        Action onSettings,
        Action onManageLicense,
        string licenseMenuLabel,
        Action onExit,
        Action onAbout,
        Action onReportProblem)
    {
        _menu = new NativeMenu();
        _menu.Add(Item("Settings", onSettings));
        _menu.Add(HelpMenu(onAbout, onManageLicense, licenseMenuLabel, onReportProblem));
        _menu.Add(new NativeMenuItemSeparator());
        _menu.Add(Item("Exit", onExit));

        _icon = new Avalonia.Controls.TrayIcon
        {
            ToolTipText = "Quaviren",
            Menu = _menu,
            IsVisible = true
        };
    }

    /// <summary>The menu the icon opens.</summary>
    internal NativeMenu Menu => _menu;

    /// <summary>
    /// Offers a staged update: a menu item atop the menu, clicking which installs it. A re-offer rewords the
    /// item, never adds it twice.
    /// </summary>
    public void OfferUpdate(QuavirenVersion version, Action onInstall)
    {
        // The header changes with every offer, so a newer version replaces the older wording.
        var header = $"Install update {version}…";
        if (_updateItem is null)
        {
            _updateItem = Item(header, onInstall);
            // The update item sits at index 0 with its separator at index 1, above the rest of the
            // menu.
            _menu.Items.Insert(0, _updateItem);
            _menu.Items.Insert(1, new NativeMenuItemSeparator());
        }
        else
        {
            _updateItem.Header = header;
        }
    }

    /// <summary>
    /// Offers a restart of the worker: a top menu item which hands the decision to the user. Offered once;
    /// <see cref="WithdrawWorkerRestart"/> removes it.
    /// </summary>
    public void OfferWorkerRestart(Action onRestart)
    {
        if (_restartWorkerItem is not null)
            return;

        _restartWorkerItem = Item("Restart Worker", onRestart);
        // Inserted at index 0, so an offer made after the update item goes above it.
        _menu.Items.Insert(0, _restartWorkerItem);
    }

    /// <summary>Takes the restart offer down, so a stale restart item does not linger.</summary>
    public void WithdrawWorkerRestart()
    {
        if (_restartWorkerItem is null)
            return;

        // Clearing the field afterwards lets OfferWorkerRestart offer the item again.
        _menu.Items.Remove(_restartWorkerItem);
        _restartWorkerItem = null;
    }

    /// <summary>
    /// The <c>Help</c> submenu: reporting a problem, the about page, and the license item under the label
    /// it was given.
    /// </summary>
    private static NativeMenuItem HelpMenu(Action onAbout, Action onManageLicense, string licenseMenuLabel, Action onReportProblem) => new("Help")
    {
        Menu = new NativeMenu
        {
            Items =
            {
                Item("Report a problem…", onReportProblem),
                Item("About Quaviren", onAbout),
                Item(licenseMenuLabel, onManageLicense)
            }
        }
    };

    public void Show(GridShape grid, int activeIndex)
    {
        // The tooltip is reset here because ShowError changes it.
        _icon.ToolTipText = "Quaviren";
        _icon.Icon = TrayIconRenderer.Render(grid, activeIndex);
    }

    public void ShowError()
    {
        _icon.ToolTipText = "Quaviren — the worker stopped";
        _icon.Icon = TrayIconRenderer.RenderError();
    }

    private static NativeMenuItem Item(string header, Action handler)
    {
        var item = new NativeMenuItem(header);
        // The handler is captured per item; each click calls it directly on the menu's event
        // thread.
        item.Click += (_, _) => handler();

        return item;
    }

    public void Dispose() => _icon.Dispose();
}
