// Stand-in for the engine's progress and message helpers (Hi.Common.Messages).
using Microsoft.Extensions.Logging;

namespace Hi.Common.Messages
{
    /// <summary>A progress that hands each report to an action.</summary>
    public class ActionProgress<T> : IProgress<T>
    {
        private readonly Action<T> action;

        public ActionProgress(Action<T> action)
        {
            this.action = action;
        }

        public void Report(T value) => action(value);

        /// <summary>Writes each report to the logger as information.</summary>
        public static ActionProgress<T> FromLogger(ILogger logger)
            => new ActionProgress<T>(v => logger?.LogInformation("{Message}", v));
    }
}
