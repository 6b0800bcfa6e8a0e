/*
 * Data records for an IP block and an IP's past strikes, plus a check for which blocks were made
 * recently.
 */
using System.Text.Json;

namespace TorvaRix.ServerGuard.Core;

public sealed record TemporaryIpBlock(
	string IpAddress,
	DateTimeOffset BlockedAt,
	DateTimeOffset ExpiresAt,
	int FailureCount,
	string RuleName,
	int StrikeCount = 1,
	bool IsPermanent = false,
	bool RuleVerified = false,
	DateTimeOffset? RuleVerifiedAt = null,
	string? BlockReason = null,
	string? LogonType = null,
	IReadOnlyList<string>? Accounts = null,
	long? EvidenceRecordId = null,
	string? FailureStatus = null,
	bool CredentialValidationMatched = false);

public sealed record IpBlockHistory(string IpAddress, int StrikeCount, DateTimeOffset LastBlockedAt);

public static class IpBlockDisplayPolicy
{
	public static readonly TimeSpan RecentWindow = TimeSpan.FromHours(12);

	/// <summary>
	/// The cutoff is inclusive: with now at 20:00, a block made at 08:00 or later counts as recent.
	/// </summary>
	public static bool IsRecent(TemporaryIpBlock block, DateTimeOffset now)
		=> block.BlockedAt >= now - RecentWindow;
}
