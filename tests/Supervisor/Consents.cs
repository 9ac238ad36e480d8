namespace Quaviren.Tests.Supervisor;

/// <summary>The user's reporting choices, recorded in a test's user-data folder as the consents keep them.</summary>
internal static class Consents
{
    /// <summary>The user turned automatic reporting off (and has seen the disclosure), so no reporting
    /// backend starts.</summary>
    public static void WithAutomaticReportingOff(UserDataFolder userData)
    {
        var folder = Directory.CreateDirectory(Path.Combine(userData.Path, "Quaviren", "UserData")).FullName;
        File.WriteAllText(Path.Combine(folder, "error-reporting-consent.json"),
            """{ "AutomaticReportingEnabled": false, "DisclosureHasBeenShown": true }""");
    }
}
