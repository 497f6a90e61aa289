// Stand-in for the engine's named-object interface (Hi.Common).
namespace Hi.Common
{
    public interface INameNote
    {
        string Name { get; set; }
        string Note { get; set; }
    }
}
