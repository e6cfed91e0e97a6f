using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder;

/// <summary>
/// The building prices and rules: each kit's price, the style multipliers,
/// the overall scale, the worker limit, the outside rule and the ground rules.
/// </summary>
/// <remarks>
/// In co-op the host's list counts, once one has been received
/// (<see cref="UseHost"/>); the player's own settings are kept unchanged and
/// count again once the host's list is dropped (<see cref="ClearHost"/>).
/// </remarks>
internal static class BuilderBalance
{
    static MelonPreferences_Category _preferences;
    /// <summary>
    /// Each price entry is keyed by kind and filled only in Initialize, which must run before any
    /// setter has an effect.
    /// </summary>
    static readonly Dictionary<PieceKind, MelonPreferences_Entry<float>> Prices = new();
    static MelonPreferences_Entry<float> _brick, _concrete, _metal, _scale;
    static MelonPreferences_Entry<int> _capacity;
    static MelonPreferences_Entry<bool> _anywhere, _ground;
    static MelonPreferences_Entry<float> _groundPrice;
    static HostBalance _host;

    /// <summary>Whether a host's list is the one in control right now.</summary>
    internal static bool UsingHost => _host != null;

    /// <summary>The pieces this game sells.</summary>
    internal static PieceKind[] Kinds =>
        Enum.GetValues<PieceKind>().Where(Rules.HasKit).ToArray();

    /// <summary>
    /// What a kit costs when nobody has said otherwise; anything not listed
    /// costs $200.
    /// </summary>
    internal static float DefaultPrice(PieceKind kind) => kind switch
    {
        PieceKind.Floor => 40f,
        PieceKind.Foundation => 65f,
        PieceKind.EntranceSteps => 50f,
        PieceKind.Driveway => 70f,
        PieceKind.Wall => 35f,
        PieceKind.Doorway => 65f,
        PieceKind.Window => 55f,
        PieceKind.Ramp => 60f,
        PieceKind.Stairs => 75f,
        PieceKind.NarrowStairs => 55f,
        PieceKind.HalfWall => 25f,
        PieceKind.Railing => 30f,
        PieceKind.Fence => 35f,
        PieceKind.SupportColumn => 40f,
        PieceKind.StairRailing => 35f,
        PieceKind.GableWall => 30f,
        PieceKind.SlopeWall => 30f,
        PieceKind.Roof => 70f,
        PieceKind.FlatRoof => 55f,
        PieceKind.SlopedRoof => 65f,
        PieceKind.HipRoof => 75f,
        PieceKind.RoofRidge => 70f,
        PieceKind.RoofGable => 70f,
        PieceKind.DoubleDoor => 95f,
        PieceKind.GarageDoor => 160f,
        PieceKind.LargeWindow => 85f,
        PieceKind.LightSwitch => 15f,
        _ => 200f,
    };

    /// <summary>
    /// This must run once, before prices or settings are read. Until then every getter gives its
    /// built-in default.
    /// </summary>
    internal static void Initialize(MelonPreferences_Category preferences)
    {
        _preferences = preferences;
        // Only kinds that have a kit get a price entry. OwnPrice gives $40 for any other kind.
        foreach (var kind in Kinds)
            Prices[kind] = preferences.CreateEntry(kind + "Price", DefaultPrice(kind));
        _brick = preferences.CreateEntry(
            "BrickPriceMultiplier",
            1.5f
        );
        _concrete = preferences.CreateEntry(
            "ConcretePriceMultiplier",
            2f
        );
        _metal = preferences.CreateEntry(
            "MetalPriceMultiplier",
            1.75f
        );
        _scale = preferences.CreateEntry(
            "PriceScale",
            1f,
            "All kit prices",
            "Scales every building kit price: 1 is normal, 0.5 is half price, 2 is double. Also on the in-game settings page.");
        _capacity = preferences.CreateEntry(
            "CustomBaseEmployeeCapacity",
            WorkerLimits.Default,
            "Workers per base",
            "How many workers each of your bases can take: 1 to 20 (default 10). "
            + "In co-op the host's number counts.");
        _anywhere = preferences.CreateEntry(
            "AllowBuildingOutsideOwnedProperties",
            true
        );
        _groundPrice = preferences.CreateEntry(
            "GroundworkPricePerSquareMetre",
            1f,
            "Groundwork price",
            "Dollars per square metre of ground that Groundwork actually moves. 0 makes it free."
        );
        _ground = preferences.CreateEntry(
            "GroundShaping",
            false,
            "Ground shaping",
            "Bases level the ground under their floors, and the Groundwork tool flattens land. Basements dig their own ground either way. Also on the in-game settings page. In co-op the host's setting counts."
        );
    }

