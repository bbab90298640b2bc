namespace VallaDor.Desktop.Core.Security;

/// <summary>
/// Result of password strength calculation.
/// </summary>
public sealed record PasswordStrengthResult(
    int Score,
    IReadOnlyList<string> Feedback
);
