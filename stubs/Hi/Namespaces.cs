// Stand-in for engine namespaces that the program imports but takes no type from: each holds an
// internal marker so that its using resolves.
namespace HiMech.Mechanism
{
    internal static class NamespaceMarker { }
}

namespace HiMech.MechCom
{
    internal static class NamespaceMarker { }
}

namespace HiCbtr.Common
{
    internal static class NamespaceMarker { }
}

namespace HiNcKits.HiPriRegs.Scripting
{
    internal static class NamespaceMarker { }
}

namespace HiNcKits.HiPriRegs.SinCalibs
{
    internal static class NamespaceMarker { }
}

namespace HiNcKits.HiPriRegs.SinControls
{
    internal static class NamespaceMarker { }
}

namespace HiNcKits.HiPriRegs.Toolpaths
{
    internal static class NamespaceMarker { }
}

namespace HiNcSimulation.HiPriRegs.MechanismVisualizations
{
    internal static class NamespaceMarker { }
}

namespace HiNcSimulation.HiPriRegs.SimulationMachinings
{
    internal static class NamespaceMarker { }
}

namespace HiNcSimulation.HiPriRegs.SimulationTasks
{
    internal static class NamespaceMarker { }
}

namespace HiNcSimulation.HiPriRegs.TwoDRenderings
{
    internal static class NamespaceMarker { }
}

namespace Hi.CoreRegistrations
{
    internal static class NamespaceMarker { }
}

namespace Hi.Geom.CuttingTools
{
    internal static class NamespaceMarker { }
}

namespace Hi.Common.DataTypes
{
    internal static class NamespaceMarker { }
}

namespace Hi.HiPhyTools
{
    internal static class NamespaceMarker { }
}

namespace Hi.Common.InvokeUtils
{
    internal static class NamespaceMarker { }
}

namespace Hi.Kernels.ForceUtils
{
    internal static class NamespaceMarker { }
}

namespace Hi.MachiningSteps.Kits
{
    internal static class NamespaceMarker { }
}

namespace Hi.Common.Logging
{
    internal static class NamespaceMarker { }
}

namespace Hi.NcMech.Machinings
{
    internal static class NamespaceMarker { }
}

namespace Hi.Mech.Mechs
{
    internal static class NamespaceMarker { }
}

namespace Hi.Motion.MotionUtilities
{
    internal static class NamespaceMarker { }
}

namespace Hi.NaviKits
{
    internal static class NamespaceMarker { }
}

namespace Hi.UniNc
{
    internal static class NamespaceMarker { }
}


namespace Hi.Milling.Workpieces
{
    internal static class NamespaceMarker { }
}

namespace Hi.Milling.MillingToolPresets
{
    internal static class NamespaceMarker { }
}

namespace Hi.Milling.MillingMachines
{
    internal static class NamespaceMarker { }
}

namespace Hi.Milling.Cutters.QuickCutters
{
    internal static class NamespaceMarker { }
}
