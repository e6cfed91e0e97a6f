/*
 * Replaces identifying text in report strings with placeholder labels: the machine name, the user
 * name and known player names become fixed labels, the folder name after a drive's Users folder
 * becomes <user>, and 17-digit numbers with the SteamId prefix become numbered labels. Learn adds
 * player names found next to such IDs, so it has to run before Clean for those names to be
 * replaced. Both label numberings start at 1 and last for the instance's lifetime.
 */
using System.Text.RegularExpressions;

namespace BaseBuilder;

internal sealed class ReportPrivacy
{
    private const RegexOptions Options = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;
    private static readonly Regex UserFolder = new(@"(?<=\b[A-Z]:[\\/]+Users[\\/]+)[^\\/\r\n""'<>|*?]+", Options);
    private static readonly Regex SteamId = new(@"(?<![0-9])7656119[0-9]{10}(?![0-9])", RegexOptions.CultureInvariant);
    private static readonly Regex NamedId = new(@"(?:player name data:|player variables for)[ \t]+(?<name>[^\r\n()]{1,64}?)[ \t]*\(7656119[0-9]{10}\)", Options);

    private static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase)
    {
        "user", "users", "admin", "administrator", "owner", "player", "default",
        "public", "guest", "host",
    };

    private readonly Dictionary<string, string> _ids = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _words = new(StringComparer.OrdinalIgnoreCase);
    private int _players;

    internal ReportPrivacy(string userName, string machineName, IEnumerable<string> playerNames)
    {
        // The machine name is added first, so a user name equal to it keeps the <pc> label.
        Add(machineName, "<pc>");
        Add(userName, "<user>");
        foreach (string name in playerNames) AddPlayer(name);
    }

    private bool Add(string word, string label)
    {
        word = word?.Trim();
        // Returns false for names under three characters, generic words and repeats, so a rejected
        // name never uses up a player number.
        if (string.IsNullOrEmpty(word) || word.Length < 3 || Generic.Contains(word) || _words.ContainsKey(word)) return false;
        _words[word] = label;
        return true;
    }

    private void AddPlayer(string name)
    {
        if (Add(name, "<player-" + (_players + 1) + ">")) _players++;
    }

    internal void Learn(string text)
    {
        foreach (Match match in NamedId.Matches(text)) AddPlayer(match.Groups["name"].Value);
    }

    internal string Clean(string text)
    {
        text = UserFolder.Replace(text, "<user>");
        // Longest words go first, so a longer name is not split by a shorter one it contains.
        foreach (KeyValuePair<string, string> pair in _words.OrderByDescending(p => p.Key.Length))
            text = Regex.Replace(text, @"(?<![\p{L}\p{N}_])" + Regex.Escape(pair.Key) + @"(?![\p{L}\p{N}_])",
                pair.Value, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        return SteamId.Replace(text, match =>
        {
            // The same ID gets the same label on every call: the first new ID becomes
            // <steam-id-1>, the second <steam-id-2>.
            if (!_ids.TryGetValue(match.Value, out string label)) _ids[match.Value] = label = "<steam-id-" + (_ids.Count + 1) + ">";
            return label;
        });
    }
}
