// Stand-in for the engine's cutter-location strip (Hi.CutterLocations.ClStrips): keeps its flags
// and selection; draws nothing.
using Hi.Disp;
using Hi.Geom;
using Hi.MachiningSteps;

namespace Hi.CutterLocations.ClStrips
{
    public class ClStrip : IDisplayee
    {
        public bool IsKeepingDispAlive { get; set; }
        public bool CallRefreshDrawing { get; set; }

        public void RefreshDrawingInRendering()
        {
            CallRefreshDrawing = false;
        }

        public void Display(Bind bind) { }
        public void ExpandToBox3d(Box3d dst) { }
    }
}
