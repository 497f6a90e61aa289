// Stand-in for the engine's NC cycle arguments (Hi.Numerical.NcArgs).
using Hi.Geom;

namespace Hi.Numerical.NcArgs
{
    /// <summary>Heidenhain cycle 7 (datum shift).</summary>
    public class HeidenhainCycleDef7Arg
    {
        public Vec3d Shift { get; set; } = Vec3d.Zero;

        public override string ToString() => Shift.ToString();
    }
}
