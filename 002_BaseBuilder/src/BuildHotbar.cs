/*
 * Keeps the ten build-hotbar slots as one comma-separated preference string of piece names. Pins
 * reads that string, parses it and caches the result; Pin and Reset write a new string and save
 * the preference file. Until Initialize has created the entry, Pins returns the defaults and Pin
 * and Reset change nothing.
 */
using System;
using System.Linq;
using MelonLoader;

namespace BaseBuilder;

// The player's chosen shapes for the ten build-hotbar slots. Pins persist.
static class BuildHotbar
{
    internal const int Slots = 10;
    static MelonPreferences_Entry<string> _pins;
    static MelonPreferences_Category _preferences;
    internal static readonly PieceKind[] Defaults =
    [
        PieceKind.Foundation, PieceKind.Floor, PieceKind.Wall,
        PieceKind.Doorway, PieceKind.Window, PieceKind.LargeWindow,
        PieceKind.Stairs, PieceKind.FlatRoof, PieceKind.SlopedRoof, PieceKind.Railing,
    ];

    internal static void Initialize(MelonPreferences_Category preferences)
    {
        _preferences = preferences;
        // The default value is the Defaults array joined with commas, so a fresh preference file
        // starts with exactly the ten default pieces in order.
        _pins = preferences.CreateEntry("HotbarPins", string.Join(",", Defaults),
            "Hotbar pieces", "The ten building pieces on the build hotbar, in order.");
    }

    internal static PieceKind[] Pins
    {
        get
        {
            string text = _pins?.Value ?? "";
            // Parsing happens only when the stored text changes. Callers get the shared cached
            // array, which is why Pin edits a copy.
            if (text == _cachedText) return _cached;
            PieceKind[] value = Parse(text);
            _cachedText = text;
            _cached = value;
            return value;
        }
    }
    static PieceKind[] _cached = Defaults.ToArray();
    static string _cachedText = "";

    internal static PieceKind[] Parse(string text)
    {
        // Starting from a copy of the defaults means an unknown name, or a shape not offered by
        // the quickbar, keeps that slot's default. For example, "Wall,Bogus" gives Wall in slot 0
        // and Floor in slot 1. Entries past the tenth are ignored, and duplicates are not removed.
        PieceKind[] result = Defaults.ToArray();
        string[] parts = text.Split(',', StringSplitOptions.TrimEntries);
        for (int i = 0; i < Slots && i < parts.Length; i++)
            if (Enum.TryParse<PieceKind>(parts[i], out PieceKind kind)
                && BuildQuickbar.Shapes.Contains(kind)) result[i] = kind;
        return result;
    }

    internal static int IndexOf(PieceKind kind) => Array.IndexOf(Pins, kind);

    // Put a piece on a slot; if it was elsewhere, move it rather than duplicate.
    internal static void Pin(int slot, PieceKind kind)
    {
        if (slot < 0 || slot >= Slots) return;
        PieceKind[] pins = Pins.ToArray();
        int old = Array.IndexOf(pins, kind);
        // Swaps instead of duplicating. With the defaults, Pin(0, Wall) moves Foundation into slot
        // 2 and puts Wall in slot 0.
        if (old >= 0 && old != slot) pins[old] = pins[slot];
        pins[slot] = kind;
        if (_pins is not null) { _pins.Value = string.Join(",", pins); _preferences?.SaveToFile(false); }
    }

    internal static void Reset()
    {
        if (_pins is not null)
        {
            _pins.Value = string.Join(",", Defaults);
            _preferences?.SaveToFile(false);
        }
    }

    // The next slot offering a piece the player can actually build.
    internal static int Step(PieceKind current, int direction, Func<PieceKind, bool> usable)
    {
        PieceKind[] pins = Pins;
        int at = Array.IndexOf(pins, current);
        // A piece that is not pinned starts just outside the bar, so the first probe lands on slot
        // 0 going forward or slot 9 going back.
        if (at < 0) at = direction > 0 ? -1 : 0;
        for (int n = 1; n <= Slots; n++)
        {
            // Adding Slots before the second modulo keeps negative sums in range: at 0 stepping
            // back gives (-1 % 10 + 10) % 10 = 9. The current slot is probed last, and -1 means no
            // pinned piece is usable.
            int i = ((at + direction * n) % Slots + Slots) % Slots;
            if (usable(pins[i])) return i;
        }
        return -1;
    }
}
