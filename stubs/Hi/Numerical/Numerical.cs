// Stand-in for the engine's NC environment (Hi.Numerical): plain data; no NC interpreter.
using Hi.Geom;
using Hi.Numerical.NcArgs;

namespace Hi.Numerical
{
    public enum CncBrand
    {
        Iso,
        HH,
        /// <summary>The same value as <see cref="HH"/>.</summary>
        Heidenhain = HH,
    }

    /// <summary>The controller's settings: brand and work offsets.</summary>
    public class HardNcEnv
    {
        public CncBrand CncBrand { get; set; }
        public Dictionary<string, Vec3d> IsoCoordinateTable { get; set; } = new Dictionary<string, Vec3d>();
    }

    public static class NcFlagUtil
    {
        /// <summary>The Heidenhain datum offset; the stand-in keeps the cycle-7 shift only.</summary>
        public static Vec3d GetHeidenhainCoordinateOffset(int q339, HeidenhainCycleDef7Arg def7Arg, HardNcEnv ncEnv)
            => def7Arg?.Shift ?? Vec3d.Zero;
    }
}
