namespace Quaviren.Settings.Profiles;

/// <summary>
/// A named set of settings, stored in its own folder.
/// </summary>
public sealed class Profile
{
    /// <summary>The profile's display name.</summary>
    public string Name { get; }

    /// <summary>The folder this profile's files live in.</summary>
    public string Folder { get; }

    /// <summary>
    /// Internal so that only the library creates profiles; nothing here checks that the folder
    /// exists or that the name is non-empty.
    /// </summary>
    internal Profile(string name, string folder)
    {
        // Not a file path: this is the display name, which may differ from the folder name (the
        // slug).
        Name = name;
        Folder = folder;
    }
}
