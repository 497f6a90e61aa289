/*
 * Checks that the two coordinate-entry displayees grow a box by their work offset only when one
 * applies: the ISO entry by the table offset of its selected id, and the Heidenhain entry by its
 * cycle shift when the brand is HH. Both read the environment through a getter lambda, so later
 * edits to env are seen on the next call.
 */
using Hi.Geom;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.Numerical;
using Hi.Numerical.NcArgs;
using HiNC_2025_win_desktop.Disp;
using Xunit;

namespace Tests;

public class CoordinateEntryTests
{
    private static readonly MachiningEquipment Equipment = new();

    [Fact]
    public void IsoEntryBoundsTheSelectedWorkOffsetOnly()
    {
        var env = new HardNcEnv { IsoCoordinateTable = { ["G54"] = new Vec3d(1, 2, 3) } };
        var entry = new IsoCoordinateEntryDisplayee(() => env, () => Equipment);

        var box = new Box3d();
        entry.ExpandToBox3d(box);
        // With no id set, the entry already bounds the G54 offset.
        Assert.Equal((1, 2, 3), (box.Max.X, box.Max.Y, box.Max.Z));

        entry.IsoCoordinateId = "G54.1";
        var untouched = new Box3d();
        entry.ExpandToBox3d(untouched);
        // A new Box3d keeps Min at positive infinity until a point is added, so G54.1, absent from
        // the table, added nothing.
        Assert.True(double.IsPositiveInfinity(untouched.Min.X));
    }

    [Fact]
    public void HeidenhainEntryNeedsTheBrandAndAnOffset()
    {
        var env = new HardNcEnv { CncBrand = CncBrand.Iso };
        var entry = new HeidenhainCoordinateEntryDisplayee(() => env, () => Equipment)
        {
            HeidenhainCycleDef7Arg = new HeidenhainCycleDef7Arg { Shift = new Vec3d(4, 5, 6) },
        };

        var box = new Box3d();
        entry.ExpandToBox3d(box);
        Assert.True(double.IsPositiveInfinity(box.Min.X));

        env.CncBrand = CncBrand.HH;
        // The box was left empty under Iso, so its Max now equals the shift alone.
        entry.ExpandToBox3d(box);
        Assert.Equal((4, 5, 6), (box.Max.X, box.Max.Y, box.Max.Z));

        entry.HeidenhainCycleDef7Arg = null;
        var noOffset = new Box3d();
        entry.ExpandToBox3d(noOffset);
        Assert.True(double.IsPositiveInfinity(noOffset.Min.X));
    }
}
