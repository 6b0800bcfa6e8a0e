/*
 * Keeps one heartbeat file per session in a runtime folder under common application data. Write
 * stores the current UTC time in round-trip format, Read parses it back, and Delete removes the
 * file. Write lets exceptions propagate, while Read and Delete swallow every exception.
 */
namespace TorvaRix.ServerGuard.Core;

public static class TrayHeartbeatStore
{
    public static string RuntimeDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "TorvaRix", "ServerGuard", "Runtime");

    public static string GetPath(int sessionId) => Path.Combine(RuntimeDirectory, $"tray-session-{sessionId}.heartbeat");

    public static void Write(int sessionId)
    {
        Directory.CreateDirectory(RuntimeDirectory);
        File.WriteAllText(GetPath(sessionId), DateTimeOffset.UtcNow.ToString("O"));
    }

    public static DateTimeOffset? Read(int sessionId)
    {
        try
        {
            var path = GetPath(sessionId);
            // A missing file, an unreadable file and unparsable text all give null.
            return File.Exists(path) && DateTimeOffset.TryParse(File.ReadAllText(path), out var value) ? value : null;
        }
        catch { return null; }
    }

    public static void Delete(int sessionId)
    {
        try
        {
            var path = GetPath(sessionId);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }
}
