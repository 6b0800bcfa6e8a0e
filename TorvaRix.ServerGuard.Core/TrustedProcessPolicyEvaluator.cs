using System.Text.RegularExpressions;

namespace TorvaRix.ServerGuard.Core;

public static partial class TrustedProcessPolicyEvaluator
{
    private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();
    /// <summary>
    /// Validate rejects any rule naming one of these, ignoring case.
    /// </summary>
    private static readonly HashSet<string> ProhibitedTrustedExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "powershell.exe", "pwsh.exe", "cmd.exe", "wscript.exe", "cscript.exe", "mshta.exe", "regsvr32.exe", "rundll32.exe"
    };
    /// <summary>
    /// Rules are tried in list order and the first rule that passes every check decides; a null
    /// policy, an empty rule list or no match denies.
    /// </summary>
    public static TrustedProcessEvaluation Evaluate(
        TrustedProcessPolicy? policy,
        TrustedProcessEvidence evidence,
        TrustedProcessPurpose purpose,
        DateTimeOffset now)
    {
        if (policy?.Rules is not { Count: > 0 })
        {
            return new TrustedProcessEvaluation(false, null, "trusted-process-policy-empty");
        }

        string normalizedPath;
        try
        {
            // Any failure while normalizing the path, including a null path, becomes a denial
            // instead of an exception.
            normalizedPath = NormalizeWindowsPath(evidence.ProcessPath);
        }
        catch
        {
            return new TrustedProcessEvaluation(false, null, "process-path-invalid");
        }

        var fileName = GetWindowsFileName(normalizedPath);
        var sha256 = NormalizeHex(evidence.Sha256);
        var signer = NormalizeHex(evidence.SignerThumbprint);

        foreach (var rule in policy.Rules)
        {
            // ValidFrom is inclusive and ExpiresAt is exclusive, so a rule is already inactive at
            // exactly its expiry instant.
            if (rule.ValidFrom.HasValue && now < rule.ValidFrom.Value)
            {
                continue;
            }

            if (rule.ExpiresAt.HasValue && now >= rule.ExpiresAt.Value)
            {
                continue;
            }

            if (purpose == TrustedProcessPurpose.CanaryAccess && !rule.AllowCanaryAccess)
            {
                continue;
            }

            if (purpose == TrustedProcessPurpose.ScheduledTask && !rule.AllowScheduledTask)
            {
                continue;
            }

            // The path after the drive must equal a suffix exactly, on any drive letter:
            // "D:\Tools\app.exe" matches "\Tools\app.exe" but not "\app.exe".
            if (!fileName.Equals(rule.FileName, StringComparison.OrdinalIgnoreCase) ||
                !rule.AllowedPathSuffixes.Any(suffix => MatchesDriveRootRelativePath(normalizedPath, suffix)) ||
                !rule.Sha256Hashes.Select(NormalizeHex).Contains(sha256, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // A null or empty signer list accepts any signer, including an empty thumbprint.
            var acceptedSigners = rule.SignerThumbprints ?? [];
            if (acceptedSigners.Count > 0 &&
                !acceptedSigners.Select(NormalizeHex).Contains(signer, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // Empty name or account lists would match anything here, so Validate requires both to
            // be non-empty for scheduled-task rules.
            if (purpose == TrustedProcessPurpose.ScheduledTask &&
                (!MatchesOptional(rule.AllowedScheduledTaskNames, evidence.ScheduledTaskName) ||
                 !MatchesOptional(rule.AllowedRunAsAccounts, evidence.RunAsAccount)))
            {
                continue;
            }

            return new TrustedProcessEvaluation(true, rule.RuleId, "signed-rule-match");
        }

        return new TrustedProcessEvaluation(false, null, "no-signed-rule-match");
    }

    /// <summary>
    /// A null policy passes. The first bad rule throws InvalidDataException. Evaluate does not call
    /// this, so callers must validate before evaluating.
    /// </summary>
    public static void Validate(TrustedProcessPolicy? policy)
    {
        if (policy is null)
        {
            return;
        }

        var rules = policy.Rules ?? [];
        if (rules.Count > 64)
        {
            throw new InvalidDataException("Too many trusted process rules.");
        }

        var ruleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in rules)
        {
            if (string.IsNullOrWhiteSpace(rule.RuleId) ||
                rule.RuleId.Length > 64 ||
                !SafeRuleId().IsMatch(rule.RuleId) ||
                !ruleIds.Add(rule.RuleId))
            {
                throw new InvalidDataException("Trusted process rule ID is invalid or duplicated.");
            }

            if (string.IsNullOrWhiteSpace(rule.DisplayName) || rule.DisplayName.Length > 128)
            {
                throw new InvalidDataException("Trusted process display name is invalid.");
            }

            if (!IsSafeFileName(rule.FileName))
            {
                throw new InvalidDataException("Trusted process file name is invalid.");
            }

            if (ProhibitedTrustedExecutables.Contains(rule.FileName))
            {
                throw new InvalidDataException("Script hosts and living-off-the-land binaries cannot be trusted.");
            }

            // Each suffix must start at the drive root and end in the rule's own file name.
            if (rule.AllowedPathSuffixes.Count is < 1 or > 16 ||
                rule.AllowedPathSuffixes.Any(suffix => !IsSafePathSuffix(suffix, rule.FileName)))
            {
                throw new InvalidDataException("Trusted process path suffix is invalid.");
            }

            if (rule.Sha256Hashes.Count is < 1 or > 16 ||
                rule.Sha256Hashes.Any(hash => !IsHex(hash, 64)))
            {
                throw new InvalidDataException("Trusted process SHA-256 is invalid.");
            }

            // Thumbprints may be 40 or 64 hex digits once NormalizeHex has removed spaces and
            // colons.
            if (rule.SignerThumbprints is { Count: > 8 } ||
                rule.SignerThumbprints?.Any(value => !IsHex(value, 40) && !IsHex(value, 64)) == true)
            {
                throw new InvalidDataException("Trusted process signer thumbprint is invalid.");
            }

            // Both bounds are required, and the window may span at most 366 days.
            if (!rule.ValidFrom.HasValue || !rule.ExpiresAt.HasValue ||
                rule.ExpiresAt.Value <= rule.ValidFrom.Value ||
                rule.ExpiresAt.Value - rule.ValidFrom.Value > TimeSpan.FromDays(366))
            {
                throw new InvalidDataException("Trusted process rule validity window is invalid.");
            }

            if (rule.AllowedScheduledTaskNames is { Count: > 16 } ||
                rule.AllowedScheduledTaskNames?.Any(value => string.IsNullOrWhiteSpace(value) || value.Length > 256) == true)
            {
                throw new InvalidDataException("Trusted scheduled task name is invalid.");
            }

            if (rule.AllowedRunAsAccounts is { Count: > 16 } ||
                rule.AllowedRunAsAccounts?.Any(value => string.IsNullOrWhiteSpace(value) || value.Length > 256) == true)
            {
                throw new InvalidDataException("Trusted scheduled task account is invalid.");
            }

            if (rule.AllowScheduledTask &&
                (rule.AllowedScheduledTaskNames is not { Count: > 0 } ||
                 rule.AllowedRunAsAccounts is not { Count: > 0 }))
            {
                throw new InvalidDataException("Trusted scheduled task rules require explicit task names and run-as accounts.");
            }

            if (rule.InheritTrustToChildProcesses)
            {
                throw new InvalidDataException("Trusted process rules cannot inherit trust to child processes.");
            }

            if (!rule.AllowCanaryAccess && !rule.AllowScheduledTask)
            {
                throw new InvalidDataException("Trusted process rule must allow at least one explicit purpose.");
            }
        }
    }

    /// <summary>
    /// A null or empty allowed list matches anything, even a missing value. A non-empty list needs
    /// a non-blank value that it contains, ignoring case.
    /// </summary>
    private static bool MatchesOptional(IReadOnlyList<string>? allowed, string? actual)
    {
        return allowed is not { Count: > 0 } || (!string.IsNullOrWhiteSpace(actual) && allowed.Contains(actual, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// "\\?\C:/Tools/app.exe" becomes "C:\Tools\app.exe". Only drive-letter absolute paths pass,
    /// with no "..", no wildcards and no colon after the drive.
    /// </summary>
    private static string NormalizeWindowsPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Empty path.");
        }

        var normalized = value.Trim().Replace('/', '\\');
        if (normalized.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            normalized = normalized[4..];
        }

        // Any "..", even inside a name like "a..b", is rejected. The length check makes the
        // indexes 0 to 3 safe.
        if (normalized.Contains("..", StringComparison.Ordinal) ||
            normalized.IndexOfAny(['*', '?']) >= 0 ||
            normalized.Length < 4 ||
            !char.IsAsciiLetter(normalized[0]) ||
            normalized[1] != ':' ||
            normalized[2] != '\\' ||
            normalized[3..].Contains(':'))
        {
            throw new ArgumentException("Unsafe path.");
        }

        // "C:\\" passes the checks and trims to "C:", which leaves an empty suffix for matching.
        return normalized.TrimEnd('\\');
    }

    private static string NormalizeWindowsSuffix(string value)
    {
        return value.Trim().Replace('/', '\\');
    }

    private static string GetWindowsFileName(string value)
    {
        var separator = value.LastIndexOf('\\');
        return separator < 0 ? value : value[(separator + 1)..];
    }

    private static bool MatchesDriveRootRelativePath(string normalizedPath, string configuredSuffix)
    {
        // Slicing from index 2 is safe because NormalizeWindowsPath always returns at least "X:".
        return normalizedPath[2..].Equals(
            NormalizeWindowsSuffix(configuredSuffix),
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSafeFileName(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Length <= 128 &&
               value.IndexOfAny(InvalidFileNameChars) < 0 &&
               !value.Contains('\\') &&
               !value.Contains('/') &&
               value != "." &&
               value != "..";
    }

    private static bool IsSafePathSuffix(string value, string fileName)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512)
        {
            return false;
        }

        var normalized = NormalizeWindowsSuffix(value);
        return normalized.StartsWith('\\') &&
               !normalized.Contains("..", StringComparison.Ordinal) &&
               normalized.IndexOfAny(['*', '?', ':']) < 0 &&
               GetWindowsFileName(normalized).Equals(fileName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsHex(string value, int length)
    {
        var normalized = NormalizeHex(value);
        return normalized?.Length == length && normalized.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Null becomes empty. Case is kept, so every comparison of the result must ignore case.
    /// </summary>
    private static string NormalizeHex(string? value)
    {
        return (value ?? string.Empty)
            .Replace(" ", string.Empty)
            .Replace(":", string.Empty)
            .Trim();
    }

    /// <summary>
    /// A rule ID starts with a letter or digit, followed by letters, digits, dots, underscores or
    /// hyphens.
    /// </summary>
#if NET
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]*$")]
    private static partial Regex SafeRuleId();
#else
    private static Regex SafeRuleId() => new("^[A-Za-z0-9][A-Za-z0-9._-]*$");
#endif
}
