namespace Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

/// <summary>
/// Identifies a virtual desktop instance. Opaque GUID token.
/// Equality is by value.
/// </summary>
public readonly record struct DesktopId(Guid Value)
{
    /// <summary>
    /// The null GUID, denoting that no desktop is identified.
    /// </summary>
    public static readonly DesktopId None = new (Guid.Empty);
    /// <summary>
    /// False only for None; any non-empty GUID counts as assigned.
    /// </summary>
    public bool IsAssigned => Value != Guid.Empty;
}
