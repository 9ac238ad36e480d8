/*
 * Display access through an ambient instance: callers read IDisplays.Current, and the install
 * methods put an instance in place either for the whole process or for the current test context,
 * returning an IDisposable from AmbientInstance.
 */
using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.WindowsSubstrate.Abstractions.Displays;

public interface IDisplays
{
    /// <summary>
    /// Shared backing store behind Current and both install methods.
    /// </summary>
    static readonly AmbientInstance<IDisplays> Ambient = new("IDisplays");
    public static IDisplays Current => Ambient.Current;
    public static IDisposable InstallForProcess(IDisplays displays) => Ambient.InstallForProcess(displays);
    public static IDisposable InstallForCurrentTestContext(IDisplays displays) => Ambient.InstallForCurrentTestContext(displays);

    DisplayConfiguration ReadConfiguration();

    ScreenSize PrimaryDisplaySize();
}
