/*
 * Renders a whole machining project in one pass: screen-fixed legend bars first, then the
 * equipment assembly together with a list of anchored displayees chosen by RenderingFlagBitArray.
 * GetAnchoredDisplayeeList and GetRootAnchor turn the flags into what is drawn and the anchor it
 * hangs from. Display and ExpandToBox3d pass that same pair to the assembly, so drawing and bounds
 * agree. Project, environment and equipment are read from LocalProjectService on each call, and
 * the two coordinate-marker displayees are built lazily and then reused.
 */
using Hi.Coloring;
using Hi.Common;
using Hi.Disp;
using Hi.Disp.Flag;
using Hi.Geom;
using Hi.Mech.Topo;
using Hi.MachiningProcs;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.NcMech.Solids;
using Hi.NcMech.Workpieces;
using Hi.Numerical;
using System.Collections;

namespace HiNC_2025_win_desktop.Disp {
    public class MachiningProjectDisplayee : IDisplayee, IExpandToBox3d, IGetAnchor, IGetTopoIndex {
        private IsoCoordinateEntryDisplayee? isoCoordinateEntryDisplayee;

        private HeidenhainCoordinateEntryDisplayee? heidenhainCoordinateEntryDisplayee;


        public MachiningProject? MachiningProject => LocalProjectService.MachiningProject;
        public LocalProjectService LocalProjectService { get; set; }

        /// <summary>
        /// The defaults turn on the caption, workpiece, exclusive fixture and camera axis;
        /// Equipment stays off, so with these defaults GetRootAnchor returns the workpiece's
        /// anchor.
        /// </summary>
        public BitArray RenderingFlagBitArray { get; set; } = new BitArray(EnumUtil.GetEnumBitArrayCap<RenderingFlag>()) {
            [(int)RenderingFlag.DisplayCaption] = true,
            [(int)RenderingFlag.Workpiece] = true,
            [(int)RenderingFlag.ExclusiveFixture] = true,
            [(int)RenderingFlag.CameraAxis] = true,
        };

        public MachiningProjectDisplayee(LocalProjectService localProjectService) {
            LocalProjectService = localProjectService;
        }

        /// <summary>
        /// Created on first access; the lambdas re-read the project's NcEnv and the service's
        /// equipment each time the marker is used, so the cached instance keeps up when those
        /// change.
        /// </summary>
        public IsoCoordinateEntryDisplayee IsoCoordinateEntryDisplayee =>
            isoCoordinateEntryDisplayee ??= new IsoCoordinateEntryDisplayee(() => MachiningProject!.NcEnv, () => this.LocalProjectService.MachiningEquipment);
        public HeidenhainCoordinateEntryDisplayee HeidenhainCoordinateEntryDisplayee =>
            heidenhainCoordinateEntryDisplayee ??= new HeidenhainCoordinateEntryDisplayee(() => MachiningProject!.NcEnv, () => this.LocalProjectService.MachiningEquipment);

