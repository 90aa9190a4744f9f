using System.Globalization;
using TheBrain.Sys.Logging;

namespace TheBrain.Sys
{
    public static class Extensions
    {
        private static readonly ILogger Logger = LogManager.GetLogger("TheBrain.Sys.Extensions");

        /// <summary>
        /// Observes a fire-and-forget task: a fault or cancellation is logged under the given name
        /// instead of going unobserved.
        /// </summary>
        public static Task EnableExceptionLogging(this Task task, string? name = null)
        {
            task.ContinueWith(
                t => Logger.Error(LogMessage.Create($"Task '{name ?? "unnamed"}' failed: {t.Exception?.GetBaseException()}")),
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            return task;
        }

        /// <summary>A number written for CSS: invariant culture, so the decimal mark is always a dot.</summary>
        public static string ToCss(this double value) => value.ToString(CultureInfo.InvariantCulture);
    }
}
