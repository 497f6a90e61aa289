// Stand-in for the engine's Hi.Cbtr types: a cube-tree file reference as plain data; no cube tree is
// read or meshed.
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.Cbtr
{
    /// <summary>A workpiece geometry kept in a cube-tree file; SourceFile is relative to
    /// BaseDirectory when that is set.</summary>
    public class CubeTreeFile : IMakeXmlSource
    {
        public string BaseDirectory { get; set; }
        public string SourceFile { get; set; }

        /// <summary>Rereads the file; the stand-in reads nothing.</summary>
        public void LoadByFile() { }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new XElement(nameof(CubeTreeFile), new XElement(nameof(SourceFile), SourceFile));
    }
}
