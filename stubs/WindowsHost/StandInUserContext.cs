// Stand-in for the Windows session of the interactive user (console session and its account SID):
// the SIDs are kept in user.json of the stand-in folder.
using EvraFen.Core.Abstractions;

namespace EvraFen.WindowsHost;

/// <summary>
/// With no interactive user stored there is none; the process is the interactive user when the
/// stored process SID is that user's.
/// </summary>
public sealed class StandInUserContext(StandInFolder folder) : IUserContext
{
    private const string File = "user.json";

    public string? InteractiveUserSid => Load().InteractiveUserSid;

    public bool ProcessIsInteractiveUser
    {
        get
        {
            var user = Load();
            return user.InteractiveUserSid is not null
                && string.Equals(user.ProcessUserSid, user.InteractiveUserSid, StringComparison.OrdinalIgnoreCase);
        }
    }

    private StandInUser Load() => folder.Read<StandInUser>(File) ?? new StandInUser(null, null);

    private sealed record StandInUser(string? InteractiveUserSid, string? ProcessUserSid);
}