    /// <summary>One style's multiplier, or null for one there is no rule for.</summary>
    static MelonPreferences_Entry<float> Entry(BuildStyle style) => style switch
    {
        BuildStyle.Brick => _brick,
        BuildStyle.Concrete => _concrete,
        BuildStyle.Metal => _metal,
        _ => null
    };

    /// <summary>The overall scale — 1, normal.</summary>
    internal static float Scale =>
        SettingRules.Clamp(_scale?.Value ?? 1f, 0.1f, 5f, 1f);

    /// <summary>
    /// One kit's own price — what the player sets it to, or what it is for
    /// anyone with no setting (<see cref="DefaultPrice"/>) — before the
    /// multiplier and the scale.
    /// </summary>
    internal static float OwnPrice(PieceKind kind) =>
        Prices.TryGetValue(kind, out var entry)
            ? SettingRules.Clamp(entry.Value, 1f, 100000f, DefaultPrice(kind))
            : 40f;

    /// <summary>One kit's price before the multiplier — the host's in co-op.</summary>
    static float Base(PieceKind kind) =>
        _host != null && (int)kind < _host.Prices.Length
            ? _host.Prices[(int)kind]
            : OwnPrice(kind) * Scale;

    /// <summary>One style's multiplier — the host's in co-op.</summary>
    internal static float Multiplier(BuildStyle style) => style switch
    {
        BuildStyle.Brick => _host?.Brick ?? _brick?.Value ?? 1.5f,
        BuildStyle.Concrete => _host?.Concrete ?? _concrete?.Value ?? 2f,
        BuildStyle.Metal => _host?.Metal ?? _metal?.Value ?? 1.75f,
        _ => 1f,
    };

    /// <summary>The price of one kit in one style — the scale applies to it all.</summary>
    internal static float Price(PieceKind kind, BuildStyle style)
    {
        // The delivery spot costs the same whatever the style.
        var price = Base(kind);
        // Only the delivery spot skips the style multiplier, so its price is the same in every
        // style.
        if (kind != PieceKind.DeliverySpot) price *= Multiplier(style);
        // A NaN or infinite price, which could come from a host's list, falls back to $40.
        // Anything else is kept between $1 and $1,000,000 once the multiplier applies. For
        // example, $65 at a scale of 2 in concrete (2) costs $260.
        return float.IsFinite(price) ? Math.Clamp(price, 1f, 1000000f) : 40f;
    }

    /// <summary>The worker limit for a base — the host's in co-op, 10 by default.</summary>
    internal static int EmployeeCapacity =>
        WorkerLimits.Clamp(_host?.Capacity ?? _capacity?.Value ?? WorkerLimits.Default);

    /// <summary>Whether a base can be started outside a parcel this player owns.</summary>
    internal static bool AllowAnywhere => _host?.Anywhere ?? _anywhere?.Value ?? true;

    /// <summary>Dollars per square metre of ground Groundwork moves — the host's in co-op, 1 by default.</summary>
    /// <remarks>
    /// <see cref="SettingRules.Clamp"/>ed to between 0 and 50.
    /// </remarks>
    internal static float GroundPrice =>
        SettingRules.Clamp(_host?.GroundPrice ?? _groundPrice?.Value ?? 1f, 0f, 50f, 1f);

    /// <summary>Whether the ground under a base is levelled, and the Groundwork tool flattens land — the host's in co-op, off by default.</summary>
    internal static bool GroundShaping => _host?.Ground ?? _ground?.Value ?? false;

    internal static void SetGroundPrice(float value)
    {
        if (_groundPrice == null) return;
        // The allowed range is 0 to 50 dollars, and 0 makes groundwork free.
        _groundPrice.Value = SettingRules.Clamp(value, 0f, 50f, 1f);
        Save();
    }

