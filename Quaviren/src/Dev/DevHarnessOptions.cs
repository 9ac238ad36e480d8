/*
 * Turns a list of command-line arguments into six independent on/off switches, one for each
 * recognized flag.
 */
namespace Quaviren.Dev;

internal sealed record DevHarnessOptions(
    bool PerMonitorWorld,
    bool FreezePanelDrag,
    bool FreezeWindowDrag,
    bool FreezeSettleDrop,
    bool BurstOpenZoom,
    bool BurstCloseZoom)
{
    /// <summary>
    /// A switch is true only when its exact, case-sensitive flag appears somewhere in args; unknown
    /// arguments are ignored, repeats change nothing, and an empty list yields all false.
    /// </summary>
    public static DevHarnessOptions Parse(IReadOnlyList<string> args)
        => new(
            PerMonitorWorld: args.Contains("--per-monitor"),
            FreezePanelDrag: args.Contains("--panel-drag"),
            FreezeWindowDrag: args.Contains("--window-drag"),
            FreezeSettleDrop: args.Contains("--settle-drop"),
            BurstOpenZoom: args.Contains("--zoom-open"),
            BurstCloseZoom: args.Contains("--zoom-close"));
}
