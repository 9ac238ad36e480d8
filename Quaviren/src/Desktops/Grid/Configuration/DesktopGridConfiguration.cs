using System.Text.Json;
using Quaviren.Appearance;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Desktops.Backgrounds.Wallpapers;
using Quaviren.Foundation;

namespace Quaviren.Desktops.Grid.Configuration;

/// <summary>
/// The desktop grid's own configuration - every desktop's name and its own wallpaper if it
/// has one (null: the machine-wide fallback), plus the machine-wide background itself.
///
/// Kept as JSON in the application data folder. A missing file is just a first run: the
/// configuration starts empty and the file is written on the first change. A change that
/// leaves everything as it was writes nothing.
/// </summary>
internal sealed class DesktopGridConfiguration
{
    private static readonly string DefaultStorePath =
        Path.Combine(UserData.Folder, "desktop-grid.json");

    private readonly string _configurationFile;
    /// <summary>
    /// Index is the desktop position; entries from the file keep their stored order.
    /// </summary>
    private readonly List<ConfiguredDesktop> _desktops;
    private ConfiguredMachineBackground _machineBackground;

    public DesktopGridConfiguration() : this(DefaultStorePath) { }

    /// <summary>
    /// Load from the default store file.
    /// </summary>
    public static DesktopGridConfiguration Load() => new();

    /// <summary>
    /// Load from an explicit file.
    /// </summary>
    internal static DesktopGridConfiguration Load(string configurationFile) => new(configurationFile);

    private DesktopGridConfiguration(string configurationFile)
    {
        _configurationFile = configurationFile;
        _desktops = new List<ConfiguredDesktop>();
        // With no file, _machineBackground stays null and the desktop list stays empty until the
        // first change.
        if (File.Exists(_configurationFile))
        {
            StoredGrid stored = JsonSerializer.Deserialize<StoredGrid>(
                                    File.ReadAllText(_configurationFile)) ?? new StoredGrid();
            List<ConfiguredDesktop> desktops = (stored.Desktops ?? new List<StoredDesktop>()).Select(
                it => new ConfiguredDesktop(it.Name ?? "", it.Wallpaper)).ToList();
            ConfiguredMachineBackground machineBackground = MachineBackgroundFrom(stored.MachineBackground);
            // Fields are assigned only after parsing succeeds, so a parse exception leaves nothing
            // half-loaded.
            _desktops = desktops;
            _machineBackground = machineBackground;
        }
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the list behind Mutate's write-on-change rule.
    /// </summary>
    public IReadOnlyList<ConfiguredDesktop> Desktops => _desktops.ToList();

    /// <summary>
    /// The picture assigned to the desktop at this position, or null when there is none.
    /// </summary>
    public string WallpaperAt(int position) =>
        position >= 0 && position < _desktops.Count ? _desktops[position].Wallpaper : null;

    /// <summary>
    /// The machine-wide background, or null before one has been recorded.
    /// </summary>
    public ConfiguredMachineBackground MachineBackground => _machineBackground;

    /// <summary>
    /// The name configured for the desktop at this position, empty when there is none.
    /// </summary>
    public string NameAt(int position) =>
        position >= 0 && position < _desktops.Count ? _desktops[position].Name : "";

    /// <summary>
    /// Replace every desktop's configuration, and write the file when that changed anything.
    /// </summary>
    public void ReplaceAll(IReadOnlyList<ConfiguredDesktop> desktops) =>
        Mutate(() =>
        {
            // Compares element by element with ConfiguredDesktop equality; an equal list writes
            // nothing.
            if (_desktops.SequenceEqual(desktops)) return false;
            _desktops.Clear();
            _desktops.AddRange(desktops);
            return true;
        });

    /// <summary>
    /// Replace the machine background and every desktop's configuration together, and write
    /// the file once when that changed anything.
    /// </summary>
    public void Replace(ConfiguredMachineBackground machineBackground,
                        IReadOnlyList<ConfiguredDesktop> desktops) =>
        Mutate(() =>
        {
            // The two parts are compared together, so one file write covers both.
            if (Equals(_machineBackground, machineBackground) && _desktops.SequenceEqual(desktops)) return false;
            _machineBackground = machineBackground;
            _desktops.Clear();
            _desktops.AddRange(desktops);
            return true;
        });

    /// <summary>
    /// Runs the change, and writes the file when it changed anything - one place for the
    /// write-on-change rule the setters all follow.
    /// </summary>
    private void Mutate(Func<bool> change)
    {
        if (change()) Save();
    }

    private static ConfiguredMachineBackground MachineBackgroundFrom(
                                                   StoredMachineBackground stored) =>
        stored == null
            ? null
            : new ConfiguredMachineBackground(
                  stored.Mode, stored.Fit, new Colour(stored.Red, stored.Green, stored.Blue, 255));

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private sealed class StoredGrid
    {
        public StoredMachineBackground MachineBackground { get; set; }
        public List<StoredDesktop> Desktops { get; set; }
    }

    private sealed class StoredMachineBackground
    {
        public BackgroundMode Mode { get; set; }
        public WallpaperFit Fit { get; set; }
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
    }

    private sealed class StoredDesktop
    {
        public string Name { get; set; }
        public string Wallpaper { get; set; }
    }

    private void Save()
    {
        StoredGrid stored = new()
        {
            MachineBackground = _machineBackground == null ? null : new StoredMachineBackground
            {
                Mode = _machineBackground.Mode,
                Fit = _machineBackground.Fit,
                Red = _machineBackground.Colour.Red,
                Green = _machineBackground.Colour.Green,
                Blue = _machineBackground.Colour.Blue,
            },
            Desktops = _desktops.Select(it => new StoredDesktop { Name = it.Name, Wallpaper = it.Wallpaper }).ToList(),
        };
        string folder = Path.GetDirectoryName(_configurationFile);
        // A bare file name has no folder, and creating one is skipped.
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllText(_configurationFile, JsonSerializer.Serialize(stored, Options));
    }
}
