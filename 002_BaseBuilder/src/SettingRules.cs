using System.Globalization;

namespace BaseBuilder;

// Limits, steps and text formats for the settings, kept apart from the game.
internal static class SettingRules
{
    /// <summary>
    /// Settings outside these bounds are pulled back in by Clamp; a non-finite value takes the
    /// caller's fallback instead.
    /// </summary>
    internal const float MinScale = 0.1f, MaxScale = 5f;
    internal const float MinMultiplier = 0.1f, MaxMultiplier = 10f;
    internal const float MinPrice = 1f, MaxPrice = 100000f;
    internal const float MaxGroundPrice = 50f;

    // Keys the builder already uses, so a setting cannot be given one of them.
    private static readonly HashSet<string> BuildingKeys =
        new(StringComparer.Ordinal)
        {
            "Escape", "Return", "KeypadEnter", "Backspace", "Tab", "Space",
            "LeftShift", "RightShift", "LeftControl", "RightControl",
            "LeftAlt", "RightAlt", "AltGr", "LeftCommand", "RightCommand",
            "LeftWindows", "RightWindows",
            "W", "A", "S", "D", "Q", "E", "G", "T", "M", "R", "U", "Z", "C",
            "Delete", "Home", "End", "PageUp", "PageDown",
            "UpArrow", "DownArrow", "LeftArrow", "RightArrow",
            "LeftBracket", "RightBracket", "F2", "F8", "F9", "F10"
        };

    internal static float Clamp(float value, float min, float max,
                                float fallback)
    {
        return float.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
    }

    /// <summary>
    /// Snaps to the nearest whole step, moves one step per direction, then rounds to cents so float
    /// drift does not show. With 1.3 and a step of 0.25 going up, 1.3/0.25 rounds to 5, plus 1 is
    /// 6, giving 1.5.
    /// </summary>
    internal static float Step(float value, float step, int direction,
                               float min, float max)
    {
        return Math.Clamp(
            MathF.Round((MathF.Round(value / step) + direction) * step * 100)
                / 100,
            min, max);
    }

