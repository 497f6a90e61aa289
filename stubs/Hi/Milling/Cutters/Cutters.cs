// Stand-in for the engine's Hi.Milling.Cutters types: plain data; see README.md.
namespace Hi.Milling.Cutters
{
    public class ConstRatioProfile
    {
    }

    public class FluteDependentRatioProfile
    {
    }

    public class MillingCutter
    {
    }

    public class CustomSpinningProfile
    {
    }
}
