// Stand-in for the engine's cutter materials and thermal layers (Hi.Physics): plain data; no
// thermal model. The XName of each material is its file extension.
namespace Hi.Physics
{
    /// <summary>A material a cutter's shank can be made of.</summary>
    public interface IStructureMaterial
    {
        string Name { get; }
        string Note { get; }
    }

    public class StructureMaterial
    {
        public static string XName => nameof(StructureMaterial);
    }

    public class CutterMaterial : IStructureMaterial
    {
        public static string XName => nameof(CutterMaterial);

        public string Name { get; set; }
        public string Note { get; set; }
    }

    public class CoatingMaterial
    {
        public static string XName => nameof(CoatingMaterial);

        public string Name { get; set; }
        public double PreferedThickness_um { get; set; }
    }

    /// <summary>One coating layer of a cutter: its thickness and material.</summary>
    public class ThermalLayer1D
    {
        public double Length_um { get; set; }
        public CoatingMaterial Material { get; set; }
    }
}
