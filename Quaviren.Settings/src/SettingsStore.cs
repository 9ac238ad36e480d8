using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Quaviren.Settings.Animations;
using Quaviren.Settings.Profiles;

namespace Quaviren.Settings;

/// <summary>
/// Reads and writes <see cref="AppSettings"/> (as <c>settings.json</c>) from the active profile's folder.
/// </summary>
public static class SettingsStore
{
    /// <summary>
    /// The settings file's format: indented, enums by name, and each <see cref="TimeSpan"/> as a
    /// whole number of milliseconds.
    /// </summary>
    internal static readonly JsonSerializerOptions SettingsFileFormat = new()
    {
        WriteIndented = true,
        Converters =
        {
            new JsonStringEnumConverter(),
            new TimeSpanAsWholeMilliseconds(),
        },
    };

    /// <summary>
    /// Re-resolved on every access, so after a profile switch the next Load or Save uses the new
    /// profile's folder. Resolving the active profile can also create the default profile and
    /// rewrite the active pointer.
    /// </summary>
    private static string SettingsFile => Path.Combine(ProfileLibrary.Active.Folder, "settings.json");

    /// <summary>Load settings, or default settings if none were ever saved.</summary>
    public static AppSettings Load() =>
        File.Exists(SettingsFile)
            && JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile), SettingsFileFormat)
                is {} loaded
            ? loaded
            : new AppSettings();

    /// <summary>Save settings.</summary>
    public static void Save(AppSettings settings) =>
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings, SettingsFileFormat));

    /// <summary>A whole-millisecond <see cref="TimeSpan"/> <see cref="System.Text.Json"/> form.</summary>
    private sealed class TimeSpanAsWholeMilliseconds : JsonConverter<TimeSpan>
    {
        /// <summary>
        /// Accepts fractional numbers because GetDouble is used, so a hand-edited 450.5 reads as
        /// 450.5 ms; a non-numeric token throws and makes Load fail.
        /// </summary>
        public override TimeSpan Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options) =>
            TimeSpan.FromMilliseconds(reader.GetDouble());

        /// <summary>
        /// Rounds to whole milliseconds, so 450.6 ms is written as 451; a save followed by a load
        /// can therefore change sub-millisecond durations.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, TimeSpan value, JsonSerializerOptions options) =>
            writer.WriteNumberValue(Math.Round(value.TotalMilliseconds));
    }
}
