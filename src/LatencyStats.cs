/*
 * Keeps the last eight latency samples in a queue guarded by one lock, and reports their mean,
 * spread and a combined score only while the newest sample is at most three seconds old. Add trims
 * the queue and stamps the time. The readers check freshness and compute inside the same lock, so
 * both steps see the same samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DawControllerBleReceiver;

/// <summary>
/// 遅延統計 (直近8件のウィンドウ)。
/// 統計は3秒以上更新が無ければ無効(期限切れ)。
/// </summary>
internal sealed class LatencyStats
{
    private const int Window = 8;
    private static readonly TimeSpan Freshness = TimeSpan.FromSeconds(3);
    private readonly object _lock = new();
    private readonly Queue<double> _samples = new();
    private DateTime _lastAdd = DateTime.MinValue;

    public void Add(double ms)
    {
        lock (_lock)
        {
            _samples.Enqueue(ms);
            while (_samples.Count > Window) _samples.Dequeue();
            _lastAdd = DateTime.Now;
        }
    }

    public bool IsFresh
    {
        get { lock (_lock) return _samples.Count > 0 && DateTime.Now - _lastAdd <= Freshness; }
    }

    public double? Average
    {
        get
        {
            lock (_lock) return IsFreshUnlocked() ? _samples.Average() : null;
        }
    }

    public double? Jitter
    {
        get
        {
            lock (_lock)
            {
                if (!IsFreshUnlocked() || _samples.Count < 2) return null;
                double avg = _samples.Average();
                // This is the population standard deviation (divided by Count, not Count−1). For
                // example, samples 10 and 20 have a mean of 15, squared deviations summing to 50,
                // and 50/2 = 25, so the jitter is 5. Score is then 15 + 5×2 = 25.
                return Math.Sqrt(_samples.Sum(x => (x - avg) * (x - avg)) / _samples.Count);
            }
        }
    }

    /// <summary>選択候補の並べ替え用スコア = 平均遅延 + ジッタ×2 (小さいほど良い)</summary>
    public double? Score
    {
        get { double? a = Average, j = Jitter; return a == null ? null : a.Value + (j ?? 0) * 2; }
    }

    private bool IsFreshUnlocked() => _samples.Count > 0 && DateTime.Now - _lastAdd <= Freshness;
}
