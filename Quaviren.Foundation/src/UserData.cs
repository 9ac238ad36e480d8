namespace Quaviren.Foundation;

/// <summary>
/// Where the user's own Quaviren data (profiles and their settings) is kept.
/// </summary>
public static class UserData
{
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quaviren", "UserData");
}
