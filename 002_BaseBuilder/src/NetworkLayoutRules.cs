using System;
using System.Collections.Generic;

namespace BaseBuilder;

// These rules decide across a machine boundary, so they live where the logic tests can
// reach them rather than inside the patches. Every input here has crossed FishNet.
public static class NetworkLayoutRules
{
    public static bool TryParse(string layout, out int furniture, out int property, out int total, out string hash)
    {
        furniture = property = total = 0;
        hash = "";
        var part = (layout ?? "").Split('|');
        // The layout is four fields separated by '|', such as "12|3|15|" and a 64-character hash;
        // at least one furniture piece and a positive total are required.
        if (part.Length != 4
            || !int.TryParse(part[0], out furniture)
            || !int.TryParse(part[1], out property)
            || !int.TryParse(part[2], out total)
            || furniture < 1 || property < 0 || total < 1
            || part[3].Length != 64) return false;
        hash = part[3];
        return true;
    }

    /// <summary>
    /// The total is ignored here; only furniture count, property count and the hash, compared
    /// case-insensitively, decide a match.
    /// </summary>
    public static bool Same(string host, string local)
        => TryParse(host, out int hf, out int hp, out _, out string hh)
        && TryParse(local, out int lf, out int lp, out _, out string lh)
        && hf == lf && hp == lp && string.Equals(hh, lh, StringComparison.OrdinalIgnoreCase);

    public static List<string> DifferentModels(string host, string local)
    {
        // A malformed fingerprint has no model list to diff. The numeric counts and hash
        // remain the authority for that case. This is explanation only.
        var hostModels = Models(host);
        var localModels = Models(local);
        var differences = new List<string>();
        // If either side is malformed or empty, no differences are reported, even though the
        // layouts may still differ.
        if (hostModels.Count == 0 || localModels.Count == 0) return differences;
        var ids = new SortedSet<string>(hostModels.Keys, StringComparer.Ordinal);
        ids.UnionWith(localModels.Keys);
        foreach (var id in ids)
            if (!hostModels.TryGetValue(id, out string hostCount)
                || !localModels.TryGetValue(id, out string localCount)
                || hostCount != localCount) differences.Add(id);
        return differences;
    }

    internal static Dictionary<string, string> Models(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int split = item.IndexOf('=');
            // Entries without '=' or with an empty name are dropped, and a repeated name keeps its
            // last value.
            if (split > 0) result[item[..split]] = item[(split + 1)..];
        }
        return result;
    }
}