    /// <summary>
    /// Sets one piece's own price — the base price whatever the style
    /// multiplies it by. Capped at $100,000 per kit.
    /// </summary>
    internal static void SetPrice(PieceKind kind, float value)
    {
        // A kind with no kit is not stored, but the save still happens.
        if (Prices.TryGetValue(kind, out var entry))
            entry.Value = SettingRules.Clamp(value, 1f, 100000f, DefaultPrice(kind));
        Save();
    }

    internal static void SetMultiplier(BuildStyle style, float value)
    {
        var entry = Entry(style);
        if (entry == null) return;
        // A value out of range falls back to this style's own default. Styles with no rule are
        // ignored.
        entry.Value = SettingRules.Clamp(value, 0.1f, 10f, entry.DefaultValue);
        Save();
    }

    internal static void SetScale(float value)
    {
        if (_scale == null) return;
        // The allowed range is 0.1 to 5, the same range the Scale getter enforces when reading.
        _scale.Value = SettingRules.Clamp(value, 0.1f, 5f, 1f);
        Save();
    }

    internal static void SetCapacity(int value)
    {
        if (_capacity == null) return;
        // WorkerLimits keeps the number within the allowed worker range, the same as when it is
        // read.
        _capacity.Value = WorkerLimits.Clamp(value);
        Save();
    }

    internal static void SetGroundShaping(bool value)
    {
        if (_ground == null) return;
        _ground.Value = value;
        Save();
    }

    internal static void SetAnywhere(bool value)
    {
        if (_anywhere == null) return;
        _anywhere.Value = value;
        Save();
    }

    internal static void ResetPrices()
    {
        // Only prices, multipliers and the scale reset here. The game rules are left to ResetGame.
        foreach (var entry in Prices.Values) entry.ResetToDefault();
        _brick?.ResetToDefault();
        _concrete?.ResetToDefault();
        _metal?.ResetToDefault();
        _scale?.ResetToDefault();
        Save();
    }

    internal static void ResetGame()
    {
        // Only the game rules reset here. Prices and multipliers are left to ResetPrices.
        _capacity?.ResetToDefault();
        _anywhere?.ResetToDefault();
        _groundPrice?.ResetToDefault();
        _ground?.ResetToDefault();
        Save();
    }

    /// <summary>Saves the settings now.</summary>
    internal static void Save() => _preferences?.SaveToFile(false);

    /// <summary>
    /// This player's settings as text (<see cref="SettingRules"/>) — the
    /// scale already baked into the prices.
    /// </summary>
    internal static string Encode() => SettingRules.Write(
        new HostBalance(
            Enum.GetValues<PieceKind>().Select(k => OwnPrice(k) * Scale).ToArray(),
            _brick?.Value ?? 1.5f,
            _concrete?.Value ?? 2f,
            _metal?.Value ?? 1.75f,
            WorkerLimits.Clamp(_capacity?.Value ?? WorkerLimits.Default),
            _anywhere?.Value ?? true,
            SettingRules.Clamp(_groundPrice?.Value ?? 1f, 0f, 50f, 1f),
            _ground?.Value ?? false));

    /// <summary>
    /// Reads a host's settings (<see cref="SettingRules"/>); true when what
    /// counts changes (a different list, or none before).
    /// </summary>
    internal static bool UseHost(string text)
    {
        // The host's list must hold one price for every PieceKind value, indexed by the enum's
        // number. That matches what Encode writes.
        var host = SettingRules.Read(text, Enum.GetValues<PieceKind>().Length);
        // Unreadable text leaves whatever list was in control before, and reports no change.
        if (host == null) return false;
        // This is compared before the swap, so sending the same list again reports no change.
        var changed = !SettingRules.Same(_host, host);
        _host = host;
        return changed;
    }

    /// <summary>Drops the host's settings, back to the player's own. True when any existed.</summary>
    internal static bool ClearHost()
    {
        // After this, the player's own values count again straight away, because every getter
        // falls back to them.
        var had = _host != null;
        _host = null;
        return had;
    }
}
