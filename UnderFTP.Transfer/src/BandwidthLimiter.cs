using System.Diagnostics;

namespace UnderFTP.Transfer;

/// <summary>
/// Simple token-bucket style bandwidth throttle shared across worker threads.
/// Limits are expressed in bytes per second; zero disables throttling.
/// </summary>
public sealed class BandwidthLimiter
{
    private readonly object _gate = new();
    private long _bytesPerSecond;
    private double _tokens;
    private long _lastTicks = Stopwatch.GetTimestamp();

    public BandwidthLimiter(long bytesPerSecond = 0)
    {
        _bytesPerSecond = Math.Max(0, bytesPerSecond);
    }

    public long BytesPerSecond
    {
        get => Interlocked.Read(ref _bytesPerSecond);
        // Interlocked keeps 64-bit reads and writes atomic across threads. Negative values clamp
        // to 0, meaning unlimited.
        set => Interlocked.Exchange(ref _bytesPerSecond, Math.Max(0, value));
    }

    public bool IsUnlimited => BytesPerSecond <= 0;

    /// <summary>
    /// Consumes budget for <paramref name="bytes"/>; blocks the caller until
    /// enough tokens are available so the aggregate rate stays under the limit.
    /// </summary>
    public void Acquire(int bytes, CancellationToken cancellationToken = default)
    {
        if (bytes <= 0)
        {
            return;
        }

        var owed = bytes;
        while (true)
        {
            var rate = BytesPerSecond;
            if (rate <= 0)
            {
                return;
            }

            double delay;
            lock (_gate)
            {
                var now = Stopwatch.GetTimestamp();
                var elapsedSeconds = (double)(now - _lastTicks) / Stopwatch.Frequency;
                // Moving the timestamp on every pass ensures each elapsed interval is credited
                // exactly once.
                _lastTicks = now;

                // Refill (capped at 2 seconds of budget to avoid bursts).
                var capacity = Math.Max(rate, 1) * 2.0;
                // At a rate of 1000 B/s the bucket holds at most 2000 tokens.
                _tokens = Math.Min(capacity, _tokens + (elapsedSeconds * rate));
                // The bytes are deducted once, before the first check, so a negative balance is the
                // debt that later refills must repay before writes may proceed.
                _tokens -= owed;
                owed = 0;

                if (_tokens >= 0)
                {
                    // Tokens are still positive after consuming this write's
                    // bytes: we are under the rate, so the caller may proceed
                    // immediately.
                    return;
                }

                // Over budget → compute how long to wait for the deficit to be
                // repaid. Cap individual waits so cancellation stays responsive.
                delay = -_tokens / rate;
                // With a rate of 1000 and tokens at -500, the raw delay is 0.5 s. It is capped to
                // 0.2 s, giving a 200 ms wait before re-checking.
                delay = Math.Min(delay, 0.2);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Rounds up to whole milliseconds and waits at least 1 ms, so a tiny deficit never
            // turns into a zero-length busy loop.
            var milliseconds = Math.Max(1, (int)Math.Ceiling(delay * 1000));
            if (cancellationToken.CanBeCanceled)
            {
                // WaitOne returns true when cancellation is signalled, which ends the wait early
                // and returns to the caller.
                if (cancellationToken.WaitHandle.WaitOne(milliseconds))
                {
                    return;
                }
            }
            else
            {
                Thread.Sleep(milliseconds);
            }
        }
    }
}
