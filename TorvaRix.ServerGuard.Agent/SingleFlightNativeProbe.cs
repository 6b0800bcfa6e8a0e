namespace TorvaRix.ServerGuard.Agent;

/// <summary>
/// 네이티브 진단을 한 번에 하나만 실행하고, 응답이 지연되는 작업을 누적하지 않습니다.
/// 호출자는 WaitAsync로 제한 시간까지 기다리며, 시간 초과 시 TimeoutException을 던지고 실행 중인 작업은 다음 호출이 이어받습니다.
/// </summary>
internal sealed class SingleFlightNativeProbe<T>
{
    private readonly Func<T> _operation;
    private readonly object _sync = new();
    private Task<T>? _active;

    public SingleFlightNativeProbe(Func<T> operation) => _operation = operation;

    internal async Task<T> RunAsync(TimeSpan timeout, string operationName, CancellationToken ct)
    {
        Task<T> active;
        lock (_sync)
        {
            // Reuses an unfinished task, so a stalled native call is never started twice; a caller
            // that times out leaves it running for the next caller to await.
            _active ??= Task.Run(_operation);
            active = _active;
        }

        try
        {
            return await active.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            throw new TimeoutException(
                $"{operationName}이(가) {timeout.TotalSeconds:0}초 안에 완료되지 않았습니다. 동일 검사가 끝날 때까지 중복 실행하지 않습니다.",
                ex);
        }
        finally
        {
            // Only a finished task is cleared, and only if no newer one replaced it; a faulted run
            // is cleared too, so the next call retries.
            if (active.IsCompleted)
            {
                lock (_sync)
                {
                    if (ReferenceEquals(_active, active)) _active = null;
                }
            }
        }
    }
}
