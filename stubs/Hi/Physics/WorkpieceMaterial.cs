// Stand-in for the engine's workpiece material (Hi.Physics): plain data.
namespace Hi.Physics
{
    public class WorkpieceMaterial
    {
        public string Name { get; set; }
        public string Note { get; set; }
    }
}
