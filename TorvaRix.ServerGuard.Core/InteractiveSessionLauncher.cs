using System.Runtime.InteropServices;

namespace TorvaRix.ServerGuard.Core;

public sealed record InteractiveSessionAccount(int SessionId, string AccountName);

/// <summary>Stage names the step that failed, or the one that started the process.</summary>
public sealed record InteractiveSessionStartResult(bool Started, string Stage, int Win32Error);

/// <summary>
/// Lists the active Remote Desktop Services sessions and starts a program in one of them with the
/// signed-in user's token, which a service in session 0 needs to show the Tray to that user. Off
/// Windows there are no such sessions.
/// </summary>
public static class InteractiveSessionLauncher
{
    /// <summary>
    /// Values from the Windows headers: WTSActive in WTS_CONNECTSTATE_CLASS, and WTSUserName and
    /// WTSDomainName in WTS_INFO_CLASS.
    /// </summary>
    private const int WtsActive = 0;
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;
    private const uint MaximumAllowed = 0x02000000;
    /// <summary>
    /// CreateEnvironmentBlock returns a Unicode block, and this flag tells CreateProcessAsUser to
    /// read it as such.
    /// </summary>
    private const uint CreateUnicodeEnvironment = 0x00000400;

    /// <summary>
    /// Empty off Windows or when enumeration fails.
    /// </summary>
    public static IReadOnlyList<int> GetActiveSessionIds()
        => EnumerateActiveSessions().ToArray();

    /// <summary>Active sessions with a signed-in user, named DOMAIN\user.</summary>
    public static IReadOnlyList<InteractiveSessionAccount> GetActiveAccounts()
        => EnumerateActiveSessions()
            .Select(id => (Id: id, User: QuerySessionString(id, WtsUserName), Domain: QuerySessionString(id, WtsDomainName)))
            .Where(x => !string.IsNullOrWhiteSpace(x.User))
            .Select(x => new InteractiveSessionAccount(x.Id, string.IsNullOrWhiteSpace(x.Domain) ? x.User! : x.Domain + "\\" + x.User))
            .ToArray();

    /// <summary>
    /// Discards the stage and error code, keeping only whether the process started.
    /// </summary>
    public static bool TryStart(int sessionId, string executablePath, string arguments, string? workingDirectory)
        => TryStartWithResult(sessionId, executablePath, arguments, workingDirectory).Started;

    public static InteractiveSessionStartResult TryStartWithResult(int sessionId, string executablePath, string arguments, string? workingDirectory)
    {
        if (!OperatingSystem.IsWindows()) return new(false, "Unsupported", 0);
        // All three start at zero, so the finally releases only what was actually obtained when a
        // step returns early.
        IntPtr userToken = IntPtr.Zero, primaryToken = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            // Under the Windows rules for this call, it succeeds only for a caller holding the
            // act-as-operating-system privilege, as a LocalSystem service does, and only for a
            // session with a signed-in user.
            if (!WTSQueryUserToken(sessionId, out userToken)) return new(false, "WTSQueryUserToken", Marshal.GetLastWin32Error());
            // 2 is SecurityImpersonation and 1 is TokenPrimary. The copy is a primary token that
            // this method owns and closes itself.
            if (!DuplicateTokenEx(userToken, MaximumAllowed, IntPtr.Zero, 2, 1, out primaryToken)) return new(false, "DuplicateTokenEx", Marshal.GetLastWin32Error());
            // inherit false builds the block from the user's profile instead of copying this
            // service's variables.
            if (!CreateEnvironmentBlock(out environment, primaryToken, false)) return new(false, "CreateEnvironmentBlock", Marshal.GetLastWin32Error());
            // cb must hold the structure size. The desktop is the interactive window station's
            // default desktop, where the signed-in user sees windows.
            var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
            // Example: path C:\App\Tray.exe with empty arguments gives "C:\App\Tray.exe" in
            // quotes, with the trailing space trimmed. The quotes keep a path with spaces as one
            // token.
            var commandLine = $"\"{executablePath}\" {arguments}".TrimEnd();
            // applicationName is null, so the first token of the command line names the program.
            // Handles are not inherited.
            if (!CreateProcessAsUser(primaryToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, CreateUnicodeEnvironment, environment, workingDirectory, ref startup, out var process))
                return new(false, "CreateProcessAsUser", Marshal.GetLastWin32Error());
            // Closing these handles only drops this process's references; the started process
            // keeps running.
            CloseHandle(process.hThread);
            CloseHandle(process.hProcess);
            return new(true, "CreateProcessAsUser", 0);
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
            if (userToken != IntPtr.Zero) CloseHandle(userToken);
        }
    }

    private static List<int> EnumerateActiveSessions()
    {
        var result = new List<int>();
        // A failed enumeration returns before the try, so WTSFreeMemory runs only for a buffer
        // that was allocated.
        if (!OperatingSystem.IsWindows() || !WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buffer, out var count)) return result;
        try
        {
            var size = Marshal.SizeOf<WtsSessionInfo>();
            for (var index = 0; index < count; index++)
            {
                // Each element is read at buffer + index * size. WtsSessionInfo must match
                // WTS_SESSION_INFO's layout for the stride to be right.
                var session = Marshal.PtrToStructure<WtsSessionInfo>(buffer + index * size);
                if (session.State == WtsActive) result.Add(session.SessionId);
            }
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
        return result;
    }

    private static string? QuerySessionString(int sessionId, int infoClass)
    {
        // Returns null when the query fails. The string is copied out before the buffer is freed.
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _)) return null;
        try { return Marshal.PtrToStringUni(buffer); }
        finally { WTSFreeMemory(buffer); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WtsSessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    /// <summary>
    /// Fields follow STARTUPINFOW order, and the strings marshal as wide strings. Every field left
    /// unset stays zero, so no flags, window position or standard handles are passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    /// <summary>
    /// SetLastError preserves each call's error code for Marshal.GetLastWin32Error, which the start
    /// result reports.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessionInfo, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
    private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string? currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
