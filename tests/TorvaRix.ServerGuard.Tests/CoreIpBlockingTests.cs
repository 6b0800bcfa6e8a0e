/*
 * Covers three blocking helpers: GuardIpSafety.CanBlock decides whether an address may be blocked
 * at all, ProgressiveBlockPolicy.Decide turns an address's block history into the next strike and
 * its length, and AuditFailureTracker counts failed logons per address in a sliding window. The
 * tracker keeps state between Record calls, so each test makes its own instance and records events
 * in time order.
 */
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

public sealed class CoreIpBlockingTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData("198.51.100.20", true)]
    [InlineData("10.1.2.3", false)]
    [InlineData("172.16.0.9", false)]
    [InlineData("172.32.0.9", true)]
    [InlineData("169.254.3.4", false)]
    [InlineData("224.0.0.1", false)]
    [InlineData("2001:db8::1", false)]
    [InlineData("192.0.2.70", false)]
    [InlineData("192.0.2.80", true)]
    [InlineData("198.51.100.99", false)]
    public void OnlyPublicIpv4OutsideAllowListsAndLocalAddressesCanBeBlocked(string address, bool blockable)
    {
        // 192.0.2.64/28 covers .64 to .79; the malformed and blank entries protect nothing.
        string[] allowed = ["192.0.2.64/28", "198.51.100.0/33", " "];
        Assert.Equal(blockable, GuardIpSafety.CanBlock(address, allowed, ["198.51.100.99"]));
    }

    /// <summary>
    /// Strike 1 lasts the given first duration, strike 2 lasts 7 days and strike 3 is permanent; a
    /// first strike 6 days old escalates but one 8 days old starts over, and a second strike 29
    /// days old escalates but one 31 days old starts over, while three strikes stay permanent even
    /// after 400 days.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 1, false)]
    [InlineData(1, 6, 2, false)]
    [InlineData(1, 8, 1, false)]
    [InlineData(2, 29, 3, true)]
    [InlineData(2, 31, 1, false)]
    [InlineData(3, 400, 3, true)]
    public void RepeatOffendersEscalateWithinTheirWindows(int previousStrikes, int daysSinceLastBlock, int strike, bool permanent)
    {
        // No previous strike is modelled as no history at all.
        var history = previousStrikes == 0 ? null : new IpBlockHistory("198.51.100.20", previousStrikes, Now.AddDays(-daysSinceLastBlock));

        var decision = ProgressiveBlockPolicy.Decide(history, Now, TimeSpan.FromHours(24));

        Assert.Equal(strike, decision.StrikeCount);
        Assert.Equal(permanent, decision.IsPermanent);
        // From strike 3 on, the decision carries no duration.
        Assert.Equal(strike switch { 1 => TimeSpan.FromHours(24), 2 => TimeSpan.FromDays(7), _ => (TimeSpan?)null }, decision.Duration);
    }

    [Fact]
    public void NonPositiveFirstBlockDurationIsRefused()
        => Assert.Throws<ArgumentOutOfRangeException>(() => ProgressiveBlockPolicy.Decide(null, Now, TimeSpan.Zero));

    [Fact]
    public void FailuresAreCountedPerAddressWithDistinctAccounts()
    {
        var tracker = new AuditFailureTracker();
        var window = TimeSpan.FromMinutes(10);

        tracker.Record("198.51.100.20", Now, " Administrator ", false, window);
        tracker.Record("198.51.100.20", Now.AddMinutes(1), "administrator", true, window);
        tracker.Record("198.51.100.20", Now.AddMinutes(2), "-", false, window);
        tracker.Record("203.0.113.9", Now.AddMinutes(2), "guest", false, window);
        var summary = tracker.Record("198.51.100.20", Now.AddMinutes(3), "backup", true, window);

        Assert.Equal(4, summary.FailureCount);
        Assert.Equal(["Administrator", "backup"], summary.Accounts);
        Assert.Equal(2, summary.DistinctAccountCount);
        Assert.Equal(2, summary.CorrelatedCount);

        tracker.Clear("198.51.100.20");
        Assert.Equal(1, tracker.Record("198.51.100.20", Now.AddMinutes(4), window));
    }

    /// <summary>
    /// At +10 minutes the first event is exactly one window old and still counts (3); at +11
    /// minutes and one tick, the events at Now and +1 minute are both past the window, leaving the
    /// +10 event plus the new one (2).
    /// </summary>
    [Fact]
    public void FailuresOutsideTheWindowArePrunedAndTheBoundaryIsKept()
    {
        var tracker = new AuditFailureTracker();
        var window = TimeSpan.FromMinutes(10);
        tracker.Record("198.51.100.20", Now, window);
        tracker.Record("198.51.100.20", Now.AddMinutes(1), window);

        Assert.Equal(3, tracker.Record("198.51.100.20", Now.AddMinutes(10), window));
        Assert.Equal(2, tracker.Record("198.51.100.20", Now.AddMinutes(11).AddTicks(1), window));
    }
}
