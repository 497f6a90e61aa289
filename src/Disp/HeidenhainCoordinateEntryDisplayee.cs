/*
 * Draws a labeled coordinate marker for a Heidenhain datum setting and reports its point for
 * bounding boxes, acting only when the environment's brand is HH. Display and ExpandToBox3d apply
 * the same gates and compute the same point. That point is the offset from
 * NcFlagUtil.GetHeidenhainCoordinateOffset for the Q339 value and the cycle 7 argument, minus the
 * machine position at table-buckle zero. GetAnchor places that point in the frame of the machining
 * chain's table buckle. Both source functions are called on every use, so the marker follows
 * whatever environment and equipment they return at that moment.
 */
using Hi.Disp;
using Hi.Disp.Flag;
using Hi.Geom;
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.Numerical;
using Hi.Numerical.NcArgs;

namespace HiNC_2025_win_desktop.Disp {
    /// <summary>
    /// 海德汉数控的坐标系设定 如预设点原点、直线偏移等。<br/>
    /// 目前的实作为纯离线检视。不有任何与海德汉控制器数据互动的实作。
    /// </summary>
    public class HeidenhainCoordinateEntryDisplayee : IAnchoredDisplayee {
        public Func<HardNcEnv?>? NcEnvFunc { get; set; }
        public Func<IMachiningEquipment?>? MillingEquipmentFunc { get; set; }

        private HardNcEnv? NcEnv => NcEnvFunc?.Invoke();
        /// <summary>
        /// Zero counts as no datum preset; when it is zero and HeidenhainCycleDef7Arg is null,
        /// nothing is drawn or bounded.
        /// </summary>
        public int HeidenhainCycleDef247Q339 { get; set; }
        public HeidenhainCycleDef7Arg? HeidenhainCycleDef7Arg { get; set; }
        public bool ShowHeidenhainDatumPreset { get; set; } = true;
        public bool ShowHeidenhainDatumShift { get; set; } = true;

        public HeidenhainCoordinateEntryDisplayee(
            Func<HardNcEnv?> ncEnvFunc,
            Func<IMachiningEquipment?> millingEquipmentSource) {
            this.NcEnvFunc = ncEnvFunc;
            this.MillingEquipmentFunc = millingEquipmentSource;
        }

        #region IAnchoredDisplayee member
        public void Display(Bind bind) {
            HardNcEnv? heidenhainNcEnv = NcEnv;
            if (heidenhainNcEnv == null || heidenhainNcEnv.CncBrand != CncBrand.HH) return;

            Vec3d? mp = MillingEquipmentFunc?.Invoke()?.GetMachinePositionAtTableBuckleZero();
            if (mp == null) return;

            if (HeidenhainCycleDef247Q339 == 0 && HeidenhainCycleDef7Arg == null) return;
            Vec3d o = NcFlagUtil.GetHeidenhainCoordinateOffset(HeidenhainCycleDef247Q339, HeidenhainCycleDef7Arg, heidenhainNcEnv);

            string? def247Text = null;
            if (HeidenhainCycleDef247Q339 != 0 && ShowHeidenhainDatumPreset)
                def247Text = $"Datum Preset Q339={HeidenhainCycleDef247Q339}";

            string? def7Text = null;
            if (HeidenhainCycleDef7Arg != null && ShowHeidenhainDatumShift)
                def7Text = $"Datum Shift: {HeidenhainCycleDef7Arg?.ToString() ?? "None"}";

            // Joins only the parts that passed their show flags; with both show flags off the
            // marker is still drawn, with an empty caption.
            string text = string.Join(", ", new[] { def247Text, def7Text }.Where(v => v != null));

            bind.ModelMatStack.Push();
            // Example: an offset of (10, 0, 5) and a machine position of (2, 0, 1) move the marker
            // to (8, 0, 4).
            bind.ModelMatStack.Trans(o - mp);
            CoordinateDrawing.Display(bind, text);
            bind.ModelMatStack.Pop();
        }

        public void ExpandToBox3d(Box3d dst) {
            HardNcEnv? heidenhainNcEnv = NcEnv;
            if (heidenhainNcEnv == null || heidenhainNcEnv.CncBrand != CncBrand.HH) return;

            Vec3d? mp = MillingEquipmentFunc?.Invoke()?.GetMachinePositionAtTableBuckleZero();
            if (mp == null) return;

            if (HeidenhainCycleDef247Q339 == 0 && HeidenhainCycleDef7Arg == null) return;
            Vec3d o = NcFlagUtil.GetHeidenhainCoordinateOffset(HeidenhainCycleDef247Q339, HeidenhainCycleDef7Arg, heidenhainNcEnv);

            // This is the same point as the translation in Display, so the box covers the drawn
            // marker's origin.
            dst.Expand(-mp + o);
        }

        /// <summary>
        /// A missing link in equipment, chain or table buckle yields a null anchor rather than an
        /// exception.
        /// </summary>
        public Anchor? GetAnchor() {
            Func<IMachiningEquipment?>? mef = MillingEquipmentFunc;
            if (mef == null) return null;
            IMachiningEquipment? me = mef?.Invoke();
            if (me == null) return null;
            IMachiningChain? mc = me.GetMachiningChain();
            if (mc == null) return null;
            IGetAnchor? tableBuckle = mc.GetTableBuckle();
            if (tableBuckle == null) return null;
            return tableBuckle.GetAnchor();
        }

        #endregion
    }
}
