// Stand-in for the engine's Hi.CutterLocations.ClStrips types: plain data; see README.md.
namespace Hi.CutterLocations.ClStrips
{
    public class ClStripPos
    {
    }
}
