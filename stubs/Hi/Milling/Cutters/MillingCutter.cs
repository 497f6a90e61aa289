// Stand-in for the engine's milling cutter (Hi.Milling.Cutters): plain data that the tool house
// panels edit; no shape, mass or chip-thickness model.
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Machining;
using Hi.MillingForces.Fittings;
using Hi.Physics;

namespace Hi.Milling.Cutters
{
    public class MillingCutter : ICutter, IMakeXmlSource
    {
        /// <summary>An insert cutter is not integral, so <see cref="NotIntegral"/> names the same value as <see cref="Insert"/>.</summary>
        public enum IntegralModeEnum
        {
            Integral,
            Insert,
            NotIntegral = Insert,
        }

        public enum MassAssignmentMode
        {
            Manual,
            Auto,
        }

        public string Name { get; set; }
        public string Note { get; set; }
        /// <summary>The engine's summary of the cutter; the stand-in has none.</summary>
        public string AbstractNote => string.Empty;

        public IShaperProfile ShaperProfile { get; set; }
        public IShaperProfile InnerBeamProfile { get; set; }
        public IGetStl UpperBeamGeom { get; set; }
        public FluteContourTray FluteContourTray { get; set; }

        public IntegralModeEnum IntegralMode { get; set; }
        public int InsertNum { get; set; }
        public double SingleInsertMass_g { get; set; }
        public double InsertThickness_mm { get; set; }

        public IStructureMaterial ShankMaterial { get; set; }
        public string ShankMaterialFile { get; set; }
        public CutterMaterial FluteMaterial { get; set; }
        public string FluteMaterialFile { get; set; }
        public List<ThermalLayer1D> CoatingLayerList { get; set; } = new List<ThermalLayer1D>();

        public double ShankMass_g { get; set; }
        public MassAssignmentMode ShankMassAssignmentMode { get; set; }
        public double HoneRadius_um { get; set; }
        public double ReliefAngle_deg { get; set; }

        /// <summary>The stand-in keeps no derived results, so there is nothing to clear.</summary>
        public void ClearCache() { }

        /// <summary>No chip model: always 0.</summary>
        public double GetMinimumUncutChipThickness_um(ICuttingPara cuttingPara) => 0;

        /// <summary>No mass model: the guess is the mass the cutter already has.</summary>
        public double GetGuessShankMass_g() => ShankMass_g;
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }
}
