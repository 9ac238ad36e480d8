using System.Text.Json;
using System.Text.Json.Serialization;
using Compze.Internals.Logging;

namespace Quaviren.Licensing.PaidLicense;

// The Trust Evidence boundary: what must have happened on this machine most recently for the
// app to go on believing its User holds the Paid License — the offline grace is measured from
// the last moment that belief was confirmed.
public sealed class LicenseStore
{
    private static readonly ILogger Log = CompzeLogger.For<LicenseStore>();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _file;

    private LicenseStore(string file)
    {
        _file = file;
    }

    public static LicenseStore AtTheStandardLocation()
    {
        return new LicenseStore(StandardLocation());
    }

    internal static LicenseStore At(string file)
    {
        return new LicenseStore(file);
    }

    public StoredLicense? Load()
    {
        // A missing file is the normal state before activation or after a release, not an error,
        // so it logs nothing.
        if (!File.Exists(_file))
        {
            return null;
        }
        try
        {
            // A file holding the JSON literal null deserializes to null and is also read as not
            // activated.
            var persisted = JsonSerializer.Deserialize<Persisted>(File.ReadAllText(_file), Options);
            return persisted?.ToStoredLicense();
        }
        catch (Exception it) when (it is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warning($"Could not read the license store '{_file}' ({it.GetType().Name}: {it.Message}); treating this machine as not activated.");
            return null;
        }
    }

    internal string FileLocation => _file;

    public void Save(StoredLicense license)
    {
        // Creates the Quaviren folder under ProgramData on first save, because WriteAllText does
        // not create missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        // This overwrites the whole record. Every save replaces both the activation and the grace
        // anchor together.
        File.WriteAllText(_file, JsonSerializer.Serialize(Persisted.From(license), Options));
    }

    public void Clear()
    {
        // Clearing an absent store is a no-op, so calling it twice does no harm.
        if (File.Exists(_file))
        {
            File.Delete(_file);
        }
    }

    private static string StandardLocation()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(programData, "Quaviren", "license.json");
    }

    // The key is persisted as its raw string and re-validated through LicenseKey.From on load.
    private sealed class Persisted
    {
        public string Key { get; init; } = "";
        public Guid ActivationId { get; init; }
        public DateTime LastConfirmedUtc { get; init; }

        public static Persisted From(StoredLicense license)
        {
            return new Persisted
            {
                Key = license.Activation.Key.Value,
                ActivationId = license.Activation.ActivationId,
                LastConfirmedUtc = license.LastConfirmedUtc,
            };
        }

        public StoredLicense ToStoredLicense()
        {
            return new StoredLicense(new LicenseActivation(LicenseKey.From(Key), ActivationId), LastConfirmedUtc);
        }
    }
}
