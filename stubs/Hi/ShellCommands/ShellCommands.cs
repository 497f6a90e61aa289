// Stand-in for the engine's Hi.ShellCommands types: plain data; see README.md. The commands keep
// what the mission editor gives them; nothing runs them.
using Hi.Numerical.MachiningMotionResolutionUtils;

namespace Hi.ShellCommands
{
    public interface IShellCommand
    {
    }

    /// <summary>A command whose list entry shows a title of its own.</summary>
    public interface ITitleCommand
    {
        string GetCommandTitle();
    }

    /// <summary>One entry of a <see cref="ListCommand"/>: the command it holds.</summary>
    public class EnablingWrapper
    {
        public IShellCommand Command { get; }

        public EnablingWrapper(IShellCommand command)
        {
            Command = command;
        }
    }

    public class ListCommand : IShellCommand
    {
        public List<EnablingWrapper> CommandEntryList { get; } = new List<EnablingWrapper>();
    }

    public class ScriptCommand : IShellCommand, ITitleCommand
    {
        public string Title { get; set; }
        public string Script { get; set; }

        public string GetCommandTitle() => string.IsNullOrEmpty(Title) ? nameof(ScriptCommand) : Title;
    }

    public class NcCodeCommand : IShellCommand, ITitleCommand
    {
        public string NcCode { get; set; }

        /// <summary>The first line of the code, or the type name while there is none.</summary>
        public string GetCommandTitle()
        {
            string firstLine = NcCode?.Split('\n')[0].Trim();
            return string.IsNullOrEmpty(firstLine) ? nameof(NcCodeCommand) : firstLine;
        }
    }

    public class NcFileCommand : IShellCommand, ITitleCommand
    {
        /// <summary>The NC file, relative to the project's base directory or absolute.</summary>
        public string NcFile { get; set; }

        public string GetCommandTitle() => string.IsNullOrEmpty(NcFile) ? nameof(NcFileCommand) : NcFile;
    }

    public class PreSettingCommand : IShellCommand
    {
        public bool EnableReadRuntimeGeom { get; set; }
        /// <summary>Relative to the project's base directory, or absolute.</summary>
        public string RuntimeGeomFile { get; set; }
        public IMachiningMotionResolution MachiningMotionResolution { get; set; } = new FeedPerCycleMachiningMotionResolution();
    }

    public class NcOptOptionCommand : IShellCommand
    {
    }

    public class PostExecutionCommand : IShellCommand
    {
        public bool EnableWriteStepFiles { get; set; }
        public bool EnableWriteShotFiles { get; set; }
        public bool EnableOptimizeToFiles { get; set; }
        public bool EnableGeomDiff { get; set; }
        public bool EnableWriteRuntimeGeom { get; set; }
    }
}
