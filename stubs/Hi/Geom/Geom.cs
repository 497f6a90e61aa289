// Stand-in for the engine's geometry types (Hi.Geom): the vector and box arithmetic that is called
// does its real work; shapes are plain data, mesh to an empty Stl and write and read plain XML.
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Mech.Topo;

namespace Hi.Geom
{
    public class Vec3d
    {
        private double x, y, z;

        public double X { get => x; set => x = value; }
        public double Y { get => y; set => y = value; }
        public double Z { get => z; set => z = value; }

        public Vec3d() { }

        public Vec3d(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public static Vec3d Zero => new Vec3d();

        public static Vec3d operator +(Vec3d a, Vec3d b) => new Vec3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3d operator -(Vec3d a, Vec3d b) => new Vec3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3d operator -(Vec3d a) => new Vec3d(-a.X, -a.Y, -a.Z);

        /// <summary>The component at index 0 (X), 1 (Y) or 2 (Z), writable in place.</summary>
        public ref double At(int index)
        {
            switch (index)
            {
                case 0: return ref x;
                case 1: return ref y;
                case 2: return ref z;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }

        /// <summary>Scales the vector to unit length in place; a zero vector stays zero.</summary>
        public void Normalize()
        {
            double norm = Math.Sqrt(X * X + Y * Y + Z * Z);
            if (norm == 0)
                return;
            X /= norm; Y /= norm; Z /= norm;
        }

        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    /// <summary>An axis-aligned box; a new box is empty until it is expanded.</summary>
    public class Box3d : IStlSource
    {
        public Vec3d Min { get; set; } = new Vec3d(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
        public Vec3d Max { get; set; } = new Vec3d(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);

        public Box3d() { }

        public Box3d(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            Min = new Vec3d(minX, minY, minZ);
            Max = new Vec3d(maxX, maxY, maxZ);
        }

        public Vec3d Center => new Vec3d((Min.X + Max.X) * 0.5, (Min.Y + Max.Y) * 0.5, (Min.Z + Max.Z) * 0.5);

        /// <summary>Member 0 is <see cref="Min"/>, member 1 is <see cref="Max"/>.</summary>
        public Vec3d MemberAt(int index) => index switch
        {
            0 => Min,
            1 => Max,
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };

        public void Expand(Vec3d p)
        {
            Min = new Vec3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Vec3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }

        public Stl GetStl() => new Stl();

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }

    public interface IExpandToBox3d
    {
        void ExpandToBox3d(Box3d dst);
    }

    /// <summary>A shape that can be meshed; the stand-in meshes nothing.</summary>
    public interface IGetStl
    {
        Stl GetStl();
    }

    /// <summary>A shape the geometry editors create and edit; it writes itself as XML.</summary>
    public interface IStlSource : IGetStl, IMakeXmlSource
    {
    }

    /// <summary>A triangle of a mesh.</summary>
    public class Tri3d
    {
    }

    /// <summary>A triangle mesh; the stand-in builds no triangles, so the list stays empty.</summary>
    public class Stl
    {
        public List<Tri3d> Tris { get; } = new List<Tri3d>();
    }

    /// <summary>One profile point of a revolved shape: height Z and radius R.</summary>
    public class PairZr
    {
        public double Z { get; set; }
        public double R { get; set; }

        public PairZr(double z, double r)
        {
            Z = z; R = r;
        }
    }

    /// <summary>A solid of revolution about Z through its (z, r) profile points.</summary>
    public class Cylindroid : IStlSource
    {
        public List<PairZr> PairZrs { get; } = new List<PairZr>();

        public Cylindroid() { }

        public Cylindroid(IEnumerable<PairZr> pairZrs)
        {
            PairZrs.AddRange(pairZrs);
        }

        public Stl GetStl() => new Stl();

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }

    /// <summary>A cylinder of a given full length whose radius comes from its bound.</summary>
    public class ExtendedCylinder : IStlSource
    {
        private readonly Func<PairZr> getBound;

        public double FullLength { get; set; }

        public ExtendedCylinder(double fullLength, Func<PairZr> getBound)
        {
            FullLength = fullLength;
            this.getBound = getBound;
        }

        public Stl GetStl() => new Stl();

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }

    /// <summary>A union of shapes.</summary>
    public class GeomCombination : IStlSource
    {
        public List<IStlSource> StlSources { get; } = new List<IStlSource>();

        public Stl GetStl() => new Stl();

        /// <summary>The stand-in keeps no mesh cache.</summary>
        public void CleanStlCache() { }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }

    /// <summary>A shape placed by a transformer.</summary>
    public class TransformationGeom : IStlSource
    {
        public IGetStl Geom { get; set; }
        public ITransformer Transformer { get; set; }

        public Stl GetStl() => new Stl();

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }

    /// <summary>A shape read from an STL file; the stand-in reads no triangles from it.</summary>
    public class StlFile : IStlSource
    {
        [NonSerialized]
        private Stl stl;

        public string SourceFile { get; set; }

        /// <summary>Marks the file as loaded, with an empty mesh; no file is parsed.</summary>
        public void LoadStlByFile(string baseDirectory)
        {
            stl = new Stl();
        }

        /// <summary>Null until the file is loaded.</summary>
        public Stl GetStl() => stl;

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }

    /// <summary>Shows a mesh; draws nothing.</summary>
    public class NativeTopoStld : IDisplayee
    {
        private readonly Stl stl;

        public NativeTopoStld(Stl stl)
        {
            this.stl = stl;
        }

        public void Display(Bind bind) { }

        public void ExpandToBox3d(Box3d dst)
        {
            Box3d box = GeomUtil.GetBox3d(stl);
            if (box.Min.X <= box.Max.X)
            {
                dst.Expand(box.Min);
                dst.Expand(box.Max);
            }
        }
    }

    public static class GeomUtil
    {
        /// <summary>The box around the mesh's triangles: empty, as the stand-in's meshes have none.</summary>
        public static Box3d GetBox3d(Stl stl) => new Box3d();
    }

    public static class MathUtil
    {
        public static double ToRad(double deg) => deg * Math.PI / 180;
        public static double ToDeg(double rad) => rad * 180 / Math.PI;
    }
}
