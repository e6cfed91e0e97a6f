namespace BaseBuilder;

/// <summary>
/// Cadence of applying a synced layout to the floor.
/// </summary>
internal static class LobbySyncTiming
{
    /// <summary>Seconds between fixes for a layout that should have arrived but did not.</summary>
    internal const float RetrySeconds = 1f;

    /// <summary>How often the cached layout is re-applied, in seconds. Unresolved identities
    /// are retried rapidly; steady state checks idle.</summary>
    internal static float PollSeconds(bool unresolved) => unresolved ? 0.05f : 0.5f;

    /// <summary>Whether an unfinished application is due another fix.</summary>
    internal static bool RetryDue(float elapsed) => elapsed >= RetrySeconds;
}
