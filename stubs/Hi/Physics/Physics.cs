// Stand-in for the engine's Hi.Physics types: plain data; see README.md.
namespace Hi.Physics
{
    public class ThermalLayer1D
    {
    }
}
