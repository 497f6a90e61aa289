// Stand-in for the engine's common utilities (Hi.Common): small helpers that do their real work.
using Microsoft.Extensions.Logging;

namespace Hi.Common
{
    public static class InvokeExtensions
    {
        /// <summary>Hands the value to the action; used after a null-conditional read.</summary>
        public static void SelfInvoke<T>(this T self, Action<T> action) => action(self);
    }

    public static class EnumUtil
    {
        /// <summary>A bit array size that holds every value of the enum as an index.</summary>
        public static int GetEnumBitArrayCap<T>() where T : struct, Enum
            => Enum.GetValues<T>().Select(v => Convert.ToInt32(v)).DefaultIfEmpty(-1).Max() + 1;
    }

    /// <summary>
    /// Runs an action off the calling thread; a request made while one runs is kept and run once
    /// after it, so overlapping requests merge into the latest.
    /// </summary>
    public class LooseRunner : IDisposable
    {
        private readonly ILogger logger;
        private readonly object locker = new();
        private CancellationTokenSource cancellation = new();
        private Action<CancellationToken> pending;
        private bool looping;

        public LooseRunner(ILogger logger)
        {
            this.logger = logger;
        }

        public void TryRun(Action<CancellationToken> action)
        {
            lock (locker)
            {
                pending = action;
                if (!looping)
                {
                    looping = true;
                    Task.Run(Loop);
                }
            }
        }

        private void Loop()
        {
            while (true)
            {
                Action<CancellationToken> action;
                lock (locker)
                {
                    action = pending;
                    pending = null;
                    if (action == null || cancellation.IsCancellationRequested)
                    {
                        looping = false;
                        return;
                    }
                }
                try
                {
                    action(cancellation.Token);
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "{Message}", ex.Message);
                }
            }
        }

        public void Dispose()
        {
            cancellation.Cancel();
        }
    }
}
