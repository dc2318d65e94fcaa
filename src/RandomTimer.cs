using System;
using System.Threading;
using System.Threading.Tasks;

namespace SignalRCore
{
    public static class RandomTimer
    {
        // Waits a random time between i_MinMs and i_MinMs * 2^i_Attempt, never more than i_MaxMs.
        // The bound is computed in double, so a large attempt gives i_MaxMs instead of overflowing.
        public static Task BackoffDelay(int i_Attempt, CancellationToken i_Token, int i_MinMs, int i_MaxMs)
        {
            double upperMs = Math.Min(i_MaxMs, i_MinMs * Math.Pow(2, i_Attempt));
            return Task.Delay(Random.Shared.Next(i_MinMs, (int)upperMs + 1), i_Token);
        }
    }
}
