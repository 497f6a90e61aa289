// Stand-in for the engine's topology types (Hi.Mech.Topo): anchors and assemblies as plain holders;
// no kinematics.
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

    /// <summary>A named frame of an assembly; draws nothing.</summary>
    public class Anchor : IAnchoredDisplayee, IGetAnchor
    {
        public string Name { get; set; }
        public Asmb Asmb { get; set; }

        public Anchor GetAnchor() => this;
        public void Display(Bind bind) { }
        public void ExpandToBox3d(Box3d dst) { }
    }

    /// <summary>An assembly of anchors.</summary>
    public class Asmb
    {
        public List<Anchor> Anchors { get; } = new List<Anchor>();

        public IEnumerable<Anchor> DescendantAnchors() => Anchors;

        public void Display(Bind bind, Anchor root, params IAnchoredDisplayee[] displayees) { }

        public void ExpandToBox3d(Box3d dst, Anchor root, params IAnchoredDisplayee[] displayees) { }
    }

    public class DynamicRotation
    {
    }

    public class DynamicTranslation
    {
    }

    public class GeneralTransform
    {
    }

    public interface ITransformer
    {
    }

    public class StaticFreeform
    {
    }

    public class StaticTranslation
    {
    }
}
