// Stand-in for the engine's project types (Hi.MachiningProcs): a plain project holder; no
// simulation runs and no engine file format is rebuilt.
using System.Xml.Linq;
using Hi.Coloring;
using Hi.Common.XmlUtils;
using Hi.CutterLocations.ClStrips;
using Hi.Disp;
using Hi.Machining;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.MachiningSteps;
using Hi.Mech;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;
using Hi.Numerical;
using Hi.ShellCommands;

namespace Hi.MachiningProcs
{
    /// <summary>Plays the project's steps; the stand-in has none to play.</summary>
    public class PacePlayer
    {
        public void Start() { }
        public void Wait() { }
    }

    /// <summary>The simulated steps of a run; the stand-in simulates none.</summary>
    public class RuntimeApi
    {
        private readonly List<MachiningStep> steps = new List<MachiningStep>();

        public int StepCount => steps.Count;
        public MachiningStep GetMillingStep(int index) => steps[index];
        public void OptimizeToFiles(string pathPattern) { }
    }

    public class MillingGuide
    {
        public DictionaryColorGuide DictionaryColorGuide { get; set; } = new DictionaryColorGuide();
    }

    /// <summary>
    /// A project and the parts the windows edit. It saves as a plain element of its own, not in
    /// the engine's file format.
    /// </summary>
    public class MachiningProject : IMakeXmlSource
    {
        [field: NonSerialized]
        public string BaseDirectory { get; set; }
        public MachiningEquipment MachiningEquipment { get; set; } = new MachiningEquipment
        {
            MachiningChain = new MachiningChain(),
            Fixture = new Fixture(),
            Workpiece = new Workpiece(),
            MachiningTool = new MachiningTool(),
        };
        public MachiningToolHouse MachiningToolHouse { get; set; } = new MachiningToolHouse();
        public IShellCommand PlayerCommand { get; set; } = new ListCommand();
        public HardNcEnv NcEnv { get; set; } = new HardNcEnv();
        [field: NonSerialized]
        public MillingGuide MillingGuide { get; set; } = new MillingGuide();
        public DictionaryColorGuide DictionaryColorGuide => MillingGuide.DictionaryColorGuide;
        [field: NonSerialized]
        public PacePlayer PacePlayer { get; } = new PacePlayer();
        [field: NonSerialized]
        public RuntimeApi RuntimeApi { get; } = new RuntimeApi();

        /// <summary>Writes the equipment, tool house, NC environment and player command.</summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => PlainXml.Write(this);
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
        /// <summary>The context the service was created on (the UI thread's); project changes are
        /// raised there, or on the calling thread when there is none.</summary>
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        public MachiningProject MachiningProject { get; set; }
        public string MachiningProjectPath { get; set; }
        public MachiningEquipment MachiningEquipment => MachiningProject?.MachiningEquipment;
        public Fixture Fixture { get => MachiningEquipment?.Fixture; set => MachiningEquipment.Fixture = value; }
        public Workpiece Workpiece { get => MachiningEquipment?.Workpiece; set => MachiningEquipment.Workpiece = value; }
        public IMachiningChain MachiningChain { get => MachiningEquipment?.MachiningChain; set => MachiningEquipment.MachiningChain = value; }
        public MachiningToolHouse MachiningToolHouse => MachiningProject?.MachiningToolHouse;
        public ClStrip ClStrip { get; } = new ClStrip();
        public WorkpieceService WorkpieceService { get; } = new WorkpieceService();
        public PacePlayer PacePlayer => MachiningProject?.PacePlayer;

        public event MachiningProjectChangedHandler MachiningProjectChanged;

        /// <summary>Opens a new project with empty parts and saves it at the path.</summary>
        public void NewProject(string projectPath)
        {
            SetProject(new MachiningProject(), projectPath);
            SaveProject();
        }

        public void LoadProject(string projectPath)
        {
            string fullPath = Path.GetFullPath(projectPath);
            SetProject(XFactory.GenByFile<MachiningProject>(Path.GetDirectoryName(fullPath), Path.GetFileName(fullPath), null), projectPath);
        }

        public void SaveProject()
        {
            XmlUtil.MakeXmlSourceToFile(MachiningProject, MachiningProjectPath);
        }

        public void SaveAsProject(string projectPath)
        {
            MachiningProjectPath = projectPath;
            MachiningProject.BaseDirectory = Path.GetDirectoryName(Path.GetFullPath(projectPath));
            SaveProject();
        }

        private void SetProject(MachiningProject project, string projectPath)
        {
            project.BaseDirectory = Path.GetDirectoryName(Path.GetFullPath(projectPath));
            MachiningProject = project;
            MachiningProjectPath = projectPath;
            if (context == null)
                MachiningProjectChanged?.Invoke(project, projectPath);
            else
                context.Send(_ => MachiningProjectChanged?.Invoke(project, projectPath), null);
        }
    }
}
