using Quaviren.Foundation.Infrastructure;

namespace Quaviren.Foundation;

/// <summary>
/// The user's say over anonymous information about which features are used (session tracking and metrics), kept
/// per user. Off until the user agrees. Reached through <see cref="Current"/>, which each process's composition
/// root installs at startup.
/// </summary>
public sealed class UsageInformationConsent
{
    private static readonly AmbientInstance<UsageInformationConsent> Ambient = new(nameof(UsageInformationConsent));

    private readonly RecordedChoices<Choice> _choice = new("usage-information-consent.json");

    /// <summary>The installed instance for this process (or the current test context).</summary>
    public static UsageInformationConsent Current => Ambient.Current;

    public static IDisposable InstallForProcess(UsageInformationConsent consent) => Ambient.InstallForProcess(consent);

    public bool IsEnabled => _choice.Read(choice => choice.IsEnabled);

    public void SetEnabled(bool enabled) => _choice.Change(choice => choice with { IsEnabled = enabled });

    private sealed record Choice
    {
        public bool IsEnabled { get; init; }
    }
}
