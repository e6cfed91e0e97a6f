/*
 * Maps internal message strings to the wording players see. Show turns null into an empty string
 * and sends all other text through Plain, since Detailed is fixed to false. Plain first tries a
 * whole-message match, then a list of prefixes whose entire message is replaced. Only when neither
 * hits does it edit the text itself: it cuts everything from the recovery-snapshot marker onward,
 * then drops the bracketed cause from a damaged-file message.
 */
using System;
using System.Collections.Generic;

namespace BaseBuilder;

/// <summary>
/// Keeps player-facing text plain.
///
/// Diagnostic labels (authorization, reconciliation, rollback, component
/// restoration) exist for logs and tests. They are replaced with one plain
/// line before text reaches the screen, helper or terminal.
///
/// A damaged building file keeps its message, shortened, so the player is
/// still pointed at the backup.
/// </summary>
internal static class PlayerText
{
    /// <summary>
    /// The single replacement for every not-ready-yet message in the exact table, so several
    /// internal wordings collapse into one line.
    /// </summary>
    private const string Loading =
        "Still loading, try again in a moment.";
    /// <summary>
    /// Replaces each placement rejection in the exact table, whatever the internal cause.
    /// </summary>
    private const string Placed = "That can't be placed there.";
    /// <summary>
    /// Replaces malformed, unknown or over-limit building, undo and interaction requests.
    /// </summary>
    private const string Retry = "That didn't work. Try again.";
    /// <summary>
    /// Shared by the exact furnishing messages and the furnishing prefixes, so every furnishing
    /// identity or restoration failure tells the player that a reload is enough.
    /// </summary>
    private const string Furniture =
        "A piece of furniture didn't load properly. Reload the lobby; "
        + "nothing was lost.";
    /// <summary>
    /// Replaces every order authorization and identity failure, apart from the shop refusal, which
    /// keeps its own no-payment line.
    /// </summary>
    private const string Order =
        "That order couldn't go through. Refresh your cart and try again.";
    /// <summary>
    /// Shared by the TV playback-limit and unknown-control messages.
    /// </summary>
    private const string Television =
        "The TV couldn't do that. Try again.";
    /// <summary>
    /// Keeps the lower-case opening of the prefixed messages it replaces and stops where their
    /// technical cause after the colon begins.
    /// </summary>
    private const string FloorsNotReady =
        "the base's furniture floors are not ready yet";
    /// <summary>
    /// Returned only when the browser companion is reported as not installed.
    /// </summary>
    private const string NoYoutube =
        "YouTube needs the Nexus Mods download.";
    /// <summary>
    /// Shared by the companion start failure, both browser prefixes and process-start errors, so
    /// every failure to run it reads the same.
    /// </summary>
    private const string YoutubeStopped =
        "YouTube stopped. Trying again shortly.";
    /// <summary>
    /// Internal, so code outside this class can show it. Plain itself never returns it.
    /// </summary>
    internal const string YoutubeDownload =
        "YouTube on TVs needs the full download from Nexus Mods.";
    /// <summary>
    /// The exact table also maps this text to itself, so the message passes through Plain unchanged
    /// rather than being cut.
    /// </summary>
    internal const string NoWebView2 =
        "YouTube on TVs needs Microsoft Edge WebView2. Install the "
        + "WebView2 Runtime from Microsoft, then restart the game.";
    /// <summary>
    /// Likewise mapped to itself in the exact table, so it comes back exactly as written.
    /// </summary>
    internal const string NoLinux =
        "YouTube on TVs doesn't work on Linux or Steam Deck yet: it needs "
        + "Microsoft Edge WebView2, which doesn't run under Proton.";

    // Always off: every helper message shows the short everyday wording.
    internal static bool Detailed => false;

    /// <summary>
    /// With Detailed fixed to false, the raw text is never shown.
    /// </summary>
    internal static string Show(string? text) =>
        text == null ? "" : Detailed ? text : Plain(text);

