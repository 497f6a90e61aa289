// Stand-in for the engine's feed optimisation options (Hi.NcOpt): plain data; no optimiser.
namespace Hi.NcOpt
{
    public class NcOptOption
    {
        public double MinFeedPerTooth_mm { get; set; }
        public double MaxFeedPerTooth_mm { get; set; }
    }

    /// <summary>A cutter's own limits for feed optimisation.</summary>
    public class MillingCutterOptOption
    {
        public bool EnableOpt { get; set; }
        public bool EnableLimitByMinimumUncutChipThickness { get; set; }
        public bool EnableLimitByReliefAngle { get; set; }
        public double MinFeedPerTooth_mm { get; set; }
        public double MaxFeedPerTooth_mm { get; set; }
        public double YieldingUtilizationFactor { get; set; }
    }
}
