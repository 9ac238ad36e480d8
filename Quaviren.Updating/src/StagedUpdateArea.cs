/*
 * Holds one staged update package and a JSON marker for it under local application data.
 * StagePackage copies the zip in before writing the marker, Pending reads the marker back, and
 * ClearPending deletes both.
 */
using System.Text.Json;

namespace Quaviren.Updating;

/// <summary>Stage a package zip without any installation.</summary>
public sealed class StagedUpdateArea
{
    private static readonly JsonSerializerOptions JsonFormat = new() { WriteIndented = true };
    private readonly string _markerPath;

    public StagedUpdateArea()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Quaviren", "Update");
        PackagePath = Path.Combine(root, "package.zip");
        _markerPath = Path.Combine(root, "pending.json");
    }

    public string PackagePath { get; }

    /// <summary>
    /// Null without a marker; otherwise the file is read and deserialized again on every get.
    /// </summary>
    public PendingUpdate? Pending =>
        File.Exists(_markerPath)
            ? JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(_markerPath))
            : null;

    /// <summary>Persist <paramref name="packageZipPath"/> into the area and mark it pending.</summary>
    public PendingUpdate StagePackage(QuavirenVersion version, string packageZipPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_markerPath)!);
        File.Copy(packageZipPath, PackagePath, overwrite: true);
        var pending = new PendingUpdate(version);
        // Written after the copy, so this method leaves a marker only once the package copy has
        // succeeded.
        File.WriteAllText(_markerPath, JsonSerializer.Serialize(pending, JsonFormat));
        return pending;
    }

    public void ClearPending()
    {
        foreach (var file in new[] { _markerPath, PackagePath })
            if (File.Exists(file)) File.Delete(file);
    }
}
