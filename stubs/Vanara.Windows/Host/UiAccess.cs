// Stand-in for the UI-access right Windows puts in a process's token. Windows grants it to the
// installed worker (signed, asking for it in its manifest, run from a protected folder); the
// stand-in's process carries it as that worker would, unless a test takes it away.
namespace Vanara.Windows.Host;

public sealed partial class DesktopHost
{
    /// <summary>Whether this process's token carries UI access.</summary>
    public bool UiAccess { get; set; } = true;
}
