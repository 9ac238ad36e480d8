using System;
using Quaviren.Foundation.Infrastructure;

namespace Quaviren.WindowsSubstrate.Abstractions.Settings;

/// <summary>
/// One BOOLEAN user preference on this machine — "Show shadows under windows". Exposed as an ambient seam so a consumer can observe the state without depending on the accessor project directly.
/// </summary>
public interface IShowShadowsUnderWindowsSetting
{
    /// <summary>The ambient instance holder.</summary>
    public static readonly AmbientInstance<IShowShadowsUnderWindowsSetting> Ambient = new("IShowShadowsUnderWindowsSetting");

    /// <summary>Whether the preference is enabled.</summary>
    bool IsEnabled { get; }

    /// <summary>The registered contract instance.</summary>
    public static IShowShadowsUnderWindowsSetting Current => Ambient.Current;

    /// <summary>For a full shell app (and its <c>Main</c> — the process-wide seam).</summary>
    public static IDisposable InstallForProcess(IShowShadowsUnderWindowsSetting setting) => Ambient.InstallForProcess(setting);

    /// <summary>For a unit test — installs the setting for the current test context.</summary>
    public static IDisposable InstallForCurrentTestContext(IShowShadowsUnderWindowsSetting setting) => Ambient.InstallForCurrentTestContext(setting);
}
