using Microsoft.Extensions.Logging;

namespace VallaDor.Desktop.Core.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// Observes a task that nobody awaits: cancellation is ignored and any other failure logged
    /// under the operation's name. The returned task never faults.
    /// </summary>
    public static async Task FireAndForget(this Task task, ILogger logger, string operation)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Operation} failed", operation);
        }
    }
}
