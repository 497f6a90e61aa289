// Stand-in for the engine's cube-tree geometry (Hi.Cbtr): no meshing.
namespace Hi.Cbtr
{
    public class CubeTree
    {
        /// <summary>The display cache size in MB, shared by the process.</summary>
        public static long DispCacheMb { get; set; } = 600;
    }
}
