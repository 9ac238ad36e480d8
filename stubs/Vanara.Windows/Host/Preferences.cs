// Stand-in for the user's visual-effect preferences as SystemParametersInfo reads them: whether windows
// cast drop shadows ("Show shadows under windows", on by default).
namespace Vanara.Windows.Host;

public sealed partial class DesktopHost
{
    private readonly bool _dropShadows = true;

    /// <summary>SPI_GETDROPSHADOW.</summary>
    internal bool ShowsDropShadows
    {
        get
        {
            lock (Sync) return _dropShadows;
        }
    }
}
