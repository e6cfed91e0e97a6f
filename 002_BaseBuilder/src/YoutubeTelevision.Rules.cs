/*
 * Pure rules for keeping in-game YouTube televisions in sync and audible, plus two patches that
 * tell YoutubeTelevision when the game's TV interface opens or closes. Loudness scales volume by
 * distance and walls. Expected projects the shared playhead from its last update, and SeekTarget
 * and NextSeekLead add and tune a lead for seeks. Reconcile compares the local decoder with the
 * shared state and returns seek, play or pause flags.
 */
using System;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.TV;

namespace BaseBuilder;

[HarmonyPatch(typeof(TVInterface), "Close")]
internal static class YoutubeNativeTvClosePatch
{
    private static void Postfix(TVInterface __instance)
        => YoutubeTelevision.NativeClosed(__instance);
}

[HarmonyPatch(typeof(TVInterface), "Open")]
internal static class YoutubeNativeTvOpenPatch
{
    private static void Postfix(TVInterface __instance)
        => YoutubeTelevision.NativeOpened(__instance);
}

internal static class YoutubeTvRules
{
    internal const double FullVolumeDistance = 2.0;
    internal const double FadeStart = 12.0;
    internal const double SilentDistance = 20.0;
    internal const double WallMuffle = 0.4;
    internal const int MaxTelevisions = 16;
    internal const double MaxPosition = 86_400.0;
    internal const double DriftTolerance = 1.0;
    internal const double SettlingTolerance = 2.0;
    internal const double MaxSeekLead = 3.0;
    internal const double InitialSeekLead = 0.8;
    internal const double MaxTolerance = 3.0;
    internal const double MaxReportAge = 2.0;
    internal const float MinCorrectionInterval = 15f;
    /// <summary>
    /// At 16 m with slider 1, game 0.5 and no wall: falloff is 2/16 = 0.125 and fade is (20 − 16)/8
    /// = 0.5, giving 0.03125. At 20 m or more, or with any non-finite input, the result is 0.
    /// </summary>
    internal static double Loudness(double slider, double game, double distance, bool behindWall)
    {
        if (!double.IsFinite(distance) || distance < 0
            || distance >= SilentDistance || !double.IsFinite(slider) || !double.IsFinite(game))
            return 0;
        var falloff = distance <= FullVolumeDistance ? 1.0 : FullVolumeDistance / distance;
        var fade = distance <= FadeStart ? 1.0
            : (SilentDistance - distance) / (SilentDistance - FadeStart);
        return Math.Clamp(
            Math.Clamp(slider, 0, 1) * Math.Clamp(game, 0, 1)
            * falloff * fade * (behindWall ? WallMuffle : 1.0),
            0, 1);
    }
    /// <summary>
    /// Accepts exactly 11 characters drawn from A–Z, a–z, 0–9, '-' and '_'; null fails the pattern.
    /// </summary>
    internal static bool VideoId(string? text)
        => text is { Length: 11 } && text.All(c
            => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_');
    internal static bool Position(double value)
        => double.IsFinite(value) && value is >= 0 and <= MaxPosition;
    /// <summary>
    /// While playing, adds the seconds elapsed since updatedAt, which is in milliseconds. A clock
    /// that has moved backwards adds nothing. Position 10 updated 2,500 ms ago gives 12.5.
    /// </summary>
    internal static double Expected(
        double position, bool paused, long updatedAt, long now)
        => Math.Clamp(position
            + (paused ? 0 : Math.Clamp((now - updatedAt) / 1000.0, 0, MaxPosition)),
            0, MaxPosition);
    /// <summary>
    /// Each miss adds one second, up to 3: 0 misses gives 1 s, 1 miss gives 2 s, and 2 or more give
    /// 3 s.
    /// </summary>
    internal static double CorrectionTolerance(int misses)
        => Math.Min(MaxTolerance, DriftTolerance * (1 + Math.Clamp(misses, 0, 8)));
    /// <summary>
    /// Adds half the observed lag to the lead, so lead 0.8 with lag 0.4 becomes 1.0. A non-finite
    /// lead restarts from 0.8, and the result stays between 0 and 3.
    /// </summary>
    internal static double NextSeekLead(double lead, double observedLag)
    {
        var current = double.IsFinite(lead)
            ? Math.Clamp(lead, 0, MaxSeekLead) : InitialSeekLead;
        return double.IsFinite(observedLag)
            ? Math.Clamp(current + observedLag * 0.5, 0, MaxSeekLead)
            : current;
    }
    internal static double SeekTarget(double expected, double lead, bool paused)
        => Math.Clamp(expected
            + (paused || !double.IsFinite(lead)
                ? 0 : Math.Clamp(lead, 0, MaxSeekLead)),
            0, MaxPosition);
    /// <summary>
    /// Advances a playing, non-buffering report by its age, capped at 2 s, so 30 reported 0.5 s ago
    /// reads as 30.5. Any other report is returned unchanged.
    /// </summary>
    internal static double LocalPlayhead(
        double reported, bool paused, bool buffering, double ageSeconds)
        => Position(reported) && !paused && !buffering && double.IsFinite(ageSeconds)
            ? Math.Clamp(reported + Math.Clamp(ageSeconds, 0, MaxReportAge), 0, MaxPosition)
            : reported;
    internal static YoutubeDecoderAction Reconcile(
        double expected, bool sharedPaused, double localPosition,
        bool localPaused, bool ready, bool advertisement, bool buffering,
        bool ended, double duration, bool userControlPending,
        double tolerance = YoutubeTvRules.SettlingTolerance)
    {
        if (!ready || advertisement || userControlPending || !Position(expected)
            || !Position(localPosition)) return YoutubeDecoderAction.None;
        // A playing video that has ended within 0.25 s of the expected position gets no action, so
        // it isn't sought back.
        if (!sharedPaused && ended && Position(duration) && duration > 0
            && expected >= duration - 0.25)
            return YoutubeDecoderAction.None;
        var action = YoutubeDecoderAction.None;
        // No seek happens while buffering. A non-finite or non-positive tolerance falls back to 2
        // s, and a seek can be combined with a play or pause flag.
        if (!buffering && Math.Abs(localPosition - expected)
            > (double.IsFinite(tolerance) && tolerance > 0 ? tolerance
                : YoutubeTvRules.SettlingTolerance))
            action |= YoutubeDecoderAction.Seek;
        if (localPaused != sharedPaused)
            action |= sharedPaused
                ? YoutubeDecoderAction.Pause : YoutubeDecoderAction.Play;
        return action;
    }
    /// <summary>
    /// Both the shared and the local position must be within 0.25 s of the end, and the local one
    /// no more than 2 s past it.
    /// </summary>
    internal static bool NaturalEnd(double expected, bool sharedPaused, double position,
        double duration, bool ready, bool advertisement, bool buffering, bool ended)
        => !sharedPaused && ready && !advertisement && !buffering && ended
        && Position(expected) && Position(position) && Position(duration) && duration > 0
        && expected >= duration - 0.25 && position >= duration - 0.25
        && position <= duration + 2.0;
    internal static bool Revision(int expected, int current)
        => expected >= 0 && expected == current && current < int.MaxValue;
}

[Flags]
internal enum YoutubeDecoderAction
{
    None = 0,
    Seek = 1,
    Play = 2,
    Pause = 4,
}
