using System;
using System.Diagnostics;
using Quaviren.Updating;

namespace Quaviren.Supervisor.About;

internal static class QuavirenAboutInformation
{
    public const string Name = "Quaviren";
    public const string Tagline = "Bringing new life to your virtual desktops.";

    private static QuavirenVersion? _version;
    public static QuavirenVersion Version => _version ??= QuavirenVersion.Of(Self.Value);

    public static string Copyright => Self.Value.LegalCopyright ?? "";

    private static readonly Lazy<FileVersionInfo> Self = new(() => FileVersionInfo.GetVersionInfo(Environment.ProcessPath));
}
