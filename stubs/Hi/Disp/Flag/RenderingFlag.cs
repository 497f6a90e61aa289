// Stand-in for the engine's rendering flags (Hi.Disp.Flag). The values are the indices that the
// program's rendering flag submenu uses.
namespace Hi.Disp.Flag
{
    public enum RenderingFlag
    {
        CameraAxis = 0,
        Workpiece = 2,
        ExclusiveMachiningTool = 3,
        ExclusiveFixture = 4,
        Equipment = 5,
        ProgramZeroAnchor = 6,
        IsoCoordinate = 7,
        HeidenhainCoordinate = 8,
        DisplayCaption = 9,
        IsoScale = 10,
    }
}