        /// <summary>
        /// Returns an empty list when there is no project; otherwise each enabled flag contributes
        /// its displayees in a fixed order.
        /// </summary>
        private List<IAnchoredDisplayee> GetAnchoredDisplayeeList() {
            List<IAnchoredDisplayee> result = [];

            MachiningProject? mp = MachiningProject;
            if (mp == null) return result;

            LocalProjectService lps = LocalProjectService;
            HardNcEnv? ncEnv = mp.NcEnv;
            MachiningEquipment? me = lps.MachiningEquipment;
            Workpiece? w = me?.Workpiece;

            if (RenderingFlagBitArray[(int)RenderingFlag.CameraAxis]) {
                // The CL strip is kept alive for display and hung on the workpiece's program-zero
                // anchor, which is null when there is no workpiece.
                lps.ClStrip.IsKeepingDispAlive = true;
                result.Add(new AnchoredDisplayee(w?.ProgramZeroAnchor, lps.ClStrip));
            }

            if (RenderingFlagBitArray[(int)RenderingFlag.Equipment]) {
                if (me != null) {
                    List<IAnchoredDisplayee> equipmentDisplayees = me.GetAnchoredDisplayeeList() ?? [];

                    // Gathers every anchor under the workpiece, tool and fixture assemblies so
                    // that equipment displayees hanging there are dropped; those pieces appear
                    // only through their own flags below.
                    List<Anchor> exclusiveAnchorList = [];
                    exclusiveAnchorList.AddRange(w?.Asmb.DescendantAnchors() ?? Array.Empty<Anchor>());
                    exclusiveAnchorList.AddRange(me.MachiningTool?.GetAsmb().DescendantAnchors() ?? Array.Empty<Anchor>());
                    exclusiveAnchorList.AddRange(me.Fixture?.Asmb.DescendantAnchors() ?? Array.Empty<Anchor>());

                    HashSet<Anchor> exclusiveAnchorSet = new HashSet<Anchor>(exclusiveAnchorList);

                    result.AddRange(equipmentDisplayees.Where(ad => !exclusiveAnchorSet.Contains(ad.GetAnchor())));
                }
            }

            if (RenderingFlagBitArray[(int)RenderingFlag.Workpiece]) {
                if (w != null) {
                    result.AddRange(lps.WorkpieceService.GetAnchoredDisplayeeList());
                }
            }

            if (RenderingFlagBitArray[(int)RenderingFlag.ExclusiveMachiningTool]) {
                if (me?.MachiningTool != null) {
                    result.Add(new AnchoredDisplayee(me.MachiningTool?.GetAnchor(), me.MachiningTool));
                }
            }
            if (RenderingFlagBitArray[(int)RenderingFlag.ExclusiveFixture]) {
                if (me?.Fixture != null) {
                    result.Add(new AnchoredDisplayee(me.Fixture?.GeomAnchor, me.Fixture));
                }
            }
            if (RenderingFlagBitArray[(int)RenderingFlag.ProgramZeroAnchor]) {
                if (w != null) {
                    result.Add(w.ProgramZeroAnchor);
                }
            }
            if (RenderingFlagBitArray[(int)RenderingFlag.IsoCoordinate]) {
                result.Add(IsoCoordinateEntryDisplayee);
            }

            if (RenderingFlagBitArray[(int)RenderingFlag.HeidenhainCoordinate]) {
                // A project without an environment shows no Heidenhain marker.
                if (ncEnv?.CncBrand == CncBrand.HH)
                    result.Add(HeidenhainCoordinateEntryDisplayee);
            }

            return result;
        }

        /// <summary>
        /// Picks the root by priority: Equipment, then Workpiece, then ExclusiveFixture, then
        /// ExclusiveMachiningTool, returning null when none is on; for example, with Workpiece and
        /// ExclusiveFixture both on, the workpiece's anchor wins.
        /// </summary>
        internal static Anchor? GetRootAnchor(LocalProjectService? localProjectService, BitArray renderingFlagBitArray) {
            MachiningEquipment? me = localProjectService?.MachiningEquipment;

            if (renderingFlagBitArray[(int)RenderingFlag.Equipment]) {
                return me?.GetAnchor();
            } else if (renderingFlagBitArray[(int)RenderingFlag.Workpiece]) {
                return me?.Workpiece?.GetAnchor();
            } else if (renderingFlagBitArray[(int)RenderingFlag.ExclusiveFixture]) {
                return me?.Fixture?.GetAnchor();
            } else if (renderingFlagBitArray[(int)RenderingFlag.ExclusiveMachiningTool]) {
                return me?.MachiningTool?.GetAnchor();
            } else return null;
        }

        public Anchor? GetAnchor() {
            return GetRootAnchor(LocalProjectService, RenderingFlagBitArray);
        }

