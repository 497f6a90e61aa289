// Stand-in for the engine's Hi.Machining types: plain data; see README.md.
namespace Hi.Machining
{
    public class FreeformRemover
    {
    }

    public class MachiningToolHouse
    {
    }

    public interface ICutter
    {
    }
}
