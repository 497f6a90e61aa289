// Stand-in for the engine's tool holders (Hi.NcMech.Holders): plain data; no shape is built and
// nothing is drawn.
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Geom.Resolution;
using Hi.Mech.Topo;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Holders
{
    public interface IHolder
    {
    }

    /// <summary>A holder turned from a cylindroid profile.</summary>
    public class CylindroidHolder : IHolder, IMakeXmlSource
    {
        public string Name { get; set; }
        public string Note { get; set; }
        /// <summary>The engine's summary of the holder; the stand-in has none.</summary>
        public string AbstractNote => string.Empty;
        public Cylindroid Cylindroid { get; set; }
        public PolarResolution2d PolarResolution2d { get; set; }

        /// <summary>The stand-in derives nothing from the cylindroid.</summary>
        public void UpdateByCylindroid() { }
        public void ClearCache() { }
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }

    /// <summary>A holder of any geometry, placed on the spindle and the cutter by transformers.</summary>
    public class FreeformHolder : IHolder, IMakeXmlSource
    {
        public string Name { get; set; }
        public string Note { get; set; }
        /// <summary>The engine's summary of the holder; the stand-in has none.</summary>
        public string AbstractNote => string.Empty;
        public IStlSource Geom { get; set; }
        public ITransformer GeomToSpindleTransformer { get; set; }
        public ITransformer GeomToCutterTransformer { get; set; }
        public PolarResolution2d PolarResolution2d { get; set; }

        /// <summary>The stand-in derives nothing from the geometry.</summary>
        public void UpdateByGeom() { }
        public void ClearCache() { }
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }

    /// <summary>The holder part of the tool editor's scene.</summary>
    public class HolderEditorDisplayee
    {
        public bool ShowGeomAnchor { get; set; }
        public bool ShowSpindleBuckle { get; set; }
        public bool ShowCutterBuckle { get; set; }
        public Solid.RenderingModeEnum RenderingMode { get; set; }
    }
}
