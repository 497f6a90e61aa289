// Stand-in for the engine's fixture (Hi.NcMech.Fixtures): plain data; draws nothing.
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Mech.Topo;

namespace Hi.NcMech.Fixtures
{
    public class Fixture : IDisplayee, IGetAnchor
    {
        public Asmb Asmb { get; set; } = new Asmb();
        public Anchor GeomAnchor { get; set; } = new Anchor();

        private readonly Anchor anchor = new Anchor();

        public Anchor GetAnchor() => anchor;
        public void Display(Bind bind) { }
        public void ExpandToBox3d(Box3d dst) { }
    }

    /// <summary>The fixture editor's display options.</summary>
    public class FixtureEditorDisplayeeConfig : IMakeXmlSource
    {
        public FixtureEditorDisplayeeConfig() { }

        public FixtureEditorDisplayeeConfig(XElement src) { }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new XElement(nameof(FixtureEditorDisplayeeConfig));
    }
}
