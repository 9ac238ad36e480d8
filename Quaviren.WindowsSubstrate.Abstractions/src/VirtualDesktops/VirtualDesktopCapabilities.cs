using System;

namespace Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

/// <summary>
/// What this running Windows build can do about VIRTUAL DESKTOPS — a pure value derived from the OS build number, so it's testable on any machine regardless of what Windows version the test host itself runs.
/// <para>
/// Full support (naming desktops and per-desktop wallpapers) applies from build 22621 onward; supported-but-not-named-or-wallpapered applies to builds from 19045 up to, but not including, 22000. Builds from 22000 up to 22621 are covered by neither tier.
/// </para>
/// </summary>
public sealed class VirtualDesktopCapabilities
{
    /// <summary>The first build with full desktop support (Windows 11 22H2).</summary>
    private const int FirstWindows11WithFullDesktopCom = 22_621;

    /// <summary>The lowest build of the Windows 10 tier (Windows 10 22H2).</summary>
    private const int Windows10TerminalBuild = 19_045;

    /// <summary>The first Windows 11 build (21H2) — the upper, exclusive limit of the Windows 10 tier.</summary>
    private const int FirstWindows11Build = 22_000;

    /// <summary>
    /// The only state is this build number, so one OS build always yields the same capabilities,
    /// whatever machine reads it.
    /// </summary>
    private readonly int _osBuild;

    /// <summary>This machine's own OS build — <c>Environment.OSVersion.Version.Build</c> — the one place this type reads an environment-specific fact.</summary>
    public static VirtualDesktopCapabilities ForThisMachine() => new(Environment.OSVersion.Version.Build);

    /// <summary>For tests (and <see cref="ForThisMachine"/> above), a specific OS build without consulting this machine's OS at all.</summary>
    public VirtualDesktopCapabilities(int osBuild) => _osBuild = osBuild;

    /// <summary>True on any build in either supported tier.</summary>
    public bool IsSupported => IsFullWindows11Com || IsSupportedWindows10;

    /// <summary>Windows 11 22H2+ (build ≥ 22621) — desktops can be named.</summary>
    public bool CanName => IsFullWindows11Com;

    /// <summary>Windows 11 22H2+ (build ≥ 22621) — wallpapers can be set per desktop.</summary>
    public bool CanSetPerDesktopWallpaper => IsFullWindows11Com;

    /// <summary>
    /// No upper limit applies, so every build from 22621 onward counts as fully supported.
    /// </summary>
    private bool IsFullWindows11Com => _osBuild >= FirstWindows11WithFullDesktopCom;

    /// <summary>
    /// Builds below 19045, and builds from 22000 up to 22620, fall in neither tier, so IsSupported
    /// is false for them.
    /// </summary>
    private bool IsSupportedWindows10 => _osBuild is >= Windows10TerminalBuild and < FirstWindows11Build;
}
