// Stand-in for the engine's Hi.NcMech.Solids types: plain data; see README.md.
namespace Hi.NcMech.Solids
{
    public class Solid
    {
        public enum RenderingModeEnum
        {
            Solid,
            Edge,
            Hide,
        }
    }
}
