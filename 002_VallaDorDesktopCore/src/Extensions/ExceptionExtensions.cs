using VallaDor.Desktop.Core.Exceptions;

namespace VallaDor.Desktop.Core.Extensions;

public static class ExceptionExtensions
{
    /// <summary>
    /// Turns a failed operation into the message shown to the user.
    /// </summary>
    public static void HandleApiError(this Exception ex, Action<string> show)
    {
        show(ex switch
        {
            VallaDorApiException { IsAuthExpired: true } => "Session expired. Please sign in again.",
            VallaDorApiException api => $"{api.Message} ({api.ErrorCode})",
            OperationCanceledException => "Operation cancelled.",
            _ => ex.Message,
        });
    }
}
