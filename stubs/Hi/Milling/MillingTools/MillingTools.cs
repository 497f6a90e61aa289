// Stand-in for the engine's milling tool (Hi.Milling.MillingTools): a cutter on a holder, plain
// data; the editor's scene draws nothing.
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Machining;
using Hi.Milling.Cutters;
using Hi.NcMech.Holders;

namespace Hi.Milling.MillingTools
{
    public class MillingTool : IMakeXmlSource
    {
        public string Note { get; set; }
        /// <summary>The engine's summary of the tool; the stand-in has none.</summary>
        public string AbstractNote => string.Empty;
        public ICutter Cutter { get; set; }
        public IHolder Holder { get; set; }

        /// <summary>
        /// Kept as given: the stand-in has no holder or cutter geometry to relate them to each
        /// other.
        /// </summary>
        public double ExposedCutterHeight_mm { get; set; }
        public double PreservedDistanceBetweenFluteAndSpindleNose_mm { get; set; }

        /// <summary>A copy of the tool with a cutter and holder of its own.</summary>
        public object Duplicate() => PlainXml.Read(PlainXml.Write(this));

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }

    /// <summary>The tool editor's scene; draws nothing.</summary>
    public class MillingToolEditorDisplayee : IDisplayee
    {
        public Func<MillingTool> MillingToolGetter { get; set; }
        public bool ShowCutter { get; set; }
        public bool ShowHolder { get; set; }
        public MillingCutterEditorDisplayee MillingCutterEditorDisplayee { get; set; } = new MillingCutterEditorDisplayee();
        public HolderEditorDisplayee HolderEditorDisplayee { get; set; } = new HolderEditorDisplayee();

        public void ClearCache() { }
        public void Display(Bind bind) { }
        public void ExpandToBox3d(Box3d dst) { }
    }
}
