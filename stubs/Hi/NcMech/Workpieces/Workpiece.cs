// Stand-in for the engine's workpiece (Hi.NcMech.Workpieces): plain data; no meshing or cutting.
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Mech.Topo;

namespace Hi.NcMech.Workpieces
{
    public class Workpiece : IGetAnchor
    {
        public Asmb Asmb { get; set; } = new Asmb();
        public Anchor ProgramZeroAnchor { get; set; } = new Anchor();

        private readonly Anchor anchor = new Anchor();

        public Anchor GetAnchor() => anchor;
    }

    /// <summary>The workpiece editor's display options.</summary>
    public class WorkpieceEditorDisplayeeConfig : IMakeXmlSource
    {
        public WorkpieceEditorDisplayeeConfig() { }

        public WorkpieceEditorDisplayeeConfig(XElement src) { }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new XElement(nameof(WorkpieceEditorDisplayeeConfig));
    }
}
