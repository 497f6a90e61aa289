// Stand-in for the engine's fixture (Hi.NcMech.Fixtures): plain data; draws nothing.
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Mech.Topo;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Fixtures
{
    public class Fixture : IDisplayee, IGetAnchor, IMakeXmlSource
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
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }

    /// <summary>The fixture editor's scene; draws nothing.</summary>
    public class FixtureEditorDisplayee : IDisplayee
    {
        public Func<Fixture> FixtureGetter { get; set; }
        /// <summary>The display options, kept in the user's preferences.</summary>
        public FixtureEditorDisplayeeConfig Config { get; set; } = new FixtureEditorDisplayeeConfig();
        public bool ShowGeomAnchor { get => Config.ShowGeomAnchor; set => Config.ShowGeomAnchor = value; }
        public bool ShowWorkpieceBuckle { get => Config.ShowWorkpieceBuckle; set => Config.ShowWorkpieceBuckle = value; }
        public bool ShowTableBuckle { get => Config.ShowTableBuckle; set => Config.ShowTableBuckle = value; }
        public Solid.RenderingModeEnum RenderingMode { get; set; }

        public void Display(Bind bind) { }
        public void ExpandToBox3d(Box3d dst) { }
    }

    /// <summary>The fixture editor's display options, kept in the user's preferences.</summary>
    public class FixtureEditorDisplayeeConfig : IMakeXmlSource
    {
        public bool ShowGeomAnchor { get; set; } = true;
        public bool ShowWorkpieceBuckle { get; set; } = true;
        public bool ShowTableBuckle { get; set; } = true;

        public FixtureEditorDisplayeeConfig() { }

        /// <summary>Reads its own element, inside the wrapper element it is given.</summary>
        public FixtureEditorDisplayeeConfig(XElement src)
        {
            src = src?.Element(nameof(FixtureEditorDisplayeeConfig));
            src?.Element(nameof(ShowGeomAnchor))?.Value.SelfInvoke(v => ShowGeomAnchor = XmlConvert.ToBoolean(v));
            src?.Element(nameof(ShowWorkpieceBuckle))?.Value.SelfInvoke(v => ShowWorkpieceBuckle = XmlConvert.ToBoolean(v));
            src?.Element(nameof(ShowTableBuckle))?.Value.SelfInvoke(v => ShowTableBuckle = XmlConvert.ToBoolean(v));
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new XElement(nameof(FixtureEditorDisplayeeConfig),
                new XElement(nameof(ShowGeomAnchor), ShowGeomAnchor),
                new XElement(nameof(ShowWorkpieceBuckle), ShowWorkpieceBuckle),
                new XElement(nameof(ShowTableBuckle), ShowTableBuckle));
    }
}
