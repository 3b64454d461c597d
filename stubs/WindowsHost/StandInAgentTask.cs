// Stand-in for the agent's logon task in the Windows task scheduler (\EVRAFEN Agent): the
// registered task is kept in agent-task.json of the stand-in folder.
using System.Security;
using System.Xml.Linq;
using EvraFen.Core.Abstractions;

namespace EvraFen.WindowsHost;

/// <summary>
/// The agent binary is the one beside this program, protected only when it lies under Program
/// Files, as on Windows; registering refuses an unprotected binary.
/// </summary>
public sealed class StandInAgentTask : IAgentTask
{
    private const string File = "agent-task.json";
    private static readonly XNamespace Task = "http://schemas.microsoft.com/windows/2004/02/mit/task";
    private readonly StandInFolder _folder;

    public StandInAgentTask(StandInFolder folder, string executable)
    {
        _folder = folder;
        if (System.IO.File.Exists(executable))
        {
            var full = Path.GetFullPath(executable);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            Executable = new AgentExecutable(full,
                programFiles.Length > 0 && full.StartsWith(Path.TrimEndingDirectorySeparator(programFiles) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }
    }

    public AgentExecutable? Executable { get; }

    public AgentTaskInfo? Read() => _folder.Read<AgentTaskInfo>(File);

    public void Register(string userSid)
    {
        var exe = Executable ?? throw new InvalidOperationException("EvraFen.exe was not found next to this program.");
        if (!exe.Protected)
            throw new InvalidOperationException($"Refused: {exe.Path} is outside Program Files.");

        Restore($"""
            <Task version="1.2" xmlns="{Task}">
              <Principals><Principal id="Author"><UserId>{SecurityElement.Escape(userSid)}</UserId></Principal></Principals>
              <Actions Context="Author"><Exec><Command>{SecurityElement.Escape(exe.Path)}</Command><Arguments>--agent</Arguments></Exec></Actions>
            </Task>
            """);
    }

    /// <summary>Registers the task the XML defines, as the scheduler would read it back.</summary>
    public void Restore(string xml)
    {
        var task = XDocument.Parse(xml).Root!;
        var exec = task.Element(Task + "Actions")?.Element(Task + "Exec");
        _folder.Write(File, new AgentTaskInfo(
            exec?.Element(Task + "Command")?.Value ?? string.Empty,
            exec?.Element(Task + "Arguments")?.Value ?? string.Empty,
            task.Element(Task + "Principals")?.Element(Task + "Principal")?.Element(Task + "UserId")?.Value ?? string.Empty,
            xml));
    }

    public void Delete()
    {
        if (!System.IO.File.Exists(_folder.File(File)))
            throw new InvalidOperationException("The agent task is not registered.");
        System.IO.File.Delete(_folder.File(File));
    }
}
