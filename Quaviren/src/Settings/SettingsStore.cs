/*
 * Loads and saves AppSettings as indented JSON in the user-data folder, with enums written by
 * name. Load falls back to defaults when the file is missing or holds JSON null, and publishes the
 * result as AppSettings.Current.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

using Quaviren.Foundation;

namespace Quaviren.Settings;

public static class SettingsStore
{
	private static readonly string SettingsFile = Path.Combine(UserData.Folder, "settings.json");
	private static readonly JsonSerializerOptions Options = new()
	{
		WriteIndented = true,
		Converters = { new JsonStringEnumConverter() },
	};

	public static AppSettings Load()
	{
		AppSettings settings = File.Exists(SettingsFile)
			? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile), Options) ?? new()
			: new();

		AppSettings.Current = settings;
		return settings;
	}

	public static void Save(AppSettings settings)
	{
		Directory.CreateDirectory(UserData.Folder);
		// The folder is created first because WriteAllText does not create missing directories.
		File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings, Options));
	}
}
