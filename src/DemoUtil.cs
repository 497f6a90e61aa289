/*
 * Starts the project's pace playback, then on a background task waits for it to end, sets
 * feed-per-tooth limits on selected milling steps and writes optimized output files.
 */
using Hi.MachiningProcs;
using Hi.NcOpt;

namespace HiNC_2025_win_desktop;

static public class DemoUtil
{
    static public void CustomOptimization(
        LocalProjectService      localProjectService
    )
    {
        localProjectService
            .MachiningProject
            .PacePlayer
            .Start();

        // The returned task is discarded, so this method returns without waiting for the
        // optimization.
        Task.Run(
            () =>
            {
                // 等待走刀结束
                localProjectService
                    .MachiningProject
                    .PacePlayer
                    .Wait();

                var runtimeApi = localProjectService.MachiningProject.RuntimeApi;
                int stepCount = runtimeApi.StepCount;

                for (int i = 0; i < stepCount; i++)
                {
                    var step = runtimeApi.GetMillingStep(i);

                    // Only steps in the second half of each 10-second window are changed: 17250 ms
                    // gives 7250, kept; 12345 ms gives 2345, skipped.
                    if (step.AccumulatedTime.TotalMilliseconds % 10000 < 5000)
                    {
                        continue;
                    }

                    step
                    ?.UpdateNcOptOption(
                        ncOptOption =>
                        {
                            // Min and max get the same value, fixing the feed per tooth: 17250 ms
                            // gives (250 + 1) / 1000 = 0.251 mm.
                            ncOptOption.MinFeedPerTooth_mm =
                                (step.AccumulatedTime.TotalMilliseconds % 1000 + 1) / 1000;
                            ncOptOption.MaxFeedPerTooth_mm =
                                (step.AccumulatedTime.TotalMilliseconds % 1000 + 1) / 1000;
                            
                        });
                }
                 
               runtimeApi.OptimizeToFiles("Output/Opt-[NcName]");
            });


    }
}
