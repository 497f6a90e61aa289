// Stand-in for the engine's display types (Hi.Disp): the renderer is not rebuilt; these keep what
// they are given and draw nothing.
using Hi.Geom;
using Hi.Mech.Topo;

namespace Hi.Disp
{
    public interface IDisplayee : IExpandToBox3d
    {
        void Display(Bind bind);
    }

    public interface IAnchoredDisplayee : IDisplayee, IGetAnchor
    {
    }

    public class AnchoredDisplayee : IAnchoredDisplayee
    {
        public Anchor Anchor { get; set; }
        public IDisplayee Displayee { get; set; }

        public AnchoredDisplayee(Anchor anchor, IDisplayee displayee)
        {
            Anchor = anchor;
            Displayee = displayee;
        }

        public Anchor GetAnchor() => Anchor;
        public void Display(Bind bind) => Displayee?.Display(bind);
        public void ExpandToBox3d(Box3d dst) => Displayee?.ExpandToBox3d(dst);
    }

    public class MatStack
    {
        public void Push() { }
        public void Pop() { }
        public void Trans(double x, double y, double z) { }
        public void Trans(Vec3d v) { }
    }

    /// <summary>A drawing context; records nothing.</summary>
    public class Bind
    {
        public MatStack ModelMatStack { get; } = new MatStack();
        public void PushCoveringPixelMode() { }
        public void PopCoveringPixelMode() { }
        public void PushColorByRgb(double r, double g, double b) { }
        public void PopColor() { }
    }

    public static class DimensionBar
    {
        public static double OffsetH => 0;
        public static void Display(Bind bind, string unit) { }
    }

    public static class ColorScaleBar
    {
        public static double OffsetH => 0;
        public static void Display(Bind bind, double floor, double ceiling, Func<double, Vec3d> getRgb, string caption) { }
    }

    public static class CoordinateDrawing
    {
        public static void Display(Bind bind, string text) { }
    }

    /// <summary>A scope in which the predicate marks colliding objects red.</summary>
    public sealed class CollisionRedScope : IDisposable
    {
        public static CollisionRedScope Enter(Func<object, bool> isRed) => new CollisionRedScope();
        public void Dispose() { }
    }

    /// <summary>Shows a displayee in a view; the stand-in keeps the displayee and draws nothing.</summary>
    public class DispEngine
    {
        public IDisplayee Displayee { get; set; }

        public void SetViewToHomeView() { }
        public void SetViewToIsometricView() { }
        public void SetViewToFrontView() { }
        public void SetViewToRightView() { }
        public void SetViewToTopView() { }
        public void TurnBackView() { }
    }
}
