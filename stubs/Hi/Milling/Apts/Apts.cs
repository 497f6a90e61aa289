// Stand-in for the engine's Hi.Milling.Apts types: plain data; see README.md.
namespace Hi.Milling.Apts
{
    public class AptProfile
    {
    }

    public interface IAptBased
    {
    }
}