        public void Display(Bind bind) {
            // A pending refresh of the CL strip drawing runs here only when the workpiece is shown
            // without the camera axis, the case in which the strip is absent from the anchored
            // list.
            if (RenderingFlagBitArray[(int)RenderingFlag.Workpiece] && !RenderingFlagBitArray[(int)RenderingFlag.CameraAxis]) {
                if (LocalProjectService?.ClStrip.CallRefreshDrawing ?? false) {
                    LocalProjectService?.ClStrip.RefreshDrawingInRendering();
                }
            }

            // Legend bars are stacked along y from 0, each shifting the next by its own height;
            // with caption and iso scale on, the dimension bar sits at 0 and the color scale at
            // DimensionBar.OffsetH.
            bind.PushCoveringPixelMode();
            double y = 0;

            if (RenderingFlagBitArray[(int)RenderingFlag.DisplayCaption]) {
                bind.ModelMatStack.Push();
                bind.ModelMatStack.Trans(0, y, 0);
                DimensionBar.Display(bind, "mm");
                bind.ModelMatStack.Pop();

                y += DimensionBar.OffsetH;
            }

            if (RenderingFlagBitArray[(int)RenderingFlag.IsoScale]) {
                // The iso scale appears only when the selected color guide supplies a range color
                // rule; otherwise it takes no space in the stack.
                IGetRangeColorRule? rangeColorRuleGetter = MachiningProject?.MillingGuide?.DictionaryColorGuide?.SelectedColorGuide as IGetRangeColorRule;
                if (rangeColorRuleGetter != null) {
                    RangeColorRule? rangeColorRule = rangeColorRuleGetter.GetRangeColorRule();
                    if (rangeColorRule != null) {
                        bind.ModelMatStack.Push();
                        bind.ModelMatStack.Trans(0, y, 0);
                        ColorScaleBar.Display(bind, rangeColorRule.Floor, rangeColorRule.Ceiling, rangeColorRule.GetRgb, "L.");
                        bind.ModelMatStack.Pop();

                        y += ColorScaleBar.OffsetH;
                    }
                }
            }

            // The difference scale, labeled Df., stacks after whatever bars were already drawn.
            if (LocalProjectService?.WorkpieceService?.HasDiff == true) {
                bind.ModelMatStack.Push();
                bind.ModelMatStack.Trans(0, y, 0);
                RangeColorRule range = LocalProjectService.WorkpieceService.DiffRangeColorRule;
                ColorScaleBar.Display(bind, range.Floor, range.Ceiling, range.GetRgb, "Df.");
                bind.ModelMatStack.Pop();

                y += ColorScaleBar.OffsetH;
            }

            // Closes the covering-pixel mode opened above so the assembly is drawn outside it;
            // each Push in this method is paired with a Pop.
            bind.PopCoveringPixelMode();

            bind.PushColorByRgb(1, 1, 1);

            var equipment = LocalProjectService?.MachiningEquipment;
            // While the scope is open, the equipment's IsCollisionRed predicate is supplied for
            // the drawing inside it; with no equipment a null predicate is passed.
            using (CollisionRedScope.Enter(equipment == null ? null : new Func<object, bool>(equipment.IsCollisionRed))) {
                if (equipment != null) {
                    Asmb? nc = equipment.GetAsmb();
                    if (nc != null)
                        nc.Display(bind, GetAnchor(), GetAnchoredDisplayeeList().ToArray());
                }
            }
            bind.PopColor();
        }

        public void ExpandToBox3d(Box3d dst) {
            LocalProjectService? lps = LocalProjectService;
            if (lps == null) return;

            MachiningEquipment? me = lps.MachiningEquipment;
            if (me == null) return;

            Asmb? nc = me.GetAsmb();
            if (nc == null) return;

            // Uses the same root anchor and displayee list as Display, so the box matches what is
            // drawn; building the list also marks the CL strip as kept alive when CameraAxis is
            // on.
            nc.ExpandToBox3d(dst, GetAnchor(), GetAnchoredDisplayeeList().ToArray());
        }
    }
}
