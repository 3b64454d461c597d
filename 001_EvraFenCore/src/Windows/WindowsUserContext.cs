/*
 * Finds the SID of the user signed in at the physical console and compares it with the running
 * process's user. The console session ID is turned into user and domain names through Remote
 * Desktop Services queries, and those names are translated to a SID. Any step that finds nothing
 * yields null. The result is computed on first use and kept for the object's lifetime.
 */
using System.Security.Principal;

using EvraFen.Core.Abstractions;

using global::Windows.Win32;
using global::Windows.Win32.Foundation;
using global::Windows.Win32.System.RemoteDesktop;

namespace EvraFen.Core.Windows;

// The console session's user via Remote Desktop Services, not WindowsIdentity
// .GetCurrent (our token when elevated).
public sealed class WindowsUserContext : IUserContext
{
    private readonly Lazy<string?> _interactiveSid;

    public WindowsUserContext()
    {
        // Lazy runs the lookup once, so a later console logon or user switch is not seen by this
        // instance.
        _interactiveSid = new Lazy<string?>(ResolveInteractiveSid);
    }

    public string? InteractiveUserSid => _interactiveSid.Value;

    public bool ProcessIsInteractiveUser
    {
        get
        {
            var interactive = InteractiveUserSid;
            using var current = WindowsIdentity.GetCurrent();
            // With no console user the answer is false, whatever user the process token holds.
            return interactive is not null
                && string.Equals(current.User?.Value, interactive, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static string? ResolveInteractiveSid()
    {
        // 0xFFFFFFFF: no session attached to the physical console.
        var session = PInvoke.WTSGetActiveConsoleSessionId();
        if (session == 0xFFFFFFFFu)
        {
            return null;
        }

        var user = QuerySessionString(session, WTS_INFO_CLASS.WTSUserName);
        var domain = QuerySessionString(session, WTS_INFO_CLASS.WTSDomainName);
        if (string.IsNullOrEmpty(user))
        {
            return null;
        }

        try
        {
            // An empty domain falls back to translating the bare user name.
            var account = string.IsNullOrEmpty(domain)
                ? new NTAccount(user)
                : new NTAccount(domain, user);
            return ((SecurityIdentifier)account.Translate(typeof(SecurityIdentifier))).Value;
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }

    private static unsafe string? QuerySessionString(uint session, WTS_INFO_CLASS infoClass)
    {
        PWSTR buffer = default;
        uint bytesReturned;
        // HANDLE.Null addresses the local server. A failed query returns null before reaching the
        // try, so WTSFreeMemory is called only for a buffer the query filled.
        if (!PInvoke.WTSQuerySessionInformation(HANDLE.Null, session, infoClass, &buffer, &bytesReturned))
        {
            return null;
        }
        try
        {
            return buffer.ToString();
        }
        finally
        {
            PInvoke.WTSFreeMemory(buffer.Value);
        }
    }
}
