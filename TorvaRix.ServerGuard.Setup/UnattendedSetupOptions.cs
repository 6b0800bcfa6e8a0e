/*
 * Builds unattended setup options from command-line arguments, layered over an optional setup
 * policy. The policy path comes from --setup-policy or from a bundled file beside the executable.
 * Each setting uses the command-line value first, then the policy value, then a built-in default.
 */
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Setup;

internal sealed record UnattendedSetupOptions(
    bool Quiet,
    string? ApiBaseUrl,
    string? EnrollmentToken,
    string? EnrollmentFile,
    string MachineName,
    bool DeleteEnrollmentFile,
    string LogFile,
    string? PayloadDirectory,
    string InstallDirectory)
{
    public static UnattendedSetupOptions Parse(string[] args)
    {
        var policyPath = Value(args, "--setup-policy");
        if (string.IsNullOrWhiteSpace(policyPath))
        {
            var bundledPolicy = Path.Combine(AppContext.BaseDirectory, SetupPolicy.AutomaticFileName);
            if (File.Exists(bundledPolicy)) policyPath = bundledPolicy;
        }
        var policy = string.IsNullOrWhiteSpace(policyPath) ? null : SetupPolicy.Load(policyPath);
        // Quiet mode turns on for any of three switch spellings or when the policy sets
        // Unattended.
        var quiet = Has(args, "--quiet") || Has(args, "/quiet") || Has(args, "/qn") || policy?.Unattended == true;
        var enrollmentFile = Value(args, "--enrollment-file") ?? policy?.EnrollmentFile;
        // --enrollment-token is rejected outright, and the token in the returned options is always
        // null.
        if (Has(args, "--enrollment-token"))
            throw new ArgumentException("--enrollment-token is not supported because command-line secrets can be exposed. Use --enrollment-file.");
        string? token = null;
        var apiBaseUrl = Value(args, "--api-base-url") ?? policy?.ApiBaseUrl;
        var machineName = Value(args, "--machine-name") ?? policy?.MachineName ?? Environment.MachineName;
        // Defaults to true; --keep-enrollment-file overrides even a policy that asks for deletion.
        var deleteEnrollmentFile = policy?.DeleteEnrollmentFile ?? true;
        if (Has(args, "--keep-enrollment-file")) deleteEnrollmentFile = false;
        var installDirectory = Value(args, "--install-directory") ?? policy?.InstallDirectory
            ?? SetupInstallationWorkflow.DefaultInstallDirectory;
        // The default log path sits under the install directory resolved above, so that directory
        // must be computed first; its file name is stamped with local time.
        var logFile = Value(args, "--log-file") ?? policy?.LogFile
            ?? Path.Combine(installDirectory, "Logs", $"setup-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        return new UnattendedSetupOptions(quiet, apiBaseUrl, token, enrollmentFile,
            machineName, deleteEnrollmentFile, logFile, Value(args, "--payload-directory"), installDirectory);
    }

    private static bool Has(string[] args, string name) => args.Contains(name, StringComparer.OrdinalIgnoreCase);
    private static string? Value(string[] args, string name)
    {
        var index = Array.FindIndex(args, x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Takes the element right after the first match, whatever it is; a name given as the last
        // argument yields null.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}
