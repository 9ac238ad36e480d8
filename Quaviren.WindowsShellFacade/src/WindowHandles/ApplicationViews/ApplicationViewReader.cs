/*
 * Reads every application view in z-order as window and desktop id pairs, and on the first
 * successful read of an instance cross-checks each pair against GetWindowDesktopId. A mismatch
 * causes one fresh enumeration: a second mismatch throws, otherwise the fresh readings are
 * returned. Once a check passes, later reads return raw enumerations without checking.
 */
using Quaviren.WindowsSubstrate.Abstractions.ApplicationViews;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

namespace Quaviren.WindowsShellFacade.WindowHandles.ApplicationViews;

public sealed class ApplicationViewReader
{
    private readonly IApplicationViews _applicationViews;

    /// <summary>
    /// Set only after a check passes, so a first read that throws leaves it false and the next
    /// ReadAll checks again.
    /// </summary>
    private bool _verifiedAgainstDocumentedApi;

    public ApplicationViewReader(IApplicationViews applicationViews)
    {
        _applicationViews = applicationViews;
    }

    public IReadOnlyList<ApplicationViewReading> ReadAll()
    {
        var readings = Enumerate();
        if (_verifiedAgainstDocumentedApi)
            return readings;

        readings = VerifiedAgainstDocumentedApi(readings);
        _verifiedAgainstDocumentedApi = true;
        return readings;
    }

    private IReadOnlyList<ApplicationViewReading> Enumerate()
    {
        return _applicationViews.ReadAllByZOrder()
            .Select(it => new ApplicationViewReading(it.Window, it.DesktopId))
            .ToList();
    }

    // The application-view binding is undocumented and its layout may shift between Windows builds while still
    // handing back well-formed guids, so every membership decision downstream would quietly be wrong. Cross-check
    // the readings against the documented GetWindowDesktopId: a disagreement that survives a fresh enumeration
    // means the vtable is no longer the one compiled against.
    private IReadOnlyList<ApplicationViewReading> VerifiedAgainstDocumentedApi(IReadOnlyList<ApplicationViewReading> readings)
    {
        if (FirstDisagreementWithDocumentedApi(readings) is null)
            return readings;

        // One fresh snapshot separates a passing mismatch from a persistent one; only a mismatch
        // in the retry throws, and the retry's readings replace the originals.
        var retry = Enumerate();
        if (FirstDisagreementWithDocumentedApi(retry) is { } disagreement)
            throw new InvalidOperationException(
                $"The undocumented application-view binding disagrees with the documented GetWindowDesktopId, so the enumerated desktop ids cannot be trusted: {disagreement}. The IApplicationView vtable layout has likely shifted on this Windows build ({Environment.OSVersion.Version}).");

        return retry;
    }

    /// <summary>
    /// Lazy, so lookups stop at the first mismatching reading; yields null when all agree or the
    /// list is empty.
    /// </summary>
    private string? FirstDisagreementWithDocumentedApi(IReadOnlyList<ApplicationViewReading> readings)
        => readings
            .Select(DisagreementWithDocumentedApi)
            .FirstOrDefault(it => it is not null);

    private string? DisagreementWithDocumentedApi(ApplicationViewReading reading)
    {
        // Both sides map Guid.Empty to null before comparing, so a lookup returning null and a
        // view id of Guid.Empty count as agreement.
        var authoritative = _applicationViews.GetWindowDesktopId(reading.Window.Hwnd) is { } id && id != Guid.Empty
            ? new DesktopId(id)
            : (DesktopId?) null;
        var viaView = reading.DesktopId != Guid.Empty ? new DesktopId(reading.DesktopId) : (DesktopId?) null;

        return authoritative == viaView
            ? null
            : $"the view for window 0x{reading.Window.IntPointer.ToInt64():X} reads desktop id '{reading.DesktopId}' while GetWindowDesktopId answers '{authoritative?.Value.ToString() ?? "none"}'";
    }
}
