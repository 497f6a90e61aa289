// Stand-in for the engine's application start and end (Hi.HiNcKits): the engine keeps no state to
// set up here.
using Microsoft.Extensions.Logging;

namespace Hi.HiNcKits
{
    public static class LocalApp
    {
        public static void AppBegin(ILogger logger)
        {
            logger?.LogInformation("Engine stand-in started.");
        }

        public static void AppEnd() { }
    }
}
