// Stand-in for the engine's Hi.NcMech.Workpieces types: plain data; see README.md.
namespace Hi.NcMech.Workpieces
{
    public class WorkpieceEditorDisplayee
    {
    }
}
