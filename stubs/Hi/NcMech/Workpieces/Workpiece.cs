// Stand-in for the engine's workpiece (Hi.NcMech.Workpieces): plain data; no meshing or cutting.
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.MachiningProcs;
using Hi.Mech.Topo;
using Hi.MillingForces.Fittings;
using Hi.NcMech.Solids;
using Hi.Physics;

namespace Hi.NcMech.Workpieces
{
    public class Workpiece : IGetAnchor, IMakeXmlSource
    {
        public Asmb Asmb { get; set; } = new Asmb();
        public Anchor ProgramZeroAnchor { get; set; } = new Anchor();
        public IMakeXmlSource InitGeom { get; set; }
        public double? InitResolution { get; set; }
        public IGetStl IdealGeom { get; set; }
        public ITransformer WorkpieceGeomToFixtureBuckleTransformer { get; set; }
        public ITransformer WorkpieceGeomToProgramZeroTransformer { get; set; }
        public WorkpieceMaterial WorkpieceMaterial { get; set; }
        public string WorkpieceMaterialFile { get; set; }
        public ICuttingPara CuttingPara { get; set; }
        public string CuttingParaFile { get; set; }

        private readonly Anchor anchor = new Anchor();

        public Anchor GetAnchor() => anchor;
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }

    /// <summary>The workpiece editor's scene; draws nothing.</summary>
    public class WorkpieceEditorDisplayee : IDisplayee
    {
        public WorkpieceEditorDisplayee(IProgress<object> progress) { }

        public Func<MachiningEquipment> MachiningEquipmentGetter { get; set; }
        public Func<WorkpieceService> WorkpieceServiceGetter { get; set; }
        public WorkpieceEditorDisplayeeConfig Config { get; set; } = new WorkpieceEditorDisplayeeConfig();
        public bool ShowRuntimeGeom { get; set; }
        public Solid.RenderingModeEnum RawGeomRenderingMode { get; set; }
        public Solid.RenderingModeEnum IdealGeomRenderingMode { get; set; }
        public Solid.RenderingModeEnum FixtureRenderingMode { get; set; }

        public void ClearRawGeomCache() { }
        public void ClearIdealGeomCache() { }
        public void Display(Bind bind) { }
        public void ExpandToBox3d(Box3d dst) { }
    }

    /// <summary>The workpiece editor's display options, kept in the user's preferences.</summary>
    public class WorkpieceEditorDisplayeeConfig : IMakeXmlSource
    {
        public bool ShowGeomAnchor { get; set; } = true;
        public bool ShowProgramZeroAnchor { get; set; } = true;
        public bool ShowFixtureBuckle { get; set; } = true;

        public WorkpieceEditorDisplayeeConfig() { }

        /// <summary>Reads its own element, inside the wrapper element it is given.</summary>
        public WorkpieceEditorDisplayeeConfig(XElement src)
        {
            src = src?.Element(nameof(WorkpieceEditorDisplayeeConfig));
            src?.Element(nameof(ShowGeomAnchor))?.Value.SelfInvoke(v => ShowGeomAnchor = XmlConvert.ToBoolean(v));
            src?.Element(nameof(ShowProgramZeroAnchor))?.Value.SelfInvoke(v => ShowProgramZeroAnchor = XmlConvert.ToBoolean(v));
            src?.Element(nameof(ShowFixtureBuckle))?.Value.SelfInvoke(v => ShowFixtureBuckle = XmlConvert.ToBoolean(v));
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new XElement(nameof(WorkpieceEditorDisplayeeConfig),
                new XElement(nameof(ShowGeomAnchor), ShowGeomAnchor),
                new XElement(nameof(ShowProgramZeroAnchor), ShowProgramZeroAnchor),
                new XElement(nameof(ShowFixtureBuckle), ShowFixtureBuckle));
    }
}
