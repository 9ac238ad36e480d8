/*
 * Appends lines stamped with local round-trip time and a source tag to one update.log file.
 */
namespace Quaviren.Updating;

/// <summary>Append-only update log.</summary>
public sealed class UpdateLog
{
    private readonly string _path;
    private readonly string _source;

    public UpdateLog(string source)
    {
        _source = source;
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Quaviren", "logs");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "update.log");
    }

    /// <summary>
    /// The tag is padded on the right to nine characters, so "app" gains six spaces; longer tags
    /// stay whole.
    /// </summary>
    public void Write(string message) =>
        File.AppendAllText(_path, $"[{DateTime.Now:O}] {_source,-9} {message}{Environment.NewLine}");
}
