// Stand-in for the engine's Hi.Cbtr types: plain data; see README.md.
namespace Hi.Cbtr
{
    public class CubeTreeFile
    {
    }
}
