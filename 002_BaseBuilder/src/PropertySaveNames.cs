using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BaseBuilder;

/// <summary>
/// Decides what a player's bases are called. A name must not collide with
/// another of the player's bases, with a name the native game shows, or
/// with a name Windows reserves for a device.
/// </summary>
internal static class PropertySaveNames
{
    internal const string Unnamed = "Unnamed Base";

    // Windows-reserved device names the game's file writer would reject.
    private static readonly Regex DeviceName = new(
        "^(con|prn|aux|nul|com[1-9]|lpt[1-9])$",
        RegexOptions.CultureInvariant);

    /// <summary>How long a base name may be.</summary>
    internal const int MaxBaseName = 32;

    /// <summary>The normalised name a base's duplicates are compared under:
    /// trimmed, without trailing dots and spaces, lower-case.</summary>
    internal static string Key(string name) =>
        name.Trim().TrimEnd('.', ' ').ToLowerInvariant();

    /// <summary>
    /// Whether a key can name a save. Windows resolves a device name by the
    /// text before its first full stop, so that part must not be a device
    /// name.
    /// </summary>
    internal static bool Usable(string key)
    {
        // An empty key, such as a name of only dots and spaces, can never name a save.
        if (key.Length == 0) return false;
        // "con.txt" and "con ." both yield the stem "con", so both are refused.
        string stem = key.Split('.')[0].TrimEnd(' ');
        return !DeviceName.IsMatch(stem);
    }

    private static string Suffixed(string name, string suffix)
    {
        int stop = name.IndexOf('.');
        // The suffix goes on the end unless the name is unusable only because of its stem; then it
        // goes before the first full stop, so "con.base" becomes "con 2.base" and the stem is no
        // longer a device name.
        if (stop < 0 || Usable(Key(name))) return name + suffix;
        return name.Insert(stop, suffix);
    }

    /// <summary>
    /// The wanted name, or the first numbered form of it, that is not taken
    /// and can name a save.
    /// </summary>
    internal static string FreeBaseName(string wanted,
        IEnumerable<string> taken)
    {
        HashSet<string> claimed = new(
            taken.Where(n => !string.IsNullOrWhiteSpace(n)).Select(Key),
            StringComparer.Ordinal);
        // Blank names fall back to the default; the result is trimmed and cut to the length limit
        // before any collision check.
        string name = string.IsNullOrWhiteSpace(wanted) ? Unnamed : wanted.Trim();
        if (name.Length > MaxBaseName)
            name = name.Substring(0, MaxBaseName).TrimEnd();
        if (!claimed.Contains(Key(name)) && Usable(Key(name))) return name;
        // Tries "name 2", "name 3" and so on; the name is shortened first so the suffixed form
        // still fits in 32 characters.
        for (int n = 2; n < 100000; n++)
        {
            string suffix = " " + n;
            string shortened = name.Length + suffix.Length > MaxBaseName
                ? name.Substring(0, MaxBaseName - suffix.Length).TrimEnd()
                : name;
            string candidate = Suffixed(shortened, suffix);
            if (!claimed.Contains(Key(candidate)) && Usable(Key(candidate)))
                return candidate;
        }
        // Reached only after every number up to 99999 is taken or unusable.
        throw new InvalidOperationException("No free base name.");
    }

    /// <summary>
    /// Why a base cannot be called this, measured against the player's other
    /// bases and every game property. Null if the name is free. The message
    /// goes to the player.
    /// </summary>
    internal static string? NameProblem(string name,
        IEnumerable<string> otherBases, IEnumerable<string> gameNames)
    {
        string key = Key(name);
        if (!Usable(key)) return "That name can't be used. Pick a different name.";
        // Game property names are checked before the player's other bases, so that message wins
        // when both clash.
        if (gameNames.Any(n => !string.IsNullOrWhiteSpace(n) && Key(n) == key))
            return "The game already has a property called that. Pick a different name.";
        if (otherBases.Any(n => !string.IsNullOrWhiteSpace(n) && Key(n) == key))
            return "Another base is already called that. Pick a different name.";
        return null;
    }

    /// <summary>
    /// A distinct saved name for each base of a player. Bases are taken in
    /// order of their property key; one whose name is already taken
    /// receives " (2)", " (3)", and so on up to the first number not taken.
    /// </summary>
    internal static Dictionary<string, string> Unique(
        IEnumerable<(string PropertyKey, string SavedName)> bases,
        IEnumerable<string> reserved)
    {
        HashSet<string> used = new(
            reserved.Where(n => !string.IsNullOrWhiteSpace(n)).Select(Key),
            StringComparer.Ordinal);
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        // Ordinal ordering by property key makes the numbering the same however the bases arrive.
        foreach ((string property, string wanted) in bases
            .OrderBy(b => b.PropertyKey, StringComparer.Ordinal))
        {
            // A repeated property key keeps the name given to its first entry.
            if (result.ContainsKey(property)) continue;
            string baseName = string.IsNullOrWhiteSpace(wanted)
                ? Unnamed : wanted.Trim();
            string saved = baseName;
            int n = 2;
            // Unlike FreeBaseName this neither shortens nor limits the name, and the loop runs
            // until a free form is found.
            while (used.Contains(Key(saved)) || !Usable(Key(saved)))
                saved = Suffixed(baseName, " (" + n++ + ")");
            // Each name chosen is reserved at once, so later bases cannot take it.
            used.Add(Key(saved));
            result[property] = saved;
        }
        return result;
    }
}
