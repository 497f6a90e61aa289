// Stand-in for the engine's step colouring (Hi.Coloring): colour guides kept by key.
using Hi.Geom;

namespace Hi.Coloring
{
    public interface IColorGuide
    {
    }

    public interface IGetColorGuide
    {
    }

    public interface IGetRangeColorRule
    {
        RangeColorRule GetRangeColorRule();
    }

    /// <summary>A colour scale over a value range.</summary>
    public class RangeColorRule
    {
        public double Floor { get; set; }
        public double Ceiling { get; set; } = 1;

        /// <summary>Blue at the floor to red at the ceiling.</summary>
        public Vec3d GetRgb(double value)
        {
            double t = Ceiling == Floor ? 0 : Math.Clamp((value - Floor) / (Ceiling - Floor), 0, 1);
            return new Vec3d(t, 0, 1 - t);
        }
    }

    public static class ColorUtil
    {
        public static Vec3d ExceptionRed => new Vec3d(1, 0, 0);
    }

    /// <summary>Colour guides by key, one of them selected.</summary>
    public class DictionaryColorGuide
    {
        public Dictionary<string, IColorGuide> KeyToColorGuide { get; } = new Dictionary<string, IColorGuide>();
        public string SelectedKey { get; set; }

        public IColorGuide SelectedColorGuide
            => SelectedKey != null && KeyToColorGuide.TryGetValue(SelectedKey, out IColorGuide guide) ? guide : null;
    }
}
