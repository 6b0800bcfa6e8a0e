/*
 * Logs off the interactive user sessions on the local server through the WTS API. It takes the
 * accounts reported by InteractiveSessionLauncher and first narrows them to one entry per real
 * user session.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

internal static class NativeInteractiveSessionManager
{
    [DllImport("Wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSLogoffSession(nint server, int sessionId, bool wait);

    public static int LogoffAll()
    {
        var sessions = InteractiveSessionLauncher.GetActiveAccounts();
        var count = 0;
        foreach (var session in SelectInteractiveSessions(sessions))
        {
            // A zero server handle targets the local server, and wait blocks until each logoff
            // finishes. The first failure throws, so any earlier sessions stay logged off but no
            // count is returned.
            if (!WTSLogoffSession(nint.Zero, session.SessionId, true)) throw new Win32Exception(Marshal.GetLastWin32Error());
            count++;
        }

        return count;
    }

    /// <summary>
    /// Drops session 0, blank names and the three built-in service accounts. Keeps the first entry
    /// for each session id and sorts by id.
    /// </summary>
    internal static IReadOnlyList<InteractiveSessionAccount> SelectInteractiveSessions(IEnumerable<InteractiveSessionAccount> sessions)
        => sessions.Where(static x => x.SessionId > 0 && !string.IsNullOrWhiteSpace(x.AccountName))
            .Where(static x => !AccountLeaf(x.AccountName).Equals("SYSTEM", StringComparison.OrdinalIgnoreCase) &&
                              !AccountLeaf(x.AccountName).Equals("LOCAL SERVICE", StringComparison.OrdinalIgnoreCase) &&
                              !AccountLeaf(x.AccountName).Equals("NETWORK SERVICE", StringComparison.OrdinalIgnoreCase))
            .GroupBy(static x => x.SessionId).Select(static x => x.First()).OrderBy(static x => x.SessionId).ToArray();

    /// <summary>
    /// Without a backslash the index is 0, so "alice" stays whole, while "NT AUTHORITY\SYSTEM"
    /// becomes "SYSTEM".
    /// </summary>
    private static string AccountLeaf(string value) => value[(value.LastIndexOf('\\') + 1)..];
}
