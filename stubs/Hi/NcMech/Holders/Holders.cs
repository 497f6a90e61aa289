// Stand-in for the engine's Hi.NcMech.Holders types: plain data; see README.md.
namespace Hi.NcMech.Holders
{
    public class CylindroidHolder
    {
    }

    public class FreeformHolder
    {
    }

    public interface IHolder
    {
    }
}
