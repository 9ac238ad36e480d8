/*
 * Wraps version text that must parse as a System.Version, keeping the text for display and JSON
 * while ordering by its numeric parts. Factories build one from text or from an executable's
 * product version.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quaviren.Updating;

[JsonConverter(typeof(QuavirenVersionJsonConverter))]
public sealed record QuavirenVersion : IComparable<QuavirenVersion>
{
    private readonly Version _numericParts;

    public string Text { get; }

    public QuavirenVersion(string text)
    {
        // Version.Parse throws on text it can't read, such as a lone "2", so only two to four
        // dot-separated numeric parts are accepted.
        _numericParts = Version.Parse(text);
        Text = text;
    }

    public static QuavirenVersion? IfValid(string text) =>
        Version.TryParse(text, out _) ? new QuavirenVersion(text) : null;

    public static QuavirenVersion OfExecutable(string executablePath) =>
        Of(FileVersionInfo.GetVersionInfo(executablePath));

    public static QuavirenVersion Of(FileVersionInfo executable) =>
        IfValid(executable.ProductVersion?.Split('+')[0]) ?? new("0.0.0");

    /// <summary>
    /// A null other sorts below every version.
    /// </summary>
    public int CompareTo(QuavirenVersion? other) =>
        other is null ? 1 : _numericParts.CompareTo(other._numericParts);

    public static bool operator >(QuavirenVersion left, QuavirenVersion right) => left.CompareTo(right) > 0;
    public static bool operator <(QuavirenVersion left, QuavirenVersion right) => left.CompareTo(right) < 0;
    public static bool operator >=(QuavirenVersion left, QuavirenVersion right) => left.CompareTo(right) >= 0;
    public static bool operator <=(QuavirenVersion left, QuavirenVersion right) => left.CompareTo(right) <= 0;
    public override string ToString() => Text;
}
