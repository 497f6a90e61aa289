// Stand-in for the engine's geometry types (Hi.Geom): vector and box arithmetic that is called.
namespace Hi.Geom
{
    public class Vec3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vec3d() { }

        public Vec3d(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public static Vec3d Zero => new Vec3d();

        public static Vec3d operator +(Vec3d a, Vec3d b) => new Vec3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3d operator -(Vec3d a, Vec3d b) => new Vec3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3d operator -(Vec3d a) => new Vec3d(-a.X, -a.Y, -a.Z);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    /// <summary>An axis-aligned box; a new box is empty until it is expanded.</summary>
    public class Box3d
    {
        public Vec3d Min { get; set; } = new Vec3d(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
        public Vec3d Max { get; set; } = new Vec3d(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);

        public Box3d() { }

        public void Expand(Vec3d p)
        {
            Min = new Vec3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Vec3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
    }

    public interface IExpandToBox3d
    {
        void ExpandToBox3d(Box3d dst);
    }

    public class Cylindroid
    {
    }

    public class ExtendedCylinder
    {
    }

    public class GeomCombination
    {
    }

    public interface IGetStl
    {
    }

    public interface IStlSource
    {
    }

    public class PairZr
    {
    }

    public class Stl
    {
    }

    public class StlFile
    {
    }

    public class TransformationGeom
    {
    }
}
