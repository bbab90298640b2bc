using System.Text.RegularExpressions;

namespace VallaDor.Desktop.Core.Security;

/// <summary>
/// Provides password strength evaluation using heuristic checks.
/// </summary>
public static partial class PasswordStrength
{
    /// <summary>
    /// The minimum recommended length for a master password.
    /// </summary>
    public const int MinMasterPasswordLength = 8;

    /// <summary>The minimum score considered acceptable for a master password (0–4 scale).</summary>
    public const int MinStrengthScore = 3;

    /// <summary>
    /// Checks the strength of a password and returns detailed feedback.
    /// </summary>
    public static PasswordStrengthResult Check(string password)
    {
        var feedback = new List<string>();
        var warnings = new List<string>();
        var suggestions = new List<string>();
        var requirements = new List<string>();
        var score = 0;

        // Length scoring: 0–3 points
        if (password.Length >= 8) score++;
        // Length gives up to 3 points: 8–11 chars earn 1, 12–15 earn 2, 16 or more earn 3.
        if (password.Length >= 12) score++;
        if (password.Length >= 16) score++;

        // Character classes: missing ones are reported as requirements
        var hasUpper = UpperRegex().IsMatch(password);
        var hasLower = LowerRegex().IsMatch(password);
        var hasDigit = DigitRegex().IsMatch(password);
        var hasSpecial = SpecialRegex().IsMatch(password);

        if (!hasUpper) requirements.Add("Add uppercase letters");
        if (!hasLower) requirements.Add("Add lowercase letters");
        if (!hasDigit) requirements.Add("Add digits");
        if (!hasSpecial) requirements.Add("Add special characters");

        // Mixed character classes bonus
        var classCount = new[] { hasUpper, hasLower, hasDigit, hasSpecial }.Count(b => b);
        // Any three of the four classes earn one point, so the score before penalties tops out at
        // 3 + 1 = 4.
        if (classCount >= 3) score++;

        // Repeated characters penalty
        if (RepeatedRegex().IsMatch(password))
        {
            warnings.Add("Avoid repeated characters");
            // The floor at zero matters for short passwords: a 6-char "aaab12" has 0 points and
            // stays at 0 rather than going to -1.
            score = Math.Max(0, score - 1);
        }

        // Sequential characters penalty
        if (SequentialRegex().IsMatch(password))
        {
            warnings.Add("Avoid sequential characters");
            score = Math.Max(0, score - 1);
        }

        // Common passwords check
        if (CommonPasswords.Contains(password, StringComparer.OrdinalIgnoreCase))
        {
            feedback.Add("This is a commonly used password");
            // A listed password scores zero whatever its length or mix, compared
            // case-insensitively.
            score = 0;
        }

        // The score should already be within 0–4 here, since the additions max out at 4 and the
        // penalties stop at 0.
        score = Math.Clamp(score, 0, 4);

        // The length hint appears only when nothing else was reported and the score is not yet the
        // maximum.
        if (feedback.Count == 0 && warnings.Count == 0 && requirements.Count == 0 && score < 4)
        {
            suggestions.Add("Consider making your password longer");
        }

        // The order of messages in the result is feedback, warnings, suggestions, requirements.
        var all = new List<string>(feedback.Count + warnings.Count + suggestions.Count + requirements.Count);
        all.AddRange(feedback);
        all.AddRange(warnings);
        all.AddRange(suggestions);
        all.AddRange(requirements);

        return new PasswordStrengthResult(score, all);
    }

    /// <summary>
    /// Returns a human-readable label for a password strength score.
    /// </summary>
    public static string ScoreLabel(int score) => score switch
    {
        0 => "Very Weak",
        1 => "Weak",
        2 => "Fair",
        3 => "Strong",
        _ => "Very Strong"
    };

    /// <summary>
    /// Returns a color string for a password strength score (red, yellow, green).
    /// </summary>
    public static string ScoreColor(int score) => score switch
    {
        0 => "red",
        1 => "red",
        2 => "yellow",
        3 => "green",
        _ => "green"
    };

    [GeneratedRegex("[A-Z]")]
    private static partial Regex UpperRegex();

    [GeneratedRegex("[a-z]")]
    private static partial Regex LowerRegex();

    [GeneratedRegex(@"\d")]
    private static partial Regex DigitRegex();

    /// <summary>
    /// Anything outside ASCII letters and digits counts as special, including spaces and accented
    /// letters.
    /// </summary>
    [GeneratedRegex(@"[^A-Za-z0-9]")]
    private static partial Regex SpecialRegex();

    /// <summary>
    /// This needs three or more of the same character in a row: "aaa" matches, "aa" does not.
    /// </summary>
    [GeneratedRegex(@"(.)\1{2,}")]
    private static partial Regex RepeatedRegex();

    /// <summary>
    /// A run anywhere counts: "123abc" and "x123" both match.
    /// </summary>
    [GeneratedRegex(@"(012|123|234|345|456|567|678|789|abc|bcd)", RegexOptions.IgnoreCase)]
    private static partial Regex SequentialRegex();

    private static readonly HashSet<string> CommonPasswords =
    [
        "password123456", "qwerty123456", "123456789012",
        "admin12345678", "letmein123456", "welcome12345"
    ];
}
