/*
 * Profile record carrying only whether two-factor authentication is enabled.
 */
namespace VallaDor.Desktop.Core.Models;

public sealed record ProfileResponse(bool TwoFactorEnabled);
