/*
 * Checks the trusted-process policy through its two entry points, Validate and Evaluate. The
 * valid-rule tests build one base rule and vary a single condition per scenario, then check the
 * reason string Evaluate returns. The rejection tests feed malformed rule sets to Validate and
 * expect InvalidDataException.
 */
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

public sealed class CoreTrustedProcessTests
{
    /// <summary>
    /// A fixed instant keeps every validity-window check deterministic, whenever the test runs.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest written in hex, built from a visible
    /// repeated pattern.
    /// </summary>
    private static readonly string Hash = string.Concat(Enumerable.Repeat("0123456789ABCDEF", 4));

    private static TrustedProcessRule Rule() =>
        new("backup-agent", "Backup agent", "backup.exe", [@"\Program Files\Backup\backup.exe"], [Hash],
            ValidFrom: Now.AddDays(-1), ExpiresAt: Now.AddDays(30), AllowCanaryAccess: true);

    private static TrustedProcessRule TaskRule() =>
        Rule() with { AllowCanaryAccess = false, AllowScheduledTask = true, AllowedScheduledTaskNames = [@"\Backup\Nightly"], AllowedRunAsAccounts = ["SYSTEM"] };

    [Fact]
    public void MatchingRuleTrustsTheProcessOnAnyDriveAndHashSpelling()
    {
        // The first rule names another file and cannot match, so success must come from the second
        // rule: evaluation is expected to look past non-matching rules.
        TrustedProcessPolicy policy = new([Rule() with { RuleId = "other", FileName = "other.exe", AllowedPathSuffixes = [@"\other.exe"] }, Rule()]);
        // Long-path prefix, lower-case drive, forward slashes, upper-case file name, and a
        // lower-case hash split into space-separated byte pairs; the test expects all of these to
        // be normalised before comparison.
        var evidence = new TrustedProcessEvidence(@"\\?\d:/program files/backup/BACKUP.EXE", string.Join(" ", Hash.ToLowerInvariant().Chunk(2).Select(x => new string(x))));

        TrustedProcessPolicyEvaluator.Validate(policy);
        Assert.Equal(new TrustedProcessEvaluation(true, "backup-agent", "signed-rule-match"),
            TrustedProcessPolicyEvaluator.Evaluate(policy, evidence, TrustedProcessPurpose.CanaryAccess, Now));
    }

    [Theory]
    [InlineData("empty-policy", "trusted-process-policy-empty")]
    [InlineData("relative-path", "process-path-invalid")]
    [InlineData("other-folder", "no-signed-rule-match")]
    [InlineData("other-hash", "no-signed-rule-match")]
    [InlineData("at-expiry", "no-signed-rule-match")]
    [InlineData("before-valid-from", "no-signed-rule-match")]
    [InlineData("other-purpose", "no-signed-rule-match")]
    [InlineData("unlisted-signer", "no-signed-rule-match")]
    [InlineData("task-other-account", "no-signed-rule-match")]
    [InlineData("task-listed", "signed-rule-match")]
    public void EveryConditionOfARuleMustHold(string scenario, string reason)
    {
        // Only the rule, path, hash, purpose or clock differs from the matching baseline, so each
        // scenario isolates one failing condition.
        var rule = scenario switch
        {
            "unlisted-signer" => Rule() with { SignerThumbprints = [new string('b', 40)] },
            "task-other-account" or "task-listed" => TaskRule(),
            _ => Rule()
        };
        // Arguments are path, hash, signer thumbprint, task name and run-as account; task name and
        // account are lower-case on purpose, so "task-listed" matching "\Backup\Nightly" and
        // "SYSTEM" shows those comparisons ignore case.
        var evidence = new TrustedProcessEvidence(scenario switch
        {
            "relative-path" => @"Program Files\Backup\backup.exe",
            "other-folder" => @"C:\Temp\backup.exe",
            _ => @"C:\Program Files\Backup\backup.exe"
        }, scenario == "other-hash" ? new string('F', 64) : Hash, new string('a', 40),
            @"\backup\nightly", scenario == "task-other-account" ? "Administrator" : "system");
        // Rule() sets only AllowCanaryAccess, so asking for ScheduledTask under it is expected to
        // find no match.
        var purpose = scenario is "other-purpose" or "task-other-account" or "task-listed" ? TrustedProcessPurpose.ScheduledTask : TrustedProcessPurpose.CanaryAccess;
        // Evaluating exactly at ExpiresAt fails, so the expiry bound is exclusive; one tick before
        // ValidFrom also fails.
        var now = scenario switch { "at-expiry" => rule.ExpiresAt!.Value, "before-valid-from" => rule.ValidFrom!.Value.AddTicks(-1), _ => Now };
        var policy = scenario == "empty-policy" ? new TrustedProcessPolicy([]) : new TrustedProcessPolicy([rule]);

        Assert.Equal(reason, TrustedProcessPolicyEvaluator.Evaluate(policy, evidence, purpose, now).Reason);
    }

    [Theory]
    [InlineData("duplicate-id")]
    [InlineData("script-host")]
    [InlineData("suffix-other-file")]
    [InlineData("short-hash")]
    [InlineData("window-over-366-days")]
    [InlineData("task-without-accounts")]
    [InlineData("inherits-trust")]
    public void UnsafeRulesAreRefused(string fault)
    {
        var rule = Rule();
        // Each entry breaks one rule; "duplicate-id" differs only in case, so rule IDs are
        // compared case-insensitively, and "short-hash" keeps 62 of 64 characters.
        TrustedProcessRule[] rules = fault switch
        {
            "duplicate-id" => [rule, rule with { RuleId = "BACKUP-AGENT" }],
            "script-host" => [rule with { FileName = "PowerShell.exe", AllowedPathSuffixes = [@"\Windows\PowerShell.exe"] }],
            "suffix-other-file" => [rule with { AllowedPathSuffixes = [@"\Program Files\Backup\other.exe"] }],
            "short-hash" => [rule with { Sha256Hashes = [Hash[..62]] }],
            "window-over-366-days" => [rule with { ExpiresAt = rule.ValidFrom!.Value.AddDays(367) }],
            "task-without-accounts" => [TaskRule() with { AllowedRunAsAccounts = [] }],
            _ => [rule with { InheritTrustToChildProcesses = true }]
        };

        Assert.Throws<InvalidDataException>(() => TrustedProcessPolicyEvaluator.Validate(new TrustedProcessPolicy(rules)));
    }
}
