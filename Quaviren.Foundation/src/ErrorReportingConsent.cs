using Quaviren.Foundation.Infrastructure;

namespace Quaviren.Foundation;

/// <summary>
/// The user's say over error reporting, kept per user: whether errors and crashes are reported automatically (on
/// until the user turns it off, as the first-run disclosure tells them), and whether that disclosure has been
/// shown. Reached through <see cref="Current"/>, which each process's composition root installs at startup.
/// </summary>
public sealed class ErrorReportingConsent
{
    private static readonly AmbientInstance<ErrorReportingConsent> Ambient = new(nameof(ErrorReportingConsent));

    private readonly RecordedChoices<Choices> _choices = new("error-reporting-consent.json");

    /// <summary>The installed instance for this process (or the current test context).</summary>
    public static ErrorReportingConsent Current => Ambient.Current;

    public static IDisposable InstallForProcess(ErrorReportingConsent consent) => Ambient.InstallForProcess(consent);

    /// <summary>Whether errors and crashes are reported without asking first.</summary>
    public bool AutomaticReportingEnabled => _choices.Read(choices => choices.AutomaticReportingEnabled);

    /// <summary>Whether the user has been told, once, what is reported.</summary>
    public bool DisclosureHasBeenShown => _choices.Read(choices => choices.DisclosureHasBeenShown);

    public void MarkDisclosureShown() => _choices.Change(choices => choices with { DisclosureHasBeenShown = true });

    public void SetAutomaticReportingEnabled(bool enabled) => _choices.Change(choices => choices with { AutomaticReportingEnabled = enabled });

    /// <summary>What the user chose; the defaults are what a user who never chose gets.</summary>
    private sealed record Choices
    {
        public bool AutomaticReportingEnabled { get; init; } = true;
        public bool DisclosureHasBeenShown { get; init; }
    }
}
