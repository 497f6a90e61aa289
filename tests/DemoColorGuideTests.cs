/*
 * Checks the priority the demo colour guide reports for null and for steps with various fields
 * set; where several fields could match, the expected value shows which rule wins.
 */
using Hi.MachiningSteps;
using Sample.Coloring;
using Xunit;

namespace Tests;

public class DemoColorGuideTests
{
    private static double Priority(object? step)
    {
        // Only the priority is compared, so the colour is discarded and null is passed through
        // unchanged.
        new DemoColorGuide().GetRgbWithPriority(step!, out _, out double priority);
        return priority;
    }

    [Fact]
    public void TheFirstMatchingRuleColoursTheStep()
    {
        Assert.Equal(1, Priority(null));
        Assert.Equal(2, Priority(new MachiningStep { CollidedKeyPairs = [], YieldingStressRatio = 2 }));
        Assert.Equal(1.5, Priority(new MachiningStep { ThermalYieldRatio = 2, Feedrate_mmdmin = 30000 }));
        Assert.Equal(0.8, Priority(new MachiningStep { Feedrate_mmdmin = 20000 }));
        Assert.Equal(0.9, Priority(new MachiningStep()));
        Assert.Equal(0.5, Priority(new MachiningStep { IsTouched = true }));
    }
}
