// Stand-in for the engine's machining motion resolutions (Hi.Numerical.MachiningMotionResolutionUtils):
// plain data; no motion is resolved.
namespace Hi.Numerical.MachiningMotionResolutionUtils
{
    /// <summary>How finely a machining motion is divided into steps.</summary>
    public interface IMachiningMotionResolution
    {
    }

    public class FeedPerCycleMachiningMotionResolution : IMachiningMotionResolution
    {
    }

    public class FeedPerToothMachiningMotionResolution : IMachiningMotionResolution
    {
    }

    public class FixedMachiningMotionResolution : IMachiningMotionResolution
    {
        public double LinearResolution_mm { get; set; }
        public double RotaryResolution_deg { get; set; }
    }
}
