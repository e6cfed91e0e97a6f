using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BaseBuilder;

// Several save files can hold the same base, for example when a slot is saved more
// than once or when several games are kept on disk. Loading order is game-save load
// order, which is not the order the saves were written in, so the newest file wins
// and every other copy of that base is skipped.
internal sealed class PropertyLoadGuard
{
    internal const string Prefix = "bb_";

    private readonly bool _complete;
    private readonly Dictionary<string, (string Body, HashSet<string> OlderBodies)> _copies = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _loaded = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _skipped = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ambiguous = new(StringComparer.OrdinalIgnoreCase);

    internal readonly List<string> Notes = new();

    // complete=true means this guard has seen every copy that will load this run.
    internal PropertyLoadGuard(IEnumerable<(string File, string Text, DateTime Written)> files, bool complete = true)
    {
        _complete = complete;

        var bases = new List<(string File, string Code, string Json, DateTime Written)>();
        foreach (var (file, text, written) in files)
        {
            var match = CodeField.Match(text ?? "");
            if (match.Success && Readable(text))
                bases.Add((file, match.Groups[1].Value, Body(text), written));
        }

        foreach (var group in bases.GroupBy(b => b.Code, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
        {
            var ordered = group
                .OrderByDescending(b => b.Written)
                .ThenBy(b => b.File, StringComparer.Ordinal)
                .ToList();

            _copies[group.Key] = (
                ordered[0].Json,
                ordered.Skip(1).Select(b => b.Json).Where(body => body != ordered[0].Json).ToHashSet(StringComparer.Ordinal));

            Notes.Add($"{group.Count()} save files hold base {group.Key}; only the newest, \"{Path.GetFileName(ordered[0].File)}\", will load. Older copies were left untouched: {string.Join(", ", ordered.Skip(1).Select(f => "\"" + Path.GetFileName(f.File) + "\""))}.");
        }
    }

    // How many distinct base codes some game save holds more than once.
    internal int DuplicatedBases => _copies.Count;

    internal IReadOnlyList<string> Unresolved => _skipped.Where(code => !_loaded.Contains(code)).OrderBy(code => code, StringComparer.Ordinal).ToList();
    internal IReadOnlyList<string> Ambiguous => _ambiguous.OrderBy(code => code, StringComparer.Ordinal).ToList();

    private static string Body(string text) => (text ?? "").Trim('\uFEFF', ' ', '\t', '\r', '\n');
    private static bool Readable(string text) { try { using var document = JsonDocument.Parse(text); return document.RootElement.ValueKind == JsonValueKind.Object; } catch (JsonException) { return false; } }

    // Answers whether the copy handed to the load is the one meant to load, and
    // remembers that only one save file gets to load each base.
    internal bool ShouldLoad(string code, string text, out string note)
    {
        note = "";
        if (string.IsNullOrEmpty(code) || !code.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return true;

        if (_selected.Contains(code))
        {
            _skipped.Add(code);
            if (!_complete)
                _ambiguous.Add(code);
            note = "Skipped a second save file for base " + code + "; it was already loaded from another file.";
            return false;
        }
        if (_copies.TryGetValue(code, out var copy) && copy.OlderBodies.Contains(Body(text)))
        {
            _skipped.Add(code);
            note = "Skipped an older save file for base " + code + "; its newest file loads instead.";
            return false;
        }

        _selected.Add(code);
        return true;
    }

    // Records that a copy really loaded this run.
    internal void Loaded(string code)
    {
        if (!string.IsNullOrEmpty(code))
            _loaded.Add(code);
    }

    private static readonly Regex CodeField = new("\"PropertyCode\"\\s*:\\s*\"(bb_[0-9a-fA-F]{32})\"", RegexOptions.CultureInvariant);
}
