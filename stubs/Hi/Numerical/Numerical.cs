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

    /// <summary>The controller's settings: brand, work offsets and machine limits.</summary>
    public class HardNcEnv
    {
        public CncBrand CncBrand { get; set; }
        /// <summary>The ISO work offsets; a new environment holds G54 to G59 at zero.</summary>
        public Dictionary<string, Vec3d> IsoCoordinateTable { get; set; }
            = Enumerable.Range(54, 6).ToDictionary(g => $"G{g}", g => new Vec3d());

        public double RapidFeedrate_mmdmin { get; set; }
        public TimeSpan ToolingTime { get; set; }
        public Box3d StrokeLimitXyz_mm { get; set; } = new Box3d { Min = new Vec3d(), Max = new Vec3d() };
        /// <summary>Lower (member 0) and upper (member 1) limits of the rotary axes A, B, C.</summary>
        public Box3d StrokeLimitAbc_rad { get; set; } = new Box3d { Min = new Vec3d(), Max = new Vec3d() };
        public Vec3d MaxRotarySpeedABC_radds { get; set; } = new Vec3d();

        public bool IsAxisAExisted { get; set; }
        public bool IsAxisBExisted { get; set; }
        public bool IsAxisCExisted { get; set; }

        /// <summary>Whether rotary axis 0 (A), 1 (B) or 2 (C) exists.</summary>
        public bool IsAxisExisted(int axis) => axis switch
        {
            0 => IsAxisAExisted,
            1 => IsAxisBExisted,
            2 => IsAxisCExisted,
            _ => false,
        };
    }

    public static class NcFlagUtil
    {
        /// <summary>The Heidenhain datum offset; the stand-in keeps the cycle-7 shift only.</summary>
        public static Vec3d GetHeidenhainCoordinateOffset(int q339, HeidenhainCycleDef7Arg def7Arg, HardNcEnv ncEnv)
            => def7Arg?.Shift ?? Vec3d.Zero;
    }
}
