/*
 * Loads a JSON file of desktops and an optional machine background once, at construction, and
 * rewrites the whole file whenever a replace call actually changes something. The constructor maps
 * the private Stored classes into ConfiguredDesktop and MachineBackground values, and Save maps
 * them back, so those classes are the only on-disk shape. Both replace methods go through Mutate,
 * which saves only when its delegate reports a change. A missing file leaves an empty grid with no
 * background, and nothing is written until a change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Quaviren.Foundation.Appearance;
using Quaviren.Settings.Profiles;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;

namespace Quaviren.Settings.Desktops;

/// <summary>
/// The desktops of the grid, with their names and wallpapers, and the machine background, kept in
/// “desktop-grid.json” in the active profile's folder.
/// </summary>
public sealed class DesktopGridConfiguration
{
  private readonly string _configurationFile;

  /// <summary>
  /// Evaluated on each access, so it uses whichever profile ProfileLibrary.Active gives when Load
  /// or the public constructor runs.
  /// </summary>
  private static string DefaultStorePath =>
    Path.Combine(ProfileLibrary.Active.Folder, "desktop-grid.json");

  public DesktopGridConfiguration()
    : this(DefaultStorePath)
  { }

  public static DesktopGridConfiguration Load() =>
    new(DefaultStorePath);

  public static DesktopGridConfiguration Load(string configurationFile) =>
    new(configurationFile);

  private DesktopGridConfiguration(string configurationFile)
  {
    _configurationFile = configurationFile;

    if (File.Exists(_configurationFile))
    {
      // A JSON literal null falls back to an empty grid; malformed JSON throws a JsonException out
      // of the constructor.
      StoredGrid stored = JsonSerializer.Deserialize<StoredGrid>(File.ReadAllText(_configurationFile)) ?? new();
      List<ConfiguredDesktop> desktops =
        (stored.Desktops ?? []).Select(it => new ConfiguredDesktop(it.Name ?? "", it.Wallpaper)).ToList();
      MachineBackground? background = MachineBackgroundFrom(stored.MachineBackground);
      _machineBackground = background;
      _desktops = desktops;
    }
  }

  /// <summary>
  /// Returns a new list, so callers can't alter the grid through it.
  /// </summary>
  public IReadOnlyList<ConfiguredDesktop> Desktops =>
    _desktops.ToList();

  public MachineBackground? MachineBackground =>
    _machineBackground;

  /// <summary>
  /// The wallpaper of the desktop at a position, the leftmost being zero; null when there is no desktop
  /// at that position.
  /// </summary>
  public string? WallpaperAt(int position) =>
    position < 0 || position >= _desktops.Count
      ? null
      : _desktops[position].Wallpaper;

  /// <summary>
  /// Out-of-range positions give an empty string rather than null, unlike WallpaperAt.
  /// </summary>
  public string NameAt(int position) =>
    position < 0 || position >= _desktops.Count
      ? ""
      : _desktops[position].Name;

  /// <summary>Replaces all desktops, saving only when they differ from the current ones.</summary>
  public void ReplaceAll(IReadOnlyList<ConfiguredDesktop> desktops) =>
    Mutate(() =>
    {
      // Compares element by element in order with ConfiguredDesktop's equality, so the same
      // desktops reordered still count as a change.
      if (_desktops.SequenceEqual(desktops))
        return false;

      // AddRange copies the items, so later edits to the caller's list don't reach this grid.
      _desktops.Clear();
      _desktops.AddRange(desktops);
      return true;
    });

  /// <summary>Replaces the machine background and the desktops, saving only when either differs;
  /// <paramref name="machineBackground"/> may be null for no machine background.</summary>
  public void Replace(MachineBackground? machineBackground, IReadOnlyList<ConfiguredDesktop> desktops) =>
    Mutate(() =>
    {
      // The static Equals handles null on either side, so null to null counts as unchanged.
      if (Equals(_machineBackground, machineBackground) && _desktops.SequenceEqual(desktops))
        return false;

      _machineBackground = machineBackground;
      _desktops.Clear();
      _desktops.AddRange(desktops);
      return true;
    });

  private readonly List<ConfiguredDesktop> _desktops = [];
  private MachineBackground? _machineBackground;

  /// <summary>Saves only when the change reports that something changed.</summary>
  private void Mutate(Func<bool> change)
  {
    // The delegate must return true whenever it modified state, because that result alone decides
    // whether Save runs.
    if (change())
      Save();
  }

  /// <summary>
  /// For example, a stored Red 10, Green 20, Blue 30 becomes Colour(10, 20, 30) with the stored
  /// Mode and Fit; no stored entry means no background.
  /// </summary>
  private static MachineBackground? MachineBackgroundFrom(StoredMachineBackground? stored) =>
    stored is null
      ? null
      : new(stored.Mode, stored.Fit, new Colour(stored.Red, stored.Green, stored.Blue));

  private void Save()
  {
    // Built fresh from current state, so the file is replaced whole rather than merged.
    StoredGrid stored =
      new()
      {
        MachineBackground = _machineBackground is { } background
                              ? new()
                                {
                                  Mode = background.Mode, Fit = background.Fit,
                                  Red = background.Colour.Red, Green = background.Colour.Green,
                                  Blue = background.Colour.Blue
                                }
                              : null,
        Desktops = [.. _desktops.Select(it => new StoredDesktop { Name = it.Name, Wallpaper = it.Wallpaper })
        ]
      };

    // A bare file name gives an empty directory, so nothing is created and the file lands in the
    // current directory.
    string? directory = Path.GetDirectoryName(_configurationFile);
    if (!string.IsNullOrEmpty(directory))
      Directory.CreateDirectory(directory);
    File.WriteAllText(_configurationFile, JsonSerializer.Serialize(stored, Options));
  }

  private static readonly JsonSerializerOptions Options =
    new() { WriteIndented = true };

  /// <summary>
  /// Nullable members let absent JSON keys read as null, which the constructor replaces with
  /// defaults.
  /// </summary>
  private sealed class StoredGrid
  {
    public StoredMachineBackground? MachineBackground
    {
      get;
      set;
    }

    public List<StoredDesktop>? Desktops
    {
      get;
      set;
    }
  }

  private sealed class StoredMachineBackground
  {
    public BackgroundMode Mode
    {
      get;
      set;
    }

    public WallpaperFit Fit
    {
      get;
      set;
    }

    public byte Red
    {
      get;
      set;
    }

    public byte Green
    {
      get;
      set;
    }

    public byte Blue
    {
      get;
      set;
    }
  }

  private sealed class StoredDesktop
  {
    public string? Name
    {
      get;
      set;
    }

    public string? Wallpaper
    {
      get;
      set;
    }
  }
}
