// Stand-in for the engine's fixture (Hi.NcMech.Fixtures): plain data; draws nothing.
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Mech.Topo;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Fixtures
{
    public class Fixture : IDisplayee, IGetAnchor
    {
        public Asmb Asmb { get; set; } = new Asmb();
        public Anchor GeomAnchor { get; set; } = new Anchor();
        public IStlSource Geom { get; set; }
        public ITransformer GeomToWorkpieceTransformer { get; set; }
        public ITransformer GeomToTableTransformer { get; set; }

        private readonly Anchor anchor = new Anchor();

        public Anchor GetAnchor() => anchor;
        public void ClearGeomCache() { }
        public void Display(Bind bind) { }
        public void ExpandToBox3d(Box3d dst) { }
    }

    /// <summary>The fixture editor's scene; draws nothing.</summary>
    public class FixtureEditorDisplayee : IDisplayee
    {
        public Func<Fixture> FixtureGetter { get; set; }
        public FixtureEditorDisplayeeConfig Config { get; set; }
        public bool ShowGeomAnchor { get; set; } = true;
        public bool ShowWorkpieceBuckle { get; set; } = true;
        public bool ShowTableBuckle { get; set; } = true;
        public Solid.RenderingModeEnum RenderingMode { get; set; }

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