    // Exact messages are replaced wholesale. These are things an unlucky
    // player can actually hit, so each gets a sentence they can act on.
    private static readonly Dictionary<string, string> Exact =
        new(StringComparer.Ordinal)
        {
            ["Wait until the base and native game finish loading."] =
                Loading,
            ["YouTube on TVs needs Microsoft Edge WebView2. Install the "
                + "WebView2 Runtime from Microsoft, then restart the "
                + "game."] = NoWebView2,
            ["YouTube on TVs doesn't work on Linux or Steam Deck yet: it "
                + "needs Microsoft Edge WebView2, which doesn't run under "
                + "Proton."] = NoLinux,
            ["The player's base session is not ready."] = Loading,
            ["Host is not ready to build."] = Loading,
            ["Player is not loaded in this session."] = Loading,
            ["The supporting floor is unavailable."] = Placed,
            ["Invalid furniture placement coordinates."] = Placed,
            ["The furniture has no compatible native footprint."] =
                Placed,
            ["The supporting floor's coordinate frame is unavailable."] =
                Placed,
            ["The entire furniture footprint needs clear, connected "
                + "floors on this storey."] =
                "The whole item needs clear floor underneath it.",
            ["The entire free-placed furniture footprint needs floor "
                + "underneath it."] =
                "The whole item needs floor underneath it.",
            ["The supporting wall is unavailable."] = Placed,
            ["Invalid wall furnishing position."] = Placed,
            ["The furnishing has no native wall placement bounds."] =
                Placed,
            ["The supporting base floor has not registered yet."] =
                Placed,
            ["The supporting base wall has not registered yet."] =
                Placed,
            ["Invalid furniture identity."] = Placed,
            ["A placed furnishing must contain exactly one item."] =
                Placed,
            ["Existing furniture cannot change its item identity or "
                + "per-instance data."] = Placed,
            ["The network furniture prefab does not match its item "
                + "definition."] = Placed,
            ["The furnishing was not spawned by this player."] = Placed,
            ["This furniture identity is already in use."] = Placed,
            ["Invalid building transaction."] = Retry,
            ["Incompatible building request."] = Retry,
            ["Unknown building action."] = Retry,
            ["Invalid new foundation."] = Retry,
            ["Invalid foundation origin."] = Retry,
            ["Empty foundation origin."] = Retry,
            ["Duplicate or invalid building piece."] = Retry,
            ["Invalid furniture interaction."] = Retry,
            ["Furniture interaction limit reached."] = Retry,
            ["Undo exceeds transaction limit."] = Retry,
            ["Invalid undo transaction."] = Retry,
            ["Remote inventory authorization is required."] = Retry,
            ["Conflicting native furnishing initialization arrived for "
                + "one network object. Reload the lobby; its item was "
                + "not changed."] = Furniture,
            ["Too many furnishings are waiting for their native supports. "
                + "Reload the lobby; its items were not changed."] =
                Furniture,
            ["A pending furnishing changed native identity or placement. "
                + "Reload the lobby; its item was not changed."] =
                Furniture,
            ["A retained furnishing item changed before native "
                + "restoration. Reload the lobby; its item was not "
                + "changed."] = Furniture,
            ["Native save failed; the recovery snapshot was retained."] =
                "The game's save failed; a backup of your base was kept.",
            ["The order could not be authorized."] = Order,
            ["This order ID already belongs to a different cart."] = Order,
            ["The requesting player or order identity changed."] = Order,
            ["This order does not use a custom bay or Big John's."] = Order,
            ["The native store refused this order. No payment was made."] =
                "The shop refused this order. No payment was made.",
            ["This water container has no complete native refill model."] =
                "This can't be refilled here.",
            ["The native tap interaction could not start."] =
                "The tap didn't start. Try again.",
            ["Too many TVs have active playback state."] = Television,
            ["Unknown TV control."] = Television,
            ["The YouTube browser companion is not installed."] =
                NoYoutube,
            ["The YouTube browser companion could not start."] =
                YoutubeStopped
        };

