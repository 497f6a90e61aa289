using Hi.Disp.Flag;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.MachiningProcs;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;
using HiNC_2025_win_desktop.Disp;
using Xunit;

namespace Tests;

public class SceneTests
{
    [Fact]
    public void RootAnchorFollowsTheFlagPriority()
    {
        var equipment = new MachiningEquipment { Workpiece = new Workpiece(), Fixture = new Fixture(), MachiningTool = new MachiningTool() };
        var displayee = new MachiningProjectDisplayee(new LocalProjectService { MachiningEquipment = equipment });
        var flags = displayee.RenderingFlagBitArray;
        flags.SetAll(false);

        Assert.Null(displayee.GetAnchor());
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
