using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

namespace Quaviren.WindowsShellFacade.Desktops;

public abstract record DesktopAffinity
{
    public static DesktopAffinity Specific(DesktopId desktop)
        => new SpecificDesktop(desktop);

    /// <summary>
    /// One shared instance; AllDesktops has no fields, so record equality treats any two instances
    /// as equal anyway.
    /// </summary>
    public static DesktopAffinity All { get; } = new AllDesktops();

    public sealed record AllDesktops : DesktopAffinity
    {
        public override bool AppearsOn(DesktopId desktop) => true;
        public override bool IsAllDesktops => true;
    }

    public sealed record SpecificDesktop(DesktopId Desktop) : DesktopAffinity
    {
        public override bool AppearsOn(DesktopId desktop) => Desktop == desktop;
        public override bool IsAllDesktops => false;
    }

    /// <summary>Does this window appear on <paramref name="desktop"/>?</summary>
    public abstract bool AppearsOn(DesktopId desktop);

    /// <summary>
    /// Lets IsBoundTo exclude all-desktops windows, which AppearsOn alone cannot, since AllDesktops
    /// answers true for every desktop.
    /// </summary>
    public abstract bool IsAllDesktops { get; }

    /// <summary>
    /// Does this window appear on <paramref name="desktop"/> <i>and</i> is it bound to that specific desktop (i.e. not
    /// all-desktops)?
    /// </summary>
    public bool IsBoundTo(DesktopId desktop) => !IsAllDesktops && AppearsOn(desktop);
}
