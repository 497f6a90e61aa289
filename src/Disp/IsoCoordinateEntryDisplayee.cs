/*
 * Draws a coordinate marker captioned with an ISO work coordinate id, such as the default G54, and
 * reports its point for bounding boxes. Display and ExpandToBox3d both look the id up in the
 * environment's IsoCoordinateTable and turn the stored offset into a position through the
 * equipment's GetIsoCoordinatePosition. Both stop early if any step yields nothing. The point is
 * expressed in the frame of the machining chain's anchor returned by GetAnchor.
 */
using Hi.Disp;
using Hi.Disp.Flag;
using Hi.Geom;
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.Numerical;

namespace HiNC_2025_win_desktop.Disp {
    public class IsoCoordinateEntryDisplayee : IAnchoredDisplayee {
        public Func<HardNcEnv?>? NcEnvFunc { get; set; }
        public Func<IMachiningEquipment?>? MillingEquipmentFunc { get; set; }

        private HardNcEnv? NcEnv => NcEnvFunc?.Invoke();
        /// <summary>
        /// Changing this switches which table entry is drawn and which caption is used on the next
        /// call.
        /// </summary>
        public string IsoCoordinateId { get; set; } = "G54";

        public IsoCoordinateEntryDisplayee(
            Func<HardNcEnv?> ncEnvFunc,
            Func<IMachiningEquipment?> millingEquipmentSource) {
            this.NcEnvFunc = ncEnvFunc;
            this.MillingEquipmentFunc = millingEquipmentSource;
        }

        #region IAnchoredDisplayee member
        public void Display(Bind bind) {
            HardNcEnv? isoNcEnv = NcEnv;
            if (isoNcEnv == null) return;

            // A missing table, a missing id or a null entry all end the call with nothing drawn.
            if (!(isoNcEnv.IsoCoordinateTable?.TryGetValue(IsoCoordinateId, out Vec3d o) ?? false) || o == null) return;

            string text = IsoCoordinateId ?? "";
            // As in ExpandToBox3d, nothing is drawn without a world origin.
            Vec3d? worldOrigin = MillingEquipmentFunc?.Invoke()?.GetIsoCoordinatePosition(o);
            if (worldOrigin == null) return;

            bind.ModelMatStack.Push();
            bind.ModelMatStack.Trans(worldOrigin);
            CoordinateDrawing.Display(bind, text);
            bind.ModelMatStack.Pop();
        }

        public void ExpandToBox3d(Box3d dst) {
            HardNcEnv? isoNcEnv = NcEnv;
            if (isoNcEnv == null) return;

            if (!(isoNcEnv.IsoCoordinateTable?.TryGetValue(IsoCoordinateId, out Vec3d o) ?? false) || o == null) return;

            Vec3d? worldOrigin = MillingEquipmentFunc?.Invoke()?.GetIsoCoordinatePosition(o);
            if (worldOrigin == null) return;

            dst.Expand(worldOrigin);
        }

        public Anchor? GetAnchor() {
            Func<IMachiningEquipment?>? mef = MillingEquipmentFunc;
            if (mef == null) return null;
            IMachiningEquipment? me = mef?.Invoke();
            if (me == null) return null;
            IMachiningChain? mc = me.GetMachiningChain();
            if (mc == null) return null;
            return mc.GetAnchor();
        }

        #endregion
    }
}
