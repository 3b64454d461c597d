/*
 * Manages one logon-triggered scheduled task for the agent through the Task Scheduler COM API,
 * using dynamic late binding. Each operation runs inside WithRoot, which opens a scheduler
 * connection and its root folder, passes the folder to a callback, and releases both afterwards.
 * Register builds the task XML from the agent path and a user SID. Read turns an existing task
 * back into its command, arguments, SID and raw XML. Restore re-registers saved XML, and Delete
 * removes the task.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Windows;

/// <summary>
/// L'agent — <c>\EVRAFEN Agent</c>, déclenché à l'ouverture de session — via le planificateur de tâches
/// (taskschd.dll, par late binding COM : aucun package NuGet tiers).
///
/// Le nom est relatif au dossier racine du planificateur, que chaque opération ouvre avant d'agir.
/// </summary>
public sealed class WindowsAgentTask : IAgentTask
{
    /// <summary>
    /// Trimming the leading backslash leaves a name relative to the root folder each callback
    /// receives.
    /// </summary>
    private static readonly string TaskName = @"\EVRAFEN Agent".TrimStart('\\');

    // Codes HRESULT « introuvable » : fichier, puis chemin.
    private const int FileNotFound = unchecked((int)0x80070002);
    private const int PathNotFound = unchecked((int)0x80070003);

    public WindowsAgentTask(string executable)
    {
        // A null or missing path leaves Executable null, which makes Register throw.
        if (executable is not null && File.Exists(executable))
        {
            string full = Path.GetFullPath(executable);
            Executable = new AgentExecutable(full, IsUnderProgramFiles(full));
        }
    }

    /// L'exécutable de l'agent — <see langword="null"/> s'il est introuvable.
    public AgentExecutable? Executable { get; }

    public AgentTaskInfo? Read() => WithRoot<AgentTaskInfo?>(root =>
    {
        dynamic service = root;

        dynamic task;
        // Only the file-not-found and path-not-found HRESULTs mean "no task" and return null; any
        // other failure propagates.
        try { task = service.GetTask(TaskName); }
        catch (Exception ex) when (IsNotFound(ex)) { return null; }

        try
        {
            dynamic definition = task.Definition;
            string exe = string.Empty, args = string.Empty;
            dynamic actions = definition.Actions;
            // Task Scheduler collections are 1-based, so this inspects only the first action; if
            // it is not an exec action, exe and args stay empty.
            if ((int)actions.Count >= 1)
            {
                dynamic a = actions.Item(1);
                if ((int)a.Type == 0)                  // TASK_ACTION_EXEC
                {
                    exe = (string)a.Path ?? string.Empty;
                    args = (string)a.Arguments ?? string.Empty;
                }
            }

            // The principal may hold a SID or an account name, and ToSid normalises both; an
            // unresolvable account gives a null SID rather than an error.
            string? sid = ToSid((string)definition.Principal.UserId);
            return new AgentTaskInfo(exe, args, sid, (string)task.Xml);
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(task);
        }
    });

    public void Register(string userSid)
    {
        var exe = Executable ?? throw new InvalidOperationException("EvraFen.exe was not found next to this program.");
        if (!exe.Protected)
            throw new InvalidOperationException($"Refused: {exe.Path} is outside Program Files.");

        // Constructing a SecurityIdentifier throws on a malformed SID before anything is
        // registered, and Value gives the canonical form used in the XML.
        RegisterXml(BuildXml(exe.Path, new SecurityIdentifier(userSid).Value));
    }

    /// <summary>
    /// The XML is registered as given, with no executable or Program Files check.
    /// </summary>
    public void Restore(string xml) => RegisterXml(xml);

    public void Delete() => WithRoot(root =>
    {
        dynamic service = root;
        // There is no not-found handling here, so deleting a missing task raises the COM error to
        // the caller.
        service.DeleteTask(TaskName, 0);
        return (object?)null;
    });

    /// <summary>
    /// Le XML de la tâche : déclencheur d'ouverture de session, privilège <c>HighestAvailable</c>
    /// et jeton interactif.
    /// </summary>
    internal static string BuildXml(string executable, string userSid)
    {
        // Both values are escaped because they are placed inside XML text; a path containing "&"
        // becomes "&amp;".
        string user = SecurityElement.Escape(userSid)!, exe = SecurityElement.Escape(executable)!;
        // IgnoreNew stops a new logon from starting a second instance while one is running, and
        // PT0S removes the execution time limit.
        return $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo>
                <Author>EVRAFEN</Author>
                <Description>Agent MODULOX d'EVRAFEN (OrbitalOS).</Description>
              </RegistrationInfo>
              <Triggers>
                <LogonTrigger>
                  <Enabled>true</Enabled>
                  <UserId>{user}</UserId>
                </LogonTrigger>
              </Triggers>
              <Principals>
                <Principal id="Author">
                  <UserId>{user}</UserId>
                  <LogonType>InteractiveToken</LogonType>
                  <RunLevel>HighestAvailable</RunLevel>
                </Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <Enabled>true</Enabled>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
              </Settings>
              <Actions Context="Author">
                <Exec>
                  <Command>{exe}</Command>
                  <Arguments>--agent</Arguments>
                </Exec>
              </Actions>
            </Task>
            """;
    }

    private static void RegisterXml(string xml) => WithRoot(root =>
    {
        // TASK_CREATE_OR_UPDATE + TASK_LOGON_INTERACTIVE_TOKEN.
        dynamic service = root;
        // 6 combines the create and update flags, so a task with the same name is overwritten, and
        // 3 selects the interactive token logon type.
        dynamic registered = service.RegisterTask(TaskName, xml, 6, null, null, 3, null);
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(registered);
        return (object?)null;
    });

    private static bool IsUnderProgramFiles(string path)
    {
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Appending a separator stops a sibling such as "C:\Program Files Extra\x" from matching
        // "C:\Program Files". If the folder path is empty, every path counts as unprotected.
        return pf.Length > 0 && path.StartsWith(Path.TrimEndingDirectorySeparator(pf) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Le compte du principal, ramené à un SID ; <see langword="null"/> s'il ne se résout pas.</summary>
    private static string? ToSid(string? account)
    {
        if (string.IsNullOrEmpty(account)) return null;
        try
        {
            // Strings starting with "S-1-" are parsed directly; anything else is looked up as an
            // account name and translated to its SID.
            return account.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase)
                ? new SecurityIdentifier(account).Value
                : ((SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier))).Value;
        }
        catch (Exception ex) when (ex is IdentityNotMappedException or ArgumentException or SystemException)
        {
            return null;
        }
    }

    private static T WithRoot<T>(Func<object, T> action)
    {
        // Because throwOnError is set, a missing Schedule.Service ProgID fails here instead of
        // yielding null.
        var service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", throwOnError: true)!)!;
        try
        {
            dynamic service2 = service;
            // Connect with no arguments targets the local machine as the current user, and it must
            // come before GetFolder.
            service2.Connect();
            object root = service2.GetFolder("\\");
            try
            {
                return action(root);
            }
            finally
            {
                // The root folder is released before the service, in reverse order of acquisition,
                // and both are released even when the callback throws.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(root);
            }
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(service);
        }
    }

    /// <summary>
    /// Only the HResult is checked, so any exception type carrying these codes counts as not found.
    /// </summary>
    private static bool IsNotFound(Exception ex) =>
        ex.HResult is FileNotFound or PathNotFound;
}
