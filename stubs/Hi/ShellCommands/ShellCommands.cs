// Stand-in for the engine's Hi.ShellCommands types: plain data; see README.md.
namespace Hi.ShellCommands
{
    public class EnablingWrapper
    {
    }

    public interface IShellCommand
    {
    }

    public class ListCommand
    {
    }

    public class ScriptCommand
    {
    }

    public class NcCodeCommand
    {
    }
}
