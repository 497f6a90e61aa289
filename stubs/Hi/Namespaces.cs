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

namespace Hi.NcMech.Solids
{
    internal static class NamespaceMarker { }
}

namespace Hi.HiNcKits
{
    internal static class NamespaceMarker { }
}
