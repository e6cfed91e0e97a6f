/*
 * Estimates a host's current clock time from timestamped replies measured against a local
 * monotonic clock. TrySample turns one reply's server time, together with the local send and
 * receive times, into a sample, and rejects bad values and round trips over 3000 ms. TryBest
 * chooses, among samples still inside a time window, the one with the shortest round trip.
 * TryProject then advances that sample's server time by half its round trip plus the time elapsed
 * since it arrived.
 */
using System;
using System.Collections.Generic;

namespace BaseBuilder;

internal readonly record struct YoutubeClockSample(long ServerMilliseconds,
    double ReceivedMonotonicMilliseconds, double RttMilliseconds);

internal static class YoutubeClockRules
{
    internal const double MaxRoundTripMilliseconds = 3000;
    internal static bool TrySample(long serverMilliseconds, double sentMonotonicMilliseconds,
        double receivedMonotonicMilliseconds, out YoutubeClockSample sample)
    {
        sample = default;
        // Requires positive server time kept at least 3000 ms below long.MaxValue, finite
        // non-negative local times, and a receive time not before the send time.
        if (serverMilliseconds <= 0 || serverMilliseconds > long.MaxValue - 3000
            || !double.IsFinite(sentMonotonicMilliseconds)
            || !double.IsFinite(receivedMonotonicMilliseconds)
            || sentMonotonicMilliseconds < 0
            || receivedMonotonicMilliseconds < sentMonotonicMilliseconds)
            return false;
        var rtt = receivedMonotonicMilliseconds - sentMonotonicMilliseconds;
        if (rtt > MaxRoundTripMilliseconds) return false;
        sample = new(serverMilliseconds, receivedMonotonicMilliseconds, rtt);
        return true;
    }
    internal static bool TryBest(IReadOnlyList<YoutubeClockSample>? samples,
        double nowMonotonicMilliseconds, double windowMilliseconds,
        out YoutubeClockSample best)
    {
        best = default; var found = false;
        if (samples == null || !double.IsFinite(nowMonotonicMilliseconds)
            || !double.IsFinite(windowMilliseconds) || windowMilliseconds <= 0)
            return false;
        foreach (var sample in samples)
        {
            // Skips samples that TryProject rejects, such as ones received after now, and samples
            // older than the window.
            if (!TryProject(sample, nowMonotonicMilliseconds, out _)
                || nowMonotonicMilliseconds - sample.ReceivedMonotonicMilliseconds > windowMilliseconds)
                continue;
            // The shorter round trip wins because its midpoint estimate can be off by at most half
            // that round trip; on a tie the newer sample wins. With round trips of 80 ms and 40
            // ms, the 40 ms sample is chosen.
            if (!found || sample.RttMilliseconds < best.RttMilliseconds
                || (sample.RttMilliseconds == best.RttMilliseconds
                    && sample.ReceivedMonotonicMilliseconds > best.ReceivedMonotonicMilliseconds))
            { best = sample; found = true; }
        }
        return found;
    }
    internal static bool TryProject(YoutubeClockSample sample,
        double nowMonotonicMilliseconds, out long hostNowMilliseconds)
    {
        hostNowMilliseconds = 0;
        if (sample.ServerMilliseconds <= 0
            || !double.IsFinite(sample.ReceivedMonotonicMilliseconds)
            || sample.ReceivedMonotonicMilliseconds < 0
            || !double.IsFinite(sample.RttMilliseconds) || sample.RttMilliseconds < 0
            || sample.RttMilliseconds > MaxRoundTripMilliseconds
            || !double.IsFinite(nowMonotonicMilliseconds)
            || nowMonotonicMilliseconds < sample.ReceivedMonotonicMilliseconds)
            return false;
        var elapsed = nowMonotonicMilliseconds - sample.ReceivedMonotonicMilliseconds;
        // Example: server time 1,000,000, round trip 200, received at 5,000 and now 5,300 gives
        // 1,000,000 + 100 + 300 = 1,000,400. Adding half the round trip assumes the reply took as
        // long to come back as the request took to go out.
        var projected = sample.ServerMilliseconds + sample.RttMilliseconds / 2 + elapsed;
        if (!double.IsFinite(projected) || projected < 1 || projected >= long.MaxValue)
            return false;
        hostNowMilliseconds = (long)Math.Round(projected, MidpointRounding.AwayFromZero);
        return true;
    }
}
