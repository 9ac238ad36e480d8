using System;

namespace Quaviren.Telemetry.ErrorReporting;

/// <summary>
/// What the user said happened, and how to reach them.
/// </summary>
public sealed record UserFeedback
{
    /// <summary>The feedback message. <see cref="IfWritten"/> for an optional box.</summary>
    public string Message { get; }

    /// <summary>How to reach the user. Optional — null when nothing usable was given.</summary>
    public string? ContactEmail { get; }

    /// <inheritdoc cref="UserFeedback"/>
    public UserFeedback(string messageText, string? contactEmailText)
    {
        // Whitespace-only text counts as blank, so the trimmed Message is never empty.
        if (string.IsNullOrWhiteSpace(messageText))
        {
            throw new ArgumentException(
                $"User feedback is the user's words — it cannot be blank. Use {nameof(IfWritten)} for a box the user may leave empty.",
                nameof(messageText));
        }

        // Stored trimmed, so records differing only in surrounding spaces compare equal.
        Message = messageText.Trim();
        ContactEmail = EmailOrNull(contactEmailText);
    }

    /// <summary>Feedback from a form that may be left blank, or null when nothing was written.</summary>
    public static UserFeedback? IfWritten(string? messageText, string? contactEmailText) =>
        string.IsNullOrWhiteSpace(messageText) ? null : new UserFeedback(messageText, contactEmailText);

    private static string? EmailOrNull(string? email)
    {
        var candidate = email?.Trim();
        // Only the presence of '@' is checked: " a@b " becomes "a@b", while "bob" or only spaces
        // give null.
        return string.IsNullOrEmpty(candidate) || !candidate.Contains('@') ? null : candidate;
    }
}
