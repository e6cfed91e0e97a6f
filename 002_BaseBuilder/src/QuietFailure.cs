using System;
using System.Collections.Generic;

namespace BaseBuilder
{
    // A class of failure that must degrade silently rather than kill the player's session:
    // per-frame hooks (a thrown exception unwinds past the mod's restore-on-the-way-up logic and
    // leaves the game frozen or frame-locked), and optional discovery steps whose absence is a legal
    // outcome the mod already handles. This reports each failure once with its identity so it stays
    // diagnosable; callers clear the memo when they retry the operation.
    internal static class QuietFailure
    {
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.Ordinal);

        internal static void Once(string where, Exception e)
        {
            // Only the first failure for each key is logged; later ones, even with different
            // exceptions, stay silent.
            if (!Reported.Add(where)) return;
            // When no mod instance exists, nothing is logged, but the key still counts as
            // reported.
            BuilderMod.Instance?.LoggerInstance.Warning(where + " failed and was skipped (logged once): " + e.Message);
        }

        internal static void Clear()
        {
            Reported.Clear();
        }
    }
}
