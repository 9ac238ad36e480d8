using Microsoft.Win32;

namespace Quaviren.Updating;

/// <summary>
/// The installed-programs list entry that the installer writes in the machine hive. Only its
/// DisplayVersion is rewritten here, which needs the elevation the applier runs with.
/// </summary>
public sealed class InstalledProgramRegistration
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Quaviren";

    /// <summary>False when the installer left no entry to rewrite.</summary>
    public bool UpdateDisplayedVersion(QuavirenVersion version)
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var entry = machine.OpenSubKey(UninstallKey, writable: true);
        if (entry is null) return false;
        entry.SetValue("DisplayVersion", version.Text, RegistryValueKind.String);
        return true;
    }
}
