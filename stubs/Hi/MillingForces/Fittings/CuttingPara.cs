// Stand-in for the engine's cutting parameter (Hi.MillingForces.Fittings): no force model.
namespace Hi.MillingForces.Fittings
{
    public interface ICuttingPara
    {
    }
}
