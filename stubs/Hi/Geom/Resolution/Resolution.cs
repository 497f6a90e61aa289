// Stand-in for the engine's Hi.Geom.Resolution types: plain data; see README.md.
namespace Hi.Geom.Resolution
{
    /// <summary>The meshing resolution of a revolved shape: a length step and an angle step.</summary>
    public class PolarResolution2d
    {
        public double LinearResolution_mm { get; set; }
        public double AngleResolution_rad { get; set; }

        public PolarResolution2d(double linearResolution_mm, double angleResolution_rad)
        {
            LinearResolution_mm = linearResolution_mm;
            AngleResolution_rad = angleResolution_rad;
        }
    }
}
