// Stand-in for the engine's Hi.Milling.MillingTools types: plain data; see README.md.
namespace Hi.Milling.MillingTools
{
    public class MillingTool
    {
    }

    public class MillingToolEditorDisplayee
    {
    }
}