    /// <summary>
    /// Whole amounts print with no cents and fractional ones with two, both with thousands commas:
    /// 1234 gives "$1,234" and 12.5 gives "$12.50".
    /// </summary>
    internal static string Money(float value)
    {
        return "$" + (value == MathF.Floor(value)
            ? value.ToString("N0", CultureInfo.InvariantCulture)
            : value.ToString("N2", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// 0.125 gives "13%" because the value is rounded to a whole percent first.
    /// </summary>
    internal static string Percent(float value)
    {
        return MathF.Round(value * 100).ToString(CultureInfo.InvariantCulture)
            + "%";
    }

    /// <summary>
    /// At most two decimals and no trailing zeros: 1.5 gives "×1.5" and 2 gives "×2".
    /// </summary>
    internal static string Times(float value)
    {
        return "×" + value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    // Typed prices. Dollars and cents both work, and a comma decides for itself:
    // a single comma with one or two figures after it is decimal money ("25,5",
    // "25,50"). More than two figures after a comma groups thousands ("1,234").
    internal static bool TryMoney(string text, out float value, out string problem)
    {
        text = text.Trim().TrimStart('$').Trim().Replace(" ", "");
        var comma = text.IndexOf(',');
        // A decimal comma needs no dot, only one comma and one or two figures after it. "1,234.5"
        // therefore drops its comma and reads as 1234.5.
        var decimalComma = comma >= 0 && text.IndexOf('.') < 0
            && text.LastIndexOf(',') == comma
            && text.Length - comma - 1 is >= 1 and <= 2;
        if (decimalComma) text = text.Replace(',', '.');
        else text = text.Replace(",", "");
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture,
                out value) || !float.IsFinite(value))
        {
            problem = "Type a price in dollars, like 40.";
            return false;
        }
        // Rounding to cents happens before the range check, so 0.996 rounds up to 1 and passes.
        value = MathF.Round(value * 100) / 100;
        if (value < MinPrice || value > MaxPrice)
        {
            problem = "Prices go from " + Money(MinPrice) + " to "
                + Money(MaxPrice) + ".";
            return false;
        }
        problem = "";
        return true;
    }

    // Why a key cannot be taken, or null when it can. The other key setting is
    // passed in, so the two settings cannot share a key.
    internal static string KeyProblem(string key, string other)
    {
        // Key names are compared as Unity KeyCode names. Mouse buttons, joystick buttons and None
        // are turned away by their name prefix.
        if (key == "None" || key.StartsWith("Mouse", StringComparison.Ordinal) ||
            key.StartsWith("Joystick", StringComparison.Ordinal))
            return "Pick a key on the keyboard.";
        if (key.StartsWith("Alpha", StringComparison.Ordinal))
            return "Number keys pick hotbar slots. Pick another key.";
        if (BuildingKeys.Contains(key))
            return key + " is already used while building. Pick another "
                + "key, such as a function key.";
        // The check against the other setting runs last, so a reserved key always gets the
        // building message.
        return key == other ? key + " is already used by the other key setting."
            : null;
    }

    // The host's balance as one line of text. The layout version is written
    // first, so a reader can turn away a layout it does not know.
    internal static string Write(HostBalance b)
    {
        // The fields are capacity, then brick, concrete and metal, then the prices, the anywhere
        // flag, the ground price and the ground flag. Commas separate list items, so Number must
        // never write a comma, and InvariantCulture ensures that.
        return string.Join("|",
            "3",
            b.Capacity.ToString(CultureInfo.InvariantCulture),
            string.Join(",", new[] { b.Brick, b.Concrete, b.Metal }
                .Select(Number)),
            string.Join(",", b.Prices.Select(Number)),
            b.Anywhere ? "1" : "0",
            Number(b.GroundPrice),
            b.Ground ? "1" : "0");
    }

    private static string Number(float value)
    {
        // "R" writes a float so that parsing it back gives the same value, which Same relies on
        // when comparing a written and read balance.
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    // Reads what Write made. Anything malformed, or a price list of the wrong
    // length, gives null; capacity and ground price are brought inside their
    // limits.
    internal static HostBalance Read(string text, int kinds)
    {
        var parts = text?.Split('|');
        // The version field and both flags must match their exact text. A wrong field count or an
        // unknown version gives null rather than a partial read.
        if (parts == null || parts.Length != 7 || parts[0] != "3"
                || parts[4] is not "0" and not "1"
                || parts[6] is not "0" and not "1"
            || !int.TryParse(parts[1], NumberStyles.Integer,
                   CultureInfo.InvariantCulture, out var capacity)
            || !float.TryParse(parts[5], NumberStyles.Float,
                   CultureInfo.InvariantCulture, out var ground)
            || !float.IsFinite(ground))
            return null;
        var materials = Floats(parts[2]);
        var prices = Floats(parts[3]);
        if (materials == null || materials.Length != 3
            || prices == null || prices.Length != kinds)
            return null;
        // The materials are read in the order Write put them, brick, concrete, metal, and are not
        // clamped here.
        return new HostBalance(prices, materials[0], materials[1], materials[2],
            WorkerLimits.Clamp(capacity), parts[4] == "1",
            Math.Clamp(ground, 0, MaxGroundPrice), parts[6] == "1");
    }

    // Two captures of the same host balance must compare equal. The price list
    // is an array, and two arrays with the same numbers are not the same array,
    // so the record comparison alone fails.
    internal static bool Same(HostBalance a, HostBalance b)
    {
        // Two nulls count as the same, while null and a balance do not.
        if (a == null || b == null)
            return a == b;
        return a.Prices.SequenceEqual(b.Prices)
            && a with { Prices = b.Prices } == b;
    }

    internal static float[] Floats(string list)
    {
        // An empty list splits into one empty piece, which fails to parse and gives null, so an
        // empty price list never reads back as zero prices.
        var pieces = list.Split(',');
        var values = new float[pieces.Length];
        for (var i = 0; i < pieces.Length; i++)
            if (!float.TryParse(pieces[i], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out values[i])
                || !float.IsFinite(values[i]))
                return null;
        return values;
    }
}
