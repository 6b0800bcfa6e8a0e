/*
 * Picks the next block level for an IP from its last block, escalating from a caller-sized
 * temporary block to seven days and then to permanent.
 */
namespace TorvaRix.ServerGuard.Core;

public sealed record ProgressiveBlockDecision(int StrikeCount, string Label, TimeSpan? Duration, bool IsPermanent);

public static class ProgressiveBlockPolicy
{
	public static readonly TimeSpan FirstRepeatWindow = TimeSpan.FromDays(7);
	public static readonly TimeSpan PermanentEscalationWindow = TimeSpan.FromDays(30);
	public static readonly TimeSpan SecondBlockDuration = TimeSpan.FromDays(7);

	public static ProgressiveBlockDecision Decide(IpBlockHistory? history, DateTimeOffset now, TimeSpan firstBlockDuration)
	{
		if (firstBlockDuration <= TimeSpan.Zero)
			throw new ArgumentOutOfRangeException(nameof(firstBlockDuration));

		var elapsedSinceLast = history is null ? TimeSpan.MaxValue : now - history.LastBlockedAt;
		// A strike escalates only when the repeat comes soon enough: strike 1 blocked 3 days ago
		// gives 2, but 10 days ago resets to 1; strike 2 within 30 days gives 3; 3 or more stays
		// permanent; no history gives 1.
		var strikeNumber = history?.StrikeCount switch
		{
			1 when elapsedSinceLast <= FirstRepeatWindow => 2,
			2 when elapsedSinceLast <= PermanentEscalationWindow => 3,
			>= 3 => 3,
			_ => 1
		};

		return strikeNumber switch
		{
			1 => new ProgressiveBlockDecision(1, "1차 임시 차단", firstBlockDuration, false),
			2 => new ProgressiveBlockDecision(2, "2차 장기 차단", SecondBlockDuration, false),
			_ => new ProgressiveBlockDecision(3, "3차 영구 차단", null, true)
		};
	}
}
