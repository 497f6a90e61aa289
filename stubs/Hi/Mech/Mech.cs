// Stand-in for the engine's mechanism types (Hi.Mech): no kinematics.
using Hi.Mech.Topo;

namespace Hi.Mech
{
    public interface IMachiningChain : IGetAnchor
    {
        IGetAnchor GetTableBuckle();
    }
}
