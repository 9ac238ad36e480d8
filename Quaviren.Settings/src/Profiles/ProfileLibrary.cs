using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Quaviren.Settings.Profiles;

/// <summary>
/// The set of <see cref="Profile" />s on disk, and which one is active.
/// </summary>
public sealed class ProfileLibrary
{
    /// <summary>
    /// Lives in the root beside the profile folders, so the listing in Profiles never sees it as a
    /// profile.
    /// </summary>
    private const string ActiveProfilePointerFileName = "active-profile";
    private const string ProfileNameFileName = "profile-name";
    private const string DefaultProfileName = "Default";

    /// <summary>
    /// The folder holding one subfolder per profile, plus the file naming the active one.
    /// </summary>
    private readonly string _root;

    /// <summary>The real profile store, under <see cref="Foundation.UserData.Folder"/>.</summary>
    public ProfileLibrary() : this(Foundation.UserData.Folder)
    {
    }

    internal ProfileLibrary(string root) => _root = root;

    /// <summary>
    /// The active profile of the real profile store.
    /// </summary>
    public static Profile Active => new ProfileLibrary().ActiveProfile;

    /// <summary>
    /// Every profile, ordered by name.
    /// </summary>
    public IReadOnlyList<Profile> Profiles =>
        !Directory.Exists(_root)
            ? []
            : Directory.GetDirectories(_root)
                .Select(ProfileInFolder)
                .OrderBy(it => it.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

    /// <summary>
    /// The profile the active pointer names, or the default profile (created if needed) when it
    /// names none that exists.
    /// </summary>
    public Profile ActiveProfile
    {
        get
        {
            // A pointer naming a deleted or renamed folder falls through to the default, and that
            // path rewrites the pointer.
            string? slug = ActiveSlug();
            return slug is not null && FolderExistsForSlug(slug)
                ? ProfileInFolder(FolderForSlug(slug))
                : RecreateDefault();
        }
    }

    /// <summary>Whether profile is the <see cref="ActiveProfile"/>.</summary>
    public bool IsActive(Profile profile) =>
        string.Equals(ActiveSlug(), SlugOf(profile), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Make profile the one <see cref="ActiveProfile"/> returns from now on.
    /// </summary>
    public void SwitchTo(Profile profile) => WriteActiveSlug(SlugOf(profile));

    /// <summary>
    /// A new profile under newName, seeded with a copy of every file of source's except its name file.
    /// </summary>
    public Profile CreateCopyOf(Profile source, string newName)
    {
        Profile created = CreateProfile(newName);
        foreach (string file in Directory.GetFiles(source.Folder))
            if (!string.Equals(Path.GetFileName(file), ProfileNameFileName, StringComparison.OrdinalIgnoreCase))
                File.Copy(file, Path.Combine(created.Folder, Path.GetFileName(file)), overwrite: true);
        return created;
    }

    /// <summary>
    /// Renames profile, moving its folder to a slug of the new name and keeping it active if it was.
    /// </summary>
    public Profile Rename(Profile profile, string newName)
    {
        string slug = UniqueSlug(newName, keeping: profile.Folder);
        string folder = FolderForSlug(slug);
        bool wasActive = IsActive(profile);

        // A rename that produces the same slug, such as a change of letter case only, keeps the
        // folder and rewrites just the name file. The case-insensitive compare avoids a Move onto
        // itself.
        if (!string.Equals(folder, profile.Folder, StringComparison.OrdinalIgnoreCase))
            Directory.Move(profile.Folder, folder);
        WriteName(folder, newName);
        // The pointer holds the slug, so after a move it must be rewritten; otherwise
        // ActiveProfile would fall back to the default.
        if (wasActive) WriteActiveSlug(slug);

        return ProfileInFolder(folder);
    }

    /// <summary>
    /// Deletes profile's folder. Throws <see cref="InvalidOperationException"/> for the active
    /// profile and for the only profile.
    /// </summary>
    public void Delete(Profile profile)
    {
        if (IsActive(profile))
            throw new InvalidOperationException(
                $"The active profile '{profile.Name}' cannot be deleted; switch to another profile first.");
        // Checked after the active test, so the active profile is refused even when other profiles
        // exist.
        if (Profiles.Count <= 1)
            throw new InvalidOperationException(
                $"The only profile '{profile.Name}' cannot be deleted; there must always be a profile to be active.");
        Directory.Delete(profile.Folder, recursive: true);
    }

    /// <summary>
    /// The <see cref="Profile"/> in folder, named by its name file, or by the folder's own name if
    /// that file is missing or empty.
    /// </summary>
    private static Profile ProfileInFolder(string folder)
    {
        string nameFile = Path.Combine(folder, ProfileNameFileName);
        // Trim lets a name file containing only whitespace or a newline fall back to the folder
        // name, like a missing file does.
        string name = File.Exists(nameFile) ? File.ReadAllText(nameFile).Trim() : Path.GetFileName(folder);
        return new Profile(name.Length > 0 ? name : Path.GetFileName(folder), folder);
    }

    private Profile CreateProfile(string name)
    {
        // UniqueSlug keeps names that sanitize alike apart: "Work" and "work" map to "work" and
        // "work-2".
        string folder = FolderForSlug(UniqueSlug(name));
        Directory.CreateDirectory(folder);
        WriteName(folder, name);
        return ProfileInFolder(folder);
    }

    /// <summary>
    /// The existing <see cref="DefaultProfileName"/> profile, or a newly created one, made active.
    /// </summary>
    private Profile RecreateDefault()
    {
        // Matches on the slug rather than the display name, so a renamed profile still counts as
        // the default if its folder is "default".
        Profile standard = Profiles.FirstOrDefault(it =>
                               string.Equals(SlugOf(it), Sanitize(DefaultProfileName),
                                   StringComparison.OrdinalIgnoreCase))
                           ?? CreateProfile(DefaultProfileName);
        // Persisting the pointer means later reads find the default directly, without searching
        // again.
        WriteActiveSlug(SlugOf(standard));
        return standard;
    }

    /// <summary>
    /// The sanitized name, with <c>-2</c>, <c>-3</c>, ... appended until no folder other than
    /// keeping (if set) already uses it.
    /// </summary>
    private string UniqueSlug(string name, string? keeping = null)
    {
        // The keeping folder is not treated as taken, so renaming a profile to its own slug leaves
        // it unsuffixed.
        bool FolderTaken(string slug)
        {
            string folder = FolderForSlug(slug);
            return Directory.Exists(folder)
                   && !string.Equals(folder, keeping, StringComparison.OrdinalIgnoreCase);
        }

        string baseSlug = Sanitize(name);
        string candidate = baseSlug;
        int suffix = 2;
        // Suffixes start at 2 and only grow until a free name appears, so the loop ends once the
        // folders on disk are exhausted.
        while (FolderTaken(candidate))
            candidate = $"{baseSlug}-{suffix++}";
        return candidate;
    }

    /// <summary>The name of profile's folder.</summary>
    private static string SlugOf(Profile profile) => Path.GetFileName(profile.Folder);

    private string FolderForSlug(string slug) => Path.Combine(_root, slug);

    private bool FolderExistsForSlug(string slug) => Directory.Exists(FolderForSlug(slug));

    /// <summary>
    /// The slug in the active pointer file, or null if the file is missing or empty.
    /// </summary>
    private string? ActiveSlug()
    {
        string pointer = Path.Combine(_root, ActiveProfilePointerFileName);
        if (File.Exists(pointer))
        {
            // Trim drops a trailing newline added by hand editing; a pointer containing only
            // whitespace counts as absent.
            string? slug = File.ReadAllText(pointer).Trim();
            if (slug is {Length: > 0})
                return slug;
        }

        return null;
    }

    private void WriteActiveSlug(string slug)
    {
        // Creates the root on first use, since the pointer may be written before any profile
        // folder exists.
        Directory.CreateDirectory(_root);
        File.WriteAllText(Path.Combine(_root, ActiveProfilePointerFileName), slug);
    }

    private static void WriteName(string folder, string name) =>
        File.WriteAllText(Path.Combine(folder, ProfileNameFileName), name);

    /// <summary>
    /// A lower-cased slug of name: <see cref="Path.GetInvalidFileNameChars"/> and whitespace become
    /// dashes, runs of dashes collapse, leading and trailing dashes and dots are trimmed, and an
    /// empty result or a reserved device name becomes <c>"profile"</c>.
    /// </summary>
    private static string Sanitize(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Lower-casing here makes slugs match without regard to case, which fits the
        // OrdinalIgnoreCase compares used elsewhere.
        string raw = new(name.ToLowerInvariant().Select(it =>
            invalid.Contains(it) || char.IsWhiteSpace(it) ? '-' : it).ToArray());
        // For example, "  My  Work. " becomes "my--work." which becomes "my-work"; TrimEntries
        // also removes leftover whitespace between dashes.
        string slug = string.Join('-', raw.Split('-', StringSplitOptions.RemoveEmptyEntries
            | StringSplitOptions.TrimEntries)).Trim('-', '.');
        return slug.Length == 0 || IsReservedDeviceName(slug) ? "profile" : slug;
    }

    /// <summary>
    /// Whether slug's part before the first dot is a reserved Windows device name.
    /// </summary>
    private static bool IsReservedDeviceName(string slug)
    {
        // Only the part before the first dot is checked, so "con.backup" is reserved but "console"
        // is not.
        string firstLabel = slug.Split('.')[0];
        return new[]
        {
            "con", "prn", "aux", "nul",
            "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
            "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9",
        }.Contains(firstLabel);
    }
}
