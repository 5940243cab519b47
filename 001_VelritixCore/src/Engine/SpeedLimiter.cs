using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Velritix.Core.Engine
{
    /// <summary>
    /// One instance is shared by every running HTTP and HLS download: each awaits it after every
    /// chunk it reads, so their combined rate stays near LimitKBps. The limit is read on every call,
    /// so a change applies to downloads already running.
    /// </summary>
    public sealed class SpeedLimiter
    {
        private readonly object _lock = new();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>The moment, on _clock, at which the bytes granted so far have been paid for.</summary>
        private double _paidUntilSec;

        /// <summary>0 means unlimited.</summary>
        public int LimitKBps { get; set; }

        public Task WaitAsync(int bytes, CancellationToken ct)
        {
            int limit = LimitKBps;
            if (limit <= 0 || bytes <= 0) return Task.CompletedTask;

            double delaySec;
            lock (_lock)
            {
                double now = _clock.Elapsed.TotalSeconds;
                // An idle spell earns no credit, so a burst after a pause cannot exceed the limit.
                double start = Math.Max(now, _paidUntilSec);
                _paidUntilSec = start + bytes / (limit * 1024.0);
                delaySec = _paidUntilSec - now;
            }
            return delaySec > 0.001 ? Task.Delay(TimeSpan.FromSeconds(delaySec), ct) : Task.CompletedTask;
        }
    }
}
