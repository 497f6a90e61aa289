// Stand-in for the engine's machining equipment (Hi.Machining.MachiningEquipmentUtils): a plain
// holder of chain, fixture, workpiece and tool; no kinematics.
using Hi.Disp;
using Hi.Geom;
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;

namespace Hi.Machining.MachiningEquipmentUtils
{
    public interface IMachiningEquipment
    {
        IMachiningChain GetMachiningChain();
        Vec3d GetIsoCoordinatePosition(Vec3d isoCoordinate);
        Vec3d GetMachinePositionAtTableBuckleZero();
    }

    public class MachiningEquipment : IMachiningEquipment, IGetAnchor
    {
        public IMachiningChain MachiningChain { get; set; }
        public Fixture Fixture { get; set; }
        public Workpiece Workpiece { get; set; }
        public MachiningTool MachiningTool { get; set; }

        private readonly Anchor anchor = new Anchor();

        public Asmb GetAsmb() => null;
        public Anchor GetAnchor() => anchor;
        public IMachiningChain GetMachiningChain() => MachiningChain;
        public List<IAnchoredDisplayee> GetAnchoredDisplayeeList() => new List<IAnchoredDisplayee>();
        public bool IsCollisionRed(object obj) => false;

        /// <summary>Without kinematics, a work offset stands where it is given.</summary>
        public Vec3d GetIsoCoordinatePosition(Vec3d isoCoordinate) => isoCoordinate;
        public Vec3d GetMachinePositionAtTableBuckleZero() => Vec3d.Zero;
        public Vec3d GetMachinePositionAtProgramZero() => Vec3d.Zero;
    }

    public class MachiningTool : IDisplayee, IGetAnchor
    {
        private readonly Anchor anchor = new Anchor();

        public Asmb GetAsmb() => null;
        public Anchor GetAnchor() => anchor;
        public void Display(Bind bind) { }
        public void ExpandToBox3d(Box3d dst) { }
    }
}
