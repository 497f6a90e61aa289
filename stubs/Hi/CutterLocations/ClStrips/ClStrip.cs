// Stand-in for the engine's cutter-location strip (Hi.CutterLocations.ClStrips): keeps its
// flags; draws nothing and has no steps to select.
using Hi.Disp;
using Hi.Geom;
using Hi.MachiningSteps;

namespace Hi.CutterLocations.ClStrips
{
    /// <summary>A position on the strip, with the step it belongs to.</summary>
    public class ClStripPos
    {
        public MachiningStep MachiningStep { get; set; }
    }

    public class ClStrip : IDisplayee
    {
        public bool IsKeepingDispAlive { get; set; }
        public bool CallRefreshDrawing { get; set; }

        /// <summary>Raised when a position is selected; the stand-in plays no steps to select.</summary>
#pragma warning disable CS0067
        public event EventHandler<ClStripPos> PosSelected;
#pragma warning restore CS0067

        public ClStripPos GetSelectedPos() => null;

        public void RefreshDrawingInRendering()
        {
            CallRefreshDrawing = false;
        }

        public void Display(Bind bind) { }
        public void ExpandToBox3d(Box3d dst) { }
    }
}
