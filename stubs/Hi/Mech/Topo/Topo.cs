// Stand-in for the engine's topology types (Hi.Mech.Topo): anchors and assemblies as plain holders,
// no kinematics; each transformer's GetMat() gives the matrix its own fields describe.
using Hi.Disp;
using Hi.Geom;

namespace Hi.Mech.Topo
{
    public interface IGetAnchor
    {
        Anchor GetAnchor();
    }

    public interface IGetTopoIndex
    {
    }

    /// <summary>A frame of an assembly; draws nothing.</summary>
    public class Anchor : IAnchoredDisplayee, IGetAnchor
    {
        public Anchor GetAnchor() => this;
        public void Display(Bind bind) { }
        public void ExpandToBox3d(Box3d dst) { }
    }

    /// <summary>An assembly of anchors; the stand-in's assemblies hold none.</summary>
    public class Asmb
    {
        public IEnumerable<Anchor> DescendantAnchors() => [];

        public void Display(Bind bind, Anchor root, params IAnchoredDisplayee[] displayees) { }

        public void ExpandToBox3d(Box3d dst, Anchor root, params IAnchoredDisplayee[] displayees) { }
    }

    /// <summary>Places a frame relative to another by the matrix its own fields describe.</summary>
    public interface ITransformer
    {
        Mat4d GetMat();
    }

    /// <summary>The identity.</summary>
    public class NoTransform : ITransformer
    {
        public Mat4d GetMat() => Mat4d.Identity;
    }

    /// <summary>A fixed translation.</summary>
    public class StaticTranslation : ITransformer
    {
        public Vec3d Trans { get; set; } = new Vec3d();

        public Mat4d GetMat() => Mat4d.Translation(Trans);
    }

    /// <summary>A fixed free matrix; the identity until one is set.</summary>
    public class StaticFreeform : ITransformer
    {
        private Mat4d mat = Mat4d.Identity;

        public void SetMat(Mat4d mat)
        {
            this.mat = mat;
        }

        public Mat4d GetMat() => mat;
    }

    /// <summary>A translation by Step along the unit direction of Axis (a linear machine axis).</summary>
    public class DynamicTranslation : ITransformer
    {
        public Vec3d Axis { get; set; } = new Vec3d(0, 0, 1);
        public double Step { get; set; }

        public Mat4d GetMat()
        {
            var u = new Vec3d(Axis.X, Axis.Y, Axis.Z);
            u.Normalize();
            return Mat4d.Translation(new Vec3d(u.X * Step, u.Y * Step, u.Z * Step));
        }
    }

    /// <summary>A rotation by Angle_deg (right-hand rule) about Axis through Pivot.</summary>
    public class DynamicRotation : ITransformer
    {
        public Vec3d Axis { get; set; } = new Vec3d(0, 0, 1);
        public Vec3d Pivot { get; set; } = new Vec3d();
        public double Angle_deg { get; set; }

        public Mat4d GetMat()
            => Mat4d.Mul(Mat4d.Translation(Pivot),
                Mat4d.Mul(Mat4d.Rotation(Axis, MathUtil.ToRad(Angle_deg)), Mat4d.Translation(-Pivot)));
    }

    /// <summary>Uniform scale, then rotation, then translation.</summary>
    public class GeneralTransform : ITransformer
    {
        public double Scale { get; set; } = 1;
        public DynamicRotation Rotation { get; } = new DynamicRotation();
        public StaticTranslation Translation { get; } = new StaticTranslation();

        public Mat4d GetMat()
            => Mat4d.Mul(Translation.GetMat(), Mat4d.Mul(Rotation.GetMat(), Mat4d.Scaling(Scale)));
    }
}
