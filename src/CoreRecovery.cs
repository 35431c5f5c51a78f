/*
 * Failed arms a single pending restart and ignores repeats until TryBegin, once the due time is
 * reached, disarms it and counts the attempt; CancelPending disarms without counting, and Stable
 * zeroes the count when healthyFor reaches 60000.
 */
using System;
using System.Diagnostics;

namespace DordeVia
{
    // Back-off between core restarts of one session; times are Stopwatch timestamps.
    internal sealed class CoreRecovery
    {
        private long due;

        internal bool Waiting { get; private set; }
        internal int Attempts { get; private set; }

        internal void Failed(long now)
        {
            if (Waiting) return;
            Waiting = true;
            // By attempts begun: 0 gives 0 ms, 1 gives 2000, 2 gives 4000, 4 gives 16000, and 5 or
            // more give 32000 capped to 30000.
            long backoff = Attempts == 0 ? 0 : Math.Min(30000L, 2000L << Math.Min(Attempts - 1, 4));
            due = now + backoff * Stopwatch.Frequency / 1000;
        }

        internal bool TryBegin(long now)
        {
            if (!Waiting || now < due) return false;
            Waiting = false;
            Attempts++;
            return true;
        }

        internal long RetryAfterMilliseconds(long now)
        {
            return Waiting ? Math.Max(0, (due - now) * 1000 / Stopwatch.Frequency) : 0;
        }

        internal void CancelPending() { Waiting = false; }

        internal void Stable(long healthyFor)
        {
            if (healthyFor >= 60000) Attempts = 0;
        }
    }
}
