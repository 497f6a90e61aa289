// Stand-in for the engine's Hi.Geom.Resolution types: plain data; see README.md.
namespace Hi.Geom.Resolution
{
    public class PolarResolution2d
    {
    }
}
