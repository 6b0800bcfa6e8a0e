/*
 * Tests the Windows audit policy worker: parsing auditpol CSV output into success and failure
 * pairs keyed by GUID, judging compliance against the catalog, building the auditpol set
 * arguments, and choosing a status from the read result, the remediation result and the counts.
 * The static helpers are called directly. The last test runs one full RunCycleAsync against the
 * shared data directory, where the reads fail in the test environment. The state that cycle saves
 * must then say which readings failed.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TorvaRix.ServerGuard.Agent;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

/// <summary>
/// The worker cycle writes under the process-wide data directory variable, so this class shares
/// the data directory collection with the other tests that set it.
/// </summary>
[Collection(CoreDataDirectoryCollection.Name)]
public sealed class AgentAuditPolicyTests : DataDirectoryTests
{
    /// <summary>
    /// Subcategory GUIDs used as lookup keys, because the parser has to work from the GUID column
    /// and not from the localized subcategory name.
    /// </summary>
    private const string Logon = "{0CCE9215-69AE-11D9-BED3-505054503030}";
    private const string Logoff = "{0CCE9216-69AE-11D9-BED3-505054503030}";
    private const string FilteringConnection = "{0CCE9226-69AE-11D9-BED3-505054503030}";
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void AuditpolReportIsReadByGuidInEnglishAndKorean()
    {
        // Logon is written in lower case, yet the later lookup with the upper-case constant finds
        // it, so GUID keys match without regard to case. The Korean rows show that localized
        // inclusion settings map to the same pairs as the English ones.
        var report = string.Join("\r\n",
            "Machine Name,Policy Target,Subcategory,Subcategory GUID,Inclusion Setting,Exclusion Setting",
            $"SRV01,System,Logon,{Logon.ToLowerInvariant()},Success and Failure,",
            $"SRV01,System,Logoff,{Logoff},No Auditing,",
            $"SRV01,System,필터링 플랫폼 연결,{FilteringConnection},실패,",
            "SRV01,System,특수 로그온,{0CCE921B-69AE-11D9-BED3-505054503030},감사 안 함,",
            "SRV01,System,파일 공유,{0CCE9224-69AE-11D9-BED3-505054503030},성공 및 실패,",
            "");

        var effective = AuditPolicyWorker.ParseAuditpolReport(report);

        // Only the five data rows are counted: the header and the empty line left by the trailing
        // separator add no entries.
        Assert.Equal(5, effective.Count);
        Assert.Equal((true, true), effective[Logon]);
        Assert.Equal((false, false), effective[Logoff]);
        Assert.Equal((false, true), effective[FilteringConnection]);
        Assert.Equal((false, false), effective["{0CCE921B-69AE-11D9-BED3-505054503030}"]);
        Assert.Equal((true, true), effective["{0CCE9224-69AE-11D9-BED3-505054503030}"]);
    }

    [Fact]
    public void ComplianceNeedsEveryRequiredOutcomeAndOnlySubcategoriesAreRemediated()
    {
        // Everything on, then: logon lacks failure, the firewall-drop item has success instead of
        // the failure it needs, logoff has an extra failure outcome, and the command line registry
        // setting is off.
        var effective = AuditPolicyCatalog.Items.ToDictionary(item => item.Guid, _ => (Success: true, Failure: true));
        effective[Logon] = (true, false);
        effective[FilteringConnection] = (true, false);
        effective[AuditPolicyCatalog.CommandLineGuid] = (false, false);

        // BuildStates turns the effective pairs into one state per catalog item. CreateState then
        // condenses them with the given mode and policy version, and with no read error and no
        // remediation.
        var states = AuditPolicyWorker.BuildStates(effective);
        var state = AuditPolicyWorker.CreateState(states, null, Now, null, "d", EnforcementMode.Enforce, "p1");

        // States come back in catalog order, one for each item.
        Assert.Equal(AuditPolicyCatalog.Items.Select(item => item.Name), states.Select(item => item.Name));
        // Logoff has an extra failure outcome it does not need, and it still counts as compliant,
        // so only the required outcomes are checked.
        Assert.True(states.Single(item => item.Guid == Logoff).Compliant);
        // The catalog has 27 required items and three were changed, so 24 count as enabled. That
        // gives partial, and FailureAuditingEnabled is false while Logon's failure outcome is off.
        Assert.Equal(("partial", 24, 27, false), (state.Status, state.EnabledCount, state.RequiredCount, state.FailureAuditingEnabled));
        Assert.Equal("Enforce", state.EffectiveMode);

        // The command line item is off but is not listed, because only auditpol subcategories are
        // remediated and the registry setting is left alone.
        var missing = AuditPolicyWorker.MissingRequirements(states);
        Assert.Equal([Logon, FilteringConnection], missing.Select(item => item.Guid));
        // The arguments name only the outcome that is missing, here failure. The verb is passed
        // through, so the same item can be enabled or disabled.
        Assert.Equal(["/set", $"/subcategory:{Logon}", "/failure:enable"], AuditPolicyWorker.SetArguments(missing[0], "enable"));
        Assert.Equal(["/set", $"/subcategory:{FilteringConnection}", "/failure:disable"], AuditPolicyWorker.SetArguments(missing[1], "disable"));
    }

    [Theory]
    [InlineData(false, 27, null, "enabled")]
    [InlineData(false, 27, "succeeded", "remediated")]
    [InlineData(false, 25, "succeeded", "partial")]
    [InlineData(false, 25, null, "partial")]
    [InlineData(false, 25, "rolledBack", "rollback")]
    [InlineData(false, 25, "rollbackFailed", "error")]
    [InlineData(true, 0, null, "error")]
    public void StatusFollowsReadingRemediationAndCounts(bool readFailed, int enabled, string? remediation, string expected)
    {
        // A failed read gives error whatever the counts. All 27 with no remediation gives enabled,
        // and with a successful remediation gives remediated. Fewer than 27 gives partial, unless
        // the remediation rolled back (rollback) or its rollback failed (error).
        Assert.Equal(expected, AuditPolicyWorker.DecideStatus(readFailed, enabled, 27, remediation));
    }

    [Fact]
    public async Task OneCycleHereSavesAnErrorStateNamingTheFailedReading()
    {
        // A saved, valid Audit policy gives the cycle a mode and a policy version to record in the
        // state.
        var policy = new GuardPolicyDocument("2026-12-01", EnforcementMode.Audit, [], [3389], 10, 5, 24, Now, null);
        await ValidatedPolicyStore.SaveAsync(new ValidatedPolicyState(new SignedGuardPolicy("k1", "ECDSA_P256_SHA256", policy, "sig"), EnforcementMode.Audit, Now, "valid"));
        var worker = new AuditPolicyWorker(
            NullLogger<AuditPolicyWorker>.Instance,
            new CentralManagementClient(NullLogger<CentralManagementClient>.Instance),
            Options.Create(new ProtectionOptions()),
            Options.Create(new CentralManagementOptions()));

        // In this environment the auditpol and registry reads both fail, so the cycle must still
        // save a state rather than throw.
        await worker.RunCycleAsync(CancellationToken.None);

        Assert.True(File.Exists(Path.Combine(TestDirectory, "audit-policy-state.json")));
        var state = await WindowsAuditPolicyStateStore.LoadAsync();
        Assert.NotNull(state);
        Assert.Equal(("error", 0, 27, "Audit", "2026-12-01"), (state.Status, state.EnabledCount, state.RequiredCount, state.EffectiveMode, state.PolicyVersion));
        // Nothing was read, so there is no subcategory list and the enabled count is 0, while the
        // required count stays at 27.
        Assert.Null(state.Subcategories);
        Assert.Contains("auditpol", state.Detail);
        Assert.Contains("ScriptBlockLogging", state.Detail);
        // The evaluator turns the error state into critical and copies its Detail into LastError.
        var status = ProtectionStatusEvaluator.Audit(state, state.CheckedAt);
        Assert.Equal(("critical", state.Detail), (status.Status, status.LastError));
    }
}
