// Stand-in for the engine's Hi.Milling.Cutters profiles and cutter display options: plain data;
// draws nothing.
using Hi.Geom;

namespace Hi.Milling.Cutters
{
    /// <summary>A spinning shape that a cutter's shaper or inner beam follows.</summary>
    public interface IShaperProfile
    {
    }

    public class ConstRatioProfile : IShaperProfile
    {
        public ConstRatioProfile(double radiusRatio)
        {
            RadiusRatio = radiusRatio;
        }

        public double RadiusRatio { get; set; }
    }

    /// <summary>Its ratio follows the flute count in the engine; the stand-in keeps 0.</summary>
    public class FluteDependentRatioProfile : IShaperProfile
    {
        public double RadiusRatio { get; }
    }

    public class CustomSpinningProfile : IShaperProfile
    {
        public CustomSpinningProfile(IGetStl geom)
        {
            Geom = geom;
        }

        public IGetStl Geom { get; set; }
    }

    public class FluteContour
    {
    }

    public class FluteContourTray
    {
        private readonly List<FluteContour> fluteContourList = new List<FluteContour>();

        public List<FluteContour> GetFluteContourList() => fluteContourList;
    }

    /// <summary>The cutter part of the tool editor's scene.</summary>
    public class MillingCutterEditorDisplayee
    {
        public enum ShapeModeEnum
        {
            SolidBounding,
            DetailPhysics,
        }

        public ShapeModeEnum ShapeMode { get; set; }
    }
}
