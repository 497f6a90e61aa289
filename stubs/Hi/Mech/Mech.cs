// Stand-in for the engine's mechanism types (Hi.Mech): no kinematics.
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Mech.Topo;

namespace Hi.Mech
{
    public interface IMachiningChain : IGetAnchor
    {
        IGetAnchor GetTableBuckle();
    }

    /// <summary>A machine tool's chain of axes, as a named holder of its anchors.</summary>
    public class MachiningChain : IMachiningChain, INameNote, IMakeXmlSource
    {
        public string Name { get; set; }
        public string Note { get; set; }

        private readonly Anchor anchor = new Anchor();
        private readonly Anchor tableBuckle = new Anchor();

        public Anchor GetAnchor() => anchor;
        public IGetAnchor GetTableBuckle() => tableBuckle;
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
    }
}
