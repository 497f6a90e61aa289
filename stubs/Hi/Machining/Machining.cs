// Stand-in for the engine's Hi.Machining types: the tool house (tools by id) and the cutters;
// plain data, no cutting.
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Mech.Topo;
using Hi.Milling.MillingTools;

namespace Hi.Machining
{
    /// <summary>The cutting part of a tool.</summary>
    public interface ICutter
    {
    }

    /// <summary>A cutter given by free geometry: a strut and a shaper.</summary>
    public class FreeformRemover : ICutter, IMakeXmlSource
    {
        public string Name { get; set; }
        public string Note { get; set; }
        /// <summary>The engine's summary of the remover; the stand-in has none.</summary>
        public string AbstractNote => string.Empty;
        public IGetStl StrutGeom { get; set; }
        public IGetStl ShaperGeom { get; set; }
        public bool IsSpinningCutter { get; set; }
        public bool KeepHolderBuckleOnTop { get; set; }
        public ITransformer GeomToHolderTransformer { get; set; }

        public void ClearCache() { }
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }

    /// <summary>The tools of a project, each under its tool id.</summary>
    public class MachiningToolHouse : IMakeXmlSource
    {
        private readonly Dictionary<int, MillingTool> tools = new Dictionary<int, MillingTool>();

        public MillingTool this[int toolId]
        {
            get => tools[toolId];
            set => tools[toolId] = value;
        }

        public bool ContainsKey(int toolId) => tools.ContainsKey(toolId);
        public bool Remove(int toolId) => tools.Remove(toolId);
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }
}
