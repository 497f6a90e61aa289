/*
 * Checks which part's anchor the project displayee returns as more rendering flags are switched on
 * over one new project.
 */
using Hi.Disp.Flag;
using Hi.MachiningProcs;
using HiNC_2025_win_desktop.Disp;
using Xunit;

namespace Tests;

public class SceneTests
{
    [Fact]
    public void RootAnchorFollowsTheFlagPriority()
    {
        var service = new LocalProjectService();
        service.NewProject(Path.Combine(Directory.CreateTempSubdirectory("scene").FullName, "p.xml"));
        var equipment = service.MachiningEquipment;
        var displayee = new MachiningProjectDisplayee(service);
        var flags = displayee.RenderingFlagBitArray;
        flags.SetAll(false);

        // With every flag cleared the displayee has no anchor.
        Assert.Null(displayee.GetAnchor());
        // Flags are only added, never cleared, so each assert shows the new flag outranking those
        // already on: Equipment over Workpiece over ExclusiveFixture over ExclusiveMachiningTool.
        flags[(int)RenderingFlag.ExclusiveMachiningTool] = true;
        Assert.Same(equipment.MachiningTool.GetAnchor(), displayee.GetAnchor());
        flags[(int)RenderingFlag.ExclusiveFixture] = true;
        Assert.Same(equipment.Fixture.GetAnchor(), displayee.GetAnchor());
        flags[(int)RenderingFlag.Workpiece] = true;
        Assert.Same(equipment.Workpiece.GetAnchor(), displayee.GetAnchor());
        flags[(int)RenderingFlag.Equipment] = true;
        Assert.Same(equipment.GetAnchor(), displayee.GetAnchor());
    }
}
