/*
 * Remembers the desktops that were imposed and the capabilities in effect, and tells whether the
 * live desktops have drifted since. A different desktop count always counts as drift, while names
 * count only when naming was possible.
 */
using Quaviren.Settings.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

namespace Quaviren.Supervisor.Supervision;

internal sealed class ImposedDesktopConfiguration
{
    private readonly IReadOnlyList<ConfiguredDesktop> _desktops;
    private readonly VirtualDesktopCapabilities _capabilities;

    public ImposedDesktopConfiguration(IReadOnlyList<ConfiguredDesktop> desktops, VirtualDesktopCapabilities capabilities)
    {
        _desktops = desktops;
        _capabilities = capabilities;
    }

    public bool WasChangedExternally(IReadOnlyList<ObservedDesktop> liveDesktops)
    {
        if (DesktopWasAddedOrRemoved(liveDesktops)) return true;

        // The counts are equal here, so indexing liveDesktops by position stays in range.
        for (var position = 0; position < _desktops.Count; position++)
        {
            if (NameWasChangedExternallyAt(position, liveDesktops[position])) return true;
        }

        return false;
    }

    private bool DesktopWasAddedOrRemoved(IReadOnlyList<ObservedDesktop> liveDesktops)
        => liveDesktops.Count != _desktops.Count;

    /// <summary>
    /// The comparison is ordinal, so a rename that only changes case counts as drift; with CanName
    /// false, names are never compared.
    /// </summary>
    private bool NameWasChangedExternallyAt(int position, ObservedDesktop liveDesktop)
        => WroteNameToWindows && !string.Equals(liveDesktop.Name, _desktops[position].Name, StringComparison.Ordinal);

    private bool WroteNameToWindows => _capabilities.CanName;
}
