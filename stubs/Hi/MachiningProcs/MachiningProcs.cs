// Stand-in for the engine's project types (Hi.MachiningProcs): a plain project holder; no
// simulation runs and no engine file format is rebuilt.
using Hi.Coloring;
using Hi.CutterLocations.ClStrips;
using Hi.Disp;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.MachiningSteps;
using Hi.Numerical;

namespace Hi.MachiningProcs
{
    /// <summary>Plays the project's steps; the stand-in has none to play.</summary>
    public class PacePlayer
    {
        public void Start() { }
        public void Wait() { }
    }

    /// <summary>The simulated steps of a run; the stand-in holds those it is given.</summary>
    public class RuntimeApi
    {
        public List<MachiningStep> Steps { get; } = new List<MachiningStep>();
        public int StepCount => Steps.Count;
        public MachiningStep GetMillingStep(int index) => Steps[index];
        public void OptimizeToFiles(string pathPattern) { }
    }

    public class MillingGuide
    {
        public DictionaryColorGuide DictionaryColorGuide { get; set; } = new DictionaryColorGuide();
    }

    public class MachiningProject
    {
        public HardNcEnv NcEnv { get; set; } = new HardNcEnv();
        public MillingGuide MillingGuide { get; set; } = new MillingGuide();
        public DictionaryColorGuide DictionaryColorGuide => MillingGuide.DictionaryColorGuide;
        public PacePlayer PacePlayer { get; } = new PacePlayer();
        public RuntimeApi RuntimeApi { get; } = new RuntimeApi();
    }

    /// <summary>The workpiece's runtime geometry and its difference to the target.</summary>
    public class WorkpieceService
    {
        public bool HasDiff { get; set; }
        public RangeColorRule DiffRangeColorRule { get; set; } = new RangeColorRule();
        public List<IAnchoredDisplayee> GetAnchoredDisplayeeList() => new List<IAnchoredDisplayee>();
    }

    public delegate void MachiningProjectChangedHandler(MachiningProject project, string projectPath);

    /// <summary>Holds the open project and its parts.</summary>
    public class LocalProjectService
    {
        public MachiningProject MachiningProject { get; set; }
        public MachiningEquipment MachiningEquipment { get; set; }
        public ClStrip ClStrip { get; } = new ClStrip();
        public WorkpieceService WorkpieceService { get; } = new WorkpieceService();
        public PacePlayer PacePlayer => MachiningProject?.PacePlayer;

        public event MachiningProjectChangedHandler MachiningProjectChanged;
    }
}
