/*
 * Keeps failed attempts per IP (ordinal key) in a sliding time window; each Record call appends
 * one failure, prunes every IP, and then summarizes what remains for that IP.
 */
namespace TorvaRix.ServerGuard.Core;

public sealed class AuditFailureTracker
{
	private sealed record Failure(DateTimeOffset OccurredAt, string? UserName, bool Correlated);

	private readonly Dictionary<string, List<Failure>> _failures = new(StringComparer.Ordinal);

	public int Record(string ip, DateTimeOffset occurredAt, TimeSpan window)
		=> Record(ip, occurredAt, null, false, window).FailureCount;

	public AuditFailureSummary Record(string ip, DateTimeOffset occurredAt, string? userName, bool correlated, TimeSpan window)
	{
		if (!_failures.TryGetValue(ip, out var failures))
			_failures[ip] = failures = [];
		failures.Add(new Failure(occurredAt, userName, correlated));
		// Pruning is measured back from occurredAt, so with a 5-minute window a failure at 10:06
		// drops one from 10:00 but keeps one from 10:03; stale entries of other IPs are removed
		// too.
		Prune(occurredAt, window);
		// Accounts are trimmed names, skipping blank and "-", then deduplicated and sorted
		// ignoring case.
		var accounts = failures
			.Select(x => x.UserName?.Trim())
			.Where(x => !string.IsNullOrWhiteSpace(x) && x != "-")
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Cast<string>()
			.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
			.ToArray();
		return new AuditFailureSummary(failures.Count, accounts.Length, accounts, failures.Count(x => x.Correlated));
	}

	public void Clear(string ip)
		=> _failures.Remove(ip);

	public void Prune(DateTimeOffset now, TimeSpan window)
	{
		foreach (var item in _failures.ToArray())
		{
			item.Value.RemoveAll(x => x.OccurredAt < now - window);
			if (item.Value.Count == 0) _failures.Remove(item.Key);
		}
	}
}

public sealed record AuditFailureSummary(int FailureCount, int DistinctAccountCount, IReadOnlyList<string> Accounts, int CorrelatedCount);
