// Stand-in for the engine's root utilities (namespace Hi).
namespace Hi
{
    public static class ExceptionUtil
    {
        /// <summary>Awaits the task and hands any exception to the handler instead of throwing.</summary>
        public static async Task CatchExceptions(Task task, Action<Exception> handler)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                handler(ex);
            }
        }
    }
}
