// Stand-in for the engine's APT cutter profiles (Hi.Milling.Apts): plain dimensions; no shape is
// built from them.
using Hi.Milling.Cutters;

namespace Hi.Milling.Apts
{
    public interface IAptBased
    {
        double Diameter_mm { get; set; }
        double FluteHeight_mm { get; set; }
    }

    /// <summary>Corner radius.</summary>
    public interface IAptRc
    {
        double Rc_mm { get; set; }
    }

    /// <summary>Radial offset of the corner-round centre.</summary>
    public interface IAptRr
    {
        double Rr_mm { get; set; }
    }

    /// <summary>Axial offset of the corner-round centre.</summary>
    public interface IAptRz
    {
        double Rz_mm { get; set; }
    }

    /// <summary>Bottom cone angle.</summary>
    public interface IAptAlpha
    {
        double Alpha_deg { get; set; }
    }

    /// <summary>Side taper angle.</summary>
    public interface IAptBeta
    {
        double Beta_deg { get; set; }
    }

    public class AptProfile : IShaperProfile
    {
        public AptProfile(IAptBased apt)
        {
            Apt = apt;
        }

        public IAptBased Apt { get; }
    }

    /// <summary>Every APT parameter.</summary>
    public class GeneralApt : IAptBased, IAptRc, IAptRr, IAptRz, IAptAlpha, IAptBeta
    {
        public double Diameter_mm { get; set; }
        public double FluteHeight_mm { get; set; }
        public double Rc_mm { get; set; }
        public double Rr_mm { get; set; }
        public double Rz_mm { get; set; }
        public double Alpha_deg { get; set; }
        public double Beta_deg { get; set; }
    }

    /// <summary>Ball end: the corner radius is half the diameter, so no further parameter.</summary>
    public class BallApt : IAptBased
    {
        public double Diameter_mm { get; set; }
        public double FluteHeight_mm { get; set; }
    }

    /// <summary>Flat end.</summary>
    public class ColumnApt : IAptBased
    {
        public double Diameter_mm { get; set; }
        public double FluteHeight_mm { get; set; }
    }

    public class ConeApt : IAptBased, IAptAlpha
    {
        public double Diameter_mm { get; set; }
        public double FluteHeight_mm { get; set; }
        public double Alpha_deg { get; set; }
    }

    public class TaperApt : IAptBased, IAptBeta
    {
        public double Diameter_mm { get; set; }
        public double FluteHeight_mm { get; set; }
        public double Beta_deg { get; set; }
    }
}
