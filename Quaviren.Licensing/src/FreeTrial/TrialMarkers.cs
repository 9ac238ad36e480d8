using System.Globalization;
using Compze.Internals.Logging;
using Quaviren.Licensing.MachineIdentity;

namespace Quaviren.Licensing.FreeTrial;

// A marker as a first run is recorded is obscurity, not a barrier — any process able to write
// to ProgramData can also delete or rewind a marker. What holds is the earliest recorded
// first-run instant winning, across however many markers are written (spec, Flow).
public sealed class TrialMarkers
{
    private static readonly ILogger Log = CompzeLogger.For<TrialMarkers>();

    // Generic names only. The trial marker is named by MachineIdentity's hashed form for
    // TrialMarkerNaming, so the file's name says nothing about what it is.
    private static readonly string[] ObscuredFolderNames = { "app-runtime-cache", ".platform-state", "diag-cache" };

    private readonly IReadOnlyList<string> _markerFiles;

    private TrialMarkers(IReadOnlyList<string> markerFiles)
    {
        _markerFiles = markerFiles;
    }

    public static TrialMarkers AtTheStandardLocationsFor(MachineGuid machine)
    {
        var markerName = machine.HashedFor(MachineIdentityPurpose.TrialMarkerNaming);
        return new TrialMarkers(StandardLocationsNamedBy(markerName));
    }

    internal static TrialMarkers At(IReadOnlyList<string> markerFiles)
    {
        return new TrialMarkers(markerFiles);
    }

    // The earliest readable recorded instant across the marker files, or null when none of
    // the locations yields one — a missing, unreadable, or malformed marker contributes
    // nothing and is no reason to stop (ADR-0006).
    public DateTime? EarliestRecordedFirstRun()
    {
        DateTime? earliest = null;
        foreach (var file in _markerFiles)
        {
            // Ties keep the first value; only a strictly earlier instant replaces it.
            if (ReadInstant(file) is { } recorded && (earliest is null || recorded < earliest))
            {
                earliest = recorded;
            }
        }

        return earliest;
    }

    // Consolidation: every marker location carries the same record afterwards (spec, Flow).
    // A location that cannot be written is reported and skipped — the others still cover the
    // fresh start (ADR-0006, 2025-06-11 Amendments). instantUtc is stored at tick precision
    // so the marker round-trips exact.
    public void RecordFirstRunEverywhere(DateTime instantUtc)
    {
        // Raw ticks with the invariant culture avoid any locale or format loss. Reading parses the
        // same form.
        var ticks = instantUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        foreach (var file in _markerFiles)
        {
            // Each write fails on its own. If every location fails, nothing is persisted and the
            // next run starts fresh again.
            WriteInstant(file, ticks);
        }
    }

    // What each marker currently records, file by file. Null where a location records
    // nothing usable.
    internal IReadOnlyList<(string File, DateTime? RecordedFirstRunUtc)> Inspect()
    {
        var observed = new List<(string File, DateTime? RecordedFirstRunUtc)>();
        observed.AddRange(_markerFiles.Select(file => (file, ReadInstant(file))));
        return observed;
    }

    // Removes every recorded first-run instant across the marker locations; a location
    // already absent is no error.
    internal void DeleteEverywhere()
    {
        foreach (var file in _markerFiles)
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
    }

    private static DateTime? ReadInstant(string file)
    {
        if (!File.Exists(file))
        {
            return null;
        }

        string raw;
        try
        {
            // An unreadable marker counts as absent rather than blocking the trial check.
            raw = File.ReadAllText(file);
        }
        catch (Exception it) when (it is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // Non-numeric text, or ticks outside the DateTime range, read as no record instead of
        // throwing.
        return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks)
            && IsAUtcTickCount(ticks)
                ? new DateTime(ticks, DateTimeKind.Utc)
                : null;
    }

    private static void WriteInstant(string file, string ticks)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, ticks);
        }
        catch (Exception it) when (it is IOException or UnauthorizedAccessException)
        {
            // Only the path and the exception are logged, never the recorded instant.
            Log.Warning($"Could not write trial marker '{file}' ({it.GetType().Name}: {it.Message}); the other locations cover it.");
        }
    }

    private static bool IsAUtcTickCount(long ticks)
    {
        return ticks >= 0 && ticks <= DateTime.MaxValue.Ticks;
    }

    private static IReadOnlyList<string> StandardLocationsNamedBy(string markerFileName)
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var locations = new List<string>();
        // Every location shares one hashed file name, so the markers differ only by folder.
        locations.AddRange(ObscuredFolderNames.Select(folder => Path.Combine(programData, folder, markerFileName)));
        return locations;
    }
}
