namespace BaseBuilder;

/// <summary>
/// Conversions between hue, saturation and value and RGB, and the hex text a colour is kept as.
/// </summary>
static class PaletteColor
{
    /// <summary>
    /// A point of the full-hue wheel as RGB, at full saturation or less and as bright as the value named,
    /// white mixed in for pale shades.
    /// </summary>
    internal static (float r, float g, float b) Rgb(float hue, float saturation, float value)
    {
        // Only the fraction of the hue counts, so 1.25 and 0.25 give the same colour.
        hue -= MathF.Floor(hue);
        saturation = Math.Clamp(saturation, 0f, 1f);
        value = Math.Clamp(value, 0f, 1f);

        // h picks one of six 60-degree sectors. For example hue 0.25, saturation 1, value 1 gives
        // h 1.5, c 1 and x 0.5, so sector 1 gives (0.5, 1, 0).
        float h = hue * 6f, c = value * saturation, m = value - c, x = c * (1f - MathF.Abs(h % 2f - 1f));
        (float r, float g, float b) = (int)h switch
        {
            0 => (c, x, 0f),
            1 => (x, c, 0f),
            2 => (0f, c, x),
            3 => (0f, x, c),
            4 => (x, 0f, c),
            _ => (c, 0f, x),
        };

        // m lifts every channel equally; at saturation 0, c is 0 and all three channels equal
        // value.
        return (r + m, g + m, b + m);
    }

    internal static string Hex(float hue, float saturation, float value)
    {
        var (r, g, b) = Rgb(hue, saturation, value);

        return $"{(int)MathF.Round(r * 255f):X2}{(int)MathF.Round(g * 255f):X2}{(int)MathF.Round(b * 255f):X2}";
    }

    /// <summary>
    /// The wheel's place of a colour: hue in 0 to 1 and how much of it there is, taken back, as
    /// <see cref="Hex"/> inverted as far as RGB goes.
    /// </summary>
    internal static (float hue, float saturation, float value) Hsv(string hex)
    {
        // Expects at least six hex digits with no leading '#'; characters after the sixth are
        // ignored.
        float r = int.Parse(hex[..2], System.Globalization.NumberStyles.HexNumber) / 255f,
              g = int.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber) / 255f,
              b = int.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber) / 255f;

        var hi = Math.Max(r, Math.Max(g, b));
        var lo = Math.Min(r, Math.Min(g, b));
        // The spread between the largest and smallest channel is the chroma;
        // zero means grey, and grey gets hue 0.
        var chroma = hi - lo;

        var h = chroma == 0 ? 0f
            : hi == r ? (g - b) / chroma
            : hi == g ? (b - r) / chroma + 2
            : (r - g) / chroma + 4;

        // Adding 1 before the modulo turns a negative red sector into a positive hue: h = -1 gives
        // 5/6.
        return ((h / 6f + 1) % 1, hi == 0 ? 0 : chroma / hi, hi);
    }
}
