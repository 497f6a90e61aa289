// Stand-in for the engine's feed optimisation options (Hi.NcOpt): plain data; no optimiser.
namespace Hi.NcOpt
{
    public class NcOptOption
    {
        public double MinFeedPerTooth_mm { get; set; }
        public double MaxFeedPerTooth_mm { get; set; }
    }

    public class MillingCutterOptOption
    {
    }
}
