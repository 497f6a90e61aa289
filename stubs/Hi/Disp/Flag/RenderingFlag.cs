// Stand-in for the engine's rendering flags (Hi.Disp.Flag). Each value is the flag's bit index in
// a displayee's rendering flag bit array.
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
