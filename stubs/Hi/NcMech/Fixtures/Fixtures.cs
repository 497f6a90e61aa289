// Stand-in for the engine's Hi.NcMech.Fixtures types: plain data; see README.md.
namespace Hi.NcMech.Fixtures
{
    public class FixtureEditorDisplayee
    {
    }
}