    // Prefixes carry a specific cause on the end of a sentence the player
    // does not need. Keep the short part, drop the technical tail.
    private static readonly (string Prefix, string Replacement)[] Prefixes =
    {
        ("Could not retain the native furnishing item: ",
            Furniture),
        ("The retained furnishing item is no longer readable: ",
            Furniture),
        ("Native furnishing restoration failed: ",
            Furniture),
        ("the base's furniture floors are not ready: A required "
            + "furnishing floor is not registered: ", FloorsNotReady),
        ("the base's furniture floors are not ready: A furnishing floor "
            + "GUID belongs to a different object: ", FloorsNotReady),
        ("the base's furniture floors are not ready: A furnishing wall or "
            + "ceiling surface is not registered: ", FloorsNotReady),
        ("the save check failed: ", "the save check failed (see the log)"),
        ("the base could not be restored during loading: ",
            "the base could not be restored during loading (see the log)"),
        ("the building file could not be written: ",
            "the building file could not be written (see the log); it "
            + "will be checked on the next load"),
        ("Base restoration failed; saving is blocked. ",
            "Base restoration failed; saving is blocked. See the log for "
            + "details."),
        ("YouTube browser unavailable: ",
            YoutubeStopped),
        ("The YouTube browser closed.",
            YoutubeStopped),
        ("An error occurred trying to start process ",
            YoutubeStopped)
    };

    // Cut wherever these begin, before the damaged-file check so every part
    // of the tale is already gone when that point is clipped away.
    private const string Snapshot = " Recovery snapshot: ";
    /// <summary>
    /// Its last two characters are the space and the opening bracket. Plain drops them when
    /// splicing, so the kept part ends at "damaged".
    /// </summary>
    private const string Damaged =
        "BaseBuilder.json in this save is damaged (";

    /// <summary>
    /// An exact or prefix hit returns at once. The snapshot cut and the bracket removal therefore
    /// only touch messages that neither table names.
    /// </summary>
    internal static string Plain(string text)
    {
        if (text.Length == 0) return text;
        // The dictionary uses ordinal comparison against the whole string, so any change in case,
        // punctuation or trailing spaces misses.
        if (Exact.TryGetValue(text, out string? whole)) return whole;
        // Prefixes are tried in array order and the first match wins. The whole message is
        // replaced, including the cause after the prefix.
        foreach ((string prefix, string replacement) in Prefixes)
            if (text.StartsWith(prefix, StringComparison.Ordinal))
                return replacement;

        // Everything from the marker onward is dropped, including its leading space: "Save failed.
        // Recovery snapshot: x" becomes "Save failed.".
        int tail = text.IndexOf(Snapshot, StringComparison.Ordinal);
        if (tail >= 0) text = text.Substring(0, tail);

        // A damaged file keeps its point: the player is sent to the backup.
        // Only the technical cause in brackets is dropped.
        int damage = text.IndexOf(Damaged, StringComparison.Ordinal);
        // Only the first occurrence of the damaged-file text is handled.
        if (damage >= 0)
        {
            // The closing bracket is found through one of two known follow-on sentences, searched
            // from the marker onward, with the backup sentence tried first. A bracket followed by
            // anything else leaves the text as it is.
            int end = text.IndexOf(
                "). BaseBuilder.json.bak holds", damage,
                StringComparison.Ordinal);
            if (end < 0)
                end = text.IndexOf(
                    "). Restore a full game backup.", damage,
                    StringComparison.Ordinal);
            // "BaseBuilder.json in this save is damaged (bad token). BaseBuilder.json.bak holds
            // ..." keeps the text up to "damaged", drops " (bad token)" and resumes at ".
            // BaseBuilder.json.bak holds ...".
            if (end > damage)
                text = text.Substring(0, damage + Damaged.Length - 2)
                    + text.Substring(end + 1);
        }
        // Text that matched neither table comes back with only these two cuts applied, or
        // untouched if neither marker appears.
        return text;
    }
}
