/*
 * Turns a selection of placed pieces into a blueprint, checks it, and moves it between JSON text,
 * a pasteable packed code and new pieces set out in the world. Capture groups the selected pieces
 * by anchor and shifts each group so a ground floor sits at its origin. It then stores every
 * anchor relative to the first part; Expand reverses that from a chosen primary anchor, deriving
 * ids from a seed. Capture and Read both end in Check, and FromCode unpacks its text and passes it
 * to Read. Check runs Shape first, then builds a preview World for Rules.Validate and an overlap
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BaseBuilder;

public sealed class Blueprint
{
    public int Version { get; set; } = Blueprints.Version;

    public string Name { get; set; } = "";

    public float Lift { get; set; } = 0.5f;

    public List<BlueprintAnchor> Anchors { get; set; } = new();

    public List<BlueprintPiece> Pieces { get; set; } = new();

    /// <summary>
    /// Builds new lists and new anchor objects; pieces go through their own Copy.
    /// </summary>
    public Blueprint Copy() => new()
    {
        Version = Version,
        Name = Name,
        Lift = Lift,
        Anchors = Anchors.Select(a => new BlueprintAnchor { X = a.X, Y = a.Y, Z = a.Z, R = a.R }).ToList(),
        Pieces = Pieces.Select(p => p.Copy()).ToList(),
    };
}

public static class Blueprints
{
    public const int Version = 1;

    public const int MaxAnchors = 16;

    /// <summary>
    /// Counted in UTF-8 bytes of JSON text, both for files in Read and for unpacked codes in
    /// FromCode.
    /// </summary>
    public const int MaxBytes = 256 * 1024;

    public const int MaxName = 32;

    // How far a point may stand from the blueprint's own origin, in metres.
    public const float MaxSpread = 200f;

    /// <summary>
    /// Shape's reason for every rejection, and Check's fallback when Validate gives no reason or
    /// something throws.
    /// </summary>
    public const string Unreadable = "This blueprint can't be read.";

    /// <summary>
    /// Colours equal to this are written as null by From and restored by ToPiece, so default
    /// colours add nothing to the JSON.
    /// </summary>
    private const string DefaultColor = "D6D0C4";

    // A blueprint to go: an opener and a format version, then the packed file underneath.
    public const string CodePrefix = "BAB1-";

    // Bounds what pasting can make the game read, decompress and build, whatever the text holds.
    public const int MaxCode = 400_000;

    /// <summary>
    /// These kinds are dropped when capturing, and Shape rejects any blueprint that contains one.
    /// </summary>
    public static bool Excluded(PieceKind kind) =>
        kind is PieceKind.DeliverySpot or PieceKind.GardenPatch;

    // Takes a selection and says why a blueprint would not be made from it.
    public static bool Capture(World world, IEnumerable<string> pieceIds, string name, out Blueprint blueprint, out string reason)
    {
        blueprint = null;
        reason = "";
        // An ordinal set, so duplicate ids count once; ids that match no world piece are simply
        // ignored.
        var chosen = new HashSet<string>(pieceIds, StringComparer.Ordinal);
        var pieces = world.Pieces.Where(p => chosen.Contains(p.Id) && !Excluded(p.Kind)).ToList();
        if (pieces.Count == 0)
        {
            reason = "Choose some building pieces first.";
            return false;
        }

        // Counted after excluded kinds are removed, so selecting extra delivery spots never trips
        // this limit.
        if (pieces.Count > World.Limit)
        {
            reason = $"A blueprint can hold up to {World.Limit} pieces.";
            return false;
        }

        // The trimmed name is what gets checked and stored.
        name = name.Trim();
        var naming = NameProblem(name);
        if (naming != null)
        {
            reason = naming;
            return false;
        }

        // Every selected piece's AnchorId must appear exactly once among world.Anchors for this
        // dictionary and the lookup below to work.
        var anchors = world.Anchors.ToDictionary(a => a.Id);
        // Groups with a grid-placed ground deck at exactly 0,0 sort first, then larger groups;
        // OrderBy is stable, so ties keep world order. The first group becomes part 0, the
        // blueprint's origin.
        var groups = pieces.GroupBy(p => p.AnchorId)
            .OrderByDescending(g => g.Any(p => Rules.IsDeck(p) && p.Level == 0 && !p.FreePlaced && p.X == 0 && p.Z == 0))
            .ThenByDescending(g => g.Count())
            .ToList();
        // Each group becomes one BlueprintAnchor, so this is the same cap Shape applies to
        // Anchors.Count.
        if (groups.Count > MaxAnchors)
        {
            reason = "That covers too many separate parts. Choose a smaller area.";
            return false;
        }

        // Each part is placed on its own, so its own origin must come out exactly where the origin tile is.
        var parts = new List<(Anchor Anchor, List<Piece> Pieces)>();
        foreach (var group in groups)
        {
            var source = anchors[group.Key];
            // The shifts below are applied to these Copy results, not to world.Pieces.
            var placed = group.Select(p => p.Copy()).ToList();
            var origin = Origin(placed);
            if (origin == null)
            {
                reason = "Include the floors or foundations on the ground under everything you choose.";
                return false;
            }

            // If the origin tile is (2, -1), every piece shifts by (-2, +1) cells. The anchor
            // moves by (8, -4) units, 4 per cell, turned by the anchor's own rotation.
            var (originX, originZ) = OriginTile(origin);
            foreach (var p in placed)
            {
                p.X -= originX;
                p.Z -= originZ;
            }

            var (dx, dz) = Rules.Rotate(originX * 4f, originZ * 4f, source.Rotation);
            var anchor = source.Copy();
            anchor.X += dx;
            anchor.Z += dz;
            parts.Add((anchor, placed));
        }

        // The blueprint's origin becomes the first part: the one with a ground floor at its own
        // origin, or else the largest.
        var primary = parts[0].Anchor;
        var blueprint_ = new Blueprint { Name = name };
        for (var a = 0; a < parts.Count; a++)
        {
            var (anchor, placed) = parts[a];
            // Offsets are turned by the inverse of the primary rotation, (4 - r) & 3, so part 0
            // always comes out at 0,0,0 with R 0, as Shape requires. With a primary rotation of 1
            // and another part at 3, R = (3 - 1 + 4) & 3 = 2.
            var (dx, dz) = Rules.Rotate(anchor.X - primary.X, anchor.Z - primary.Z, (4 - primary.Rotation) & 3);
            blueprint_.Anchors.Add(new BlueprintAnchor
            {
                X = dx,
                Y = anchor.Y - primary.Y,
                Z = dz,
                R = (anchor.Rotation - primary.Rotation + 4) & 3,
            });
            foreach (var piece in placed)
            {
                // A stores the part index, which Expand uses to pick the anchor again.
                blueprint_.Pieces.Add(From(piece, a));
            }
        }

        // Part 0 had an origin before shifting, and shifting keeps its level-0 deck, so this is
        // not null.
        var foundation = Origin(parts[0].Pieces);
        // A foundation of height 1 gives a Lift of 0.92. Any other deck gives 0.25, and the result
        // stays inside the 0 to 8 range Shape accepts.
        blueprint_.Lift = foundation.Kind == PieceKind.Foundation
            ? Math.Clamp(foundation.FoundationHeight - 0.08f, 0.05f, 8f)
            : 0.25f;

        // A capture must pass the same Check as a loaded file, including Rules.Validate and the
        // overlap test.
        if (!Check(blueprint_, out reason))
        {
            return false;
        }

        blueprint = blueprint_;
        return true;
    }

    // The level-0 floor at 0,0 in its own coordinates, where every part of a blueprint is placed from.
    public static Piece Origin(IEnumerable<Piece> pieces) => pieces
        .Where(p => Rules.IsDeck(p) && p.Level == 0)
        .OrderBy(p => p.FreePlaced ? 1 : 0)
        .ThenBy(p => OriginTile(p) == (0, 0) ? 0 : 1)
        .ThenBy(p => p.X * p.X + p.Z * p.Z)
        .ThenBy(p => p.X)
        .ThenBy(p => p.Z)
        .FirstOrDefault();

    // The nearest cell corner to where a part's origin was set down.
    public static (int X, int Z) OriginTile(Piece p) => p.FreePlaced
        ? ((int)MathF.Round(p.X + p.OffsetX / 4f), (int)MathF.Round(p.Z + p.OffsetZ / 4f))
        : (p.X, p.Z);

    /// <summary>
    /// Returns null when the name is acceptable, otherwise the message to show. Callers pass a
    /// trimmed name; the empty case is tested first so it gets its own message.
    /// </summary>
    public static string NameProblem(string name)
    {
        if (name.Length == 0) return "Give the blueprint a name.";
        return name.Length <= MaxName && Rules.ValidName(name)
            ? null
            : "Use letters, numbers, spaces or simple punctuation, up to 32 characters.";
    }

    /// <summary>
    /// Values at their defaults are stored as null: height 1, DefaultColor, and AutoDoor true.
    /// Manual is therefore only ever true or null. ToPiece maps each one back.
    /// </summary>
    public static BlueprintPiece From(Piece p, int anchor) => new()
    {
        A = anchor,
        K = p.Kind,
        S = p.Style,
        X = p.X,
        L = p.Level,
        Z = p.Z,
        R = p.Rotation,
        F = p.FreePlaced,
        Ox = p.OffsetX,
        Oy = p.OffsetY,
        Oz = p.OffsetZ,
        H = p.FoundationHeight != 1f ? p.FoundationHeight : null,
        P = p.Paint,
        C = Colour(p.PaintColor),
        Ip = p.InsidePaint,
        Ic = Colour(p.InsideColor),
        Op = p.OutsidePaint,
        Oc = Colour(p.OutsideColor),
        Tp = p.TrimPaint,
        Tc = Colour(p.TrimColor),
        Manual = p.AutoDoor ? null : true,
    };

    private static string Colour(string colour) => colour == DefaultColor ? null : colour;

    /// <summary>
    /// The inverse of From: a missing height becomes 1, missing colours become DefaultColor, and
    /// both null and false for Manual give AutoDoor true.
    /// </summary>
    public static Piece ToPiece(BlueprintPiece b, string id, string anchorId) => new()
    {
        Id = id,
        AnchorId = anchorId,
        Kind = b.K,
        Style = b.S,
        X = b.X,
        Level = b.L,
        Z = b.Z,
        Rotation = b.R,
        FreePlaced = b.F,
        OffsetX = b.Ox,
        OffsetY = b.Oy,
        OffsetZ = b.Oz,
        FoundationHeight = b.H ?? 1f,
        Paint = b.P,
        PaintColor = b.C ?? DefaultColor,
        InsidePaint = b.Ip,
        InsideColor = b.Ic ?? DefaultColor,
        OutsidePaint = b.Op,
        OutsideColor = b.Oc ?? DefaultColor,
        TrimPaint = b.Tp,
        TrimColor = b.Tc ?? DefaultColor,
        AutoDoor = b.Manual != true,
    };

    // The same answer from the same seed, on every machine and every run.
    public static string Derived(string seed, string part, int index)
    {
        // MD5 is used here only to spread the text into 16 bytes for a stable Guid. The "anchor"
        // and "piece" parts keep anchor 1 and piece 1 from sharing an id.
        var bytes = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(seed + "|" + part + "|" + index));
        bytes[0] |= 1;
        return new Guid(bytes).ToString();
    }

    // A blueprint moved to one place: its origin part where the player asked, the rest worked out from it.
    public static (List<Anchor> Anchors, List<Piece> Pieces) Expand(Blueprint blueprint, string seed, Anchor primary)
    {
        // Anchor 0 keeps the primary's Id and every other anchor gets a derived one. Each copy has
        // NetworkId -1. With a primary rotation of 3 and a stored R of 2, the anchor turns to (3 +
        // 2) & 3 = 1.
        var anchors = new List<Anchor>(blueprint.Anchors.Count);
        for (var a = 0; a < blueprint.Anchors.Count; a++)
        {
            var source = blueprint.Anchors[a];
            var (dx, dz) = Rules.Rotate(source.X, source.Z, primary.Rotation & 3);
            var anchor = primary.Copy();
            anchor.Id = a == 0 ? primary.Id : Derived(seed, "anchor", a);
            anchor.NetworkId = -1;
            anchor.X = primary.X + dx;
            anchor.Y = primary.Y + source.Y;
            anchor.Z = primary.Z + dz;
            anchor.Rotation = (primary.Rotation + source.R) & 3;
            anchors.Add(anchor);
        }

        var pieces = new List<Piece>(blueprint.Pieces.Count);
        for (var i = 0; i < blueprint.Pieces.Count; i++)
        {
            // Ids depend only on the seed and the piece index, so expanding again with the same
            // seed gives the same ids. A must be a valid anchor index, which Shape checks.
            pieces.Add(ToPiece(blueprint.Pieces[i], Derived(seed, "piece", i), anchors[blueprint.Pieces[i].A].Id));
        }

        return (anchors, pieces);
    }

    // A whole base as the rules see it.
    public static World Preview(Blueprint blueprint, string seed = "preview")
    {
        // The origin anchor keeps Anchor's default position and rotation, so the preview sits at
        // the world origin.
        var origin = new Anchor { Id = Derived(seed, "anchor", 0), PropertyCode = "blueprint" };
        var (anchors, pieces) = Expand(blueprint, seed, origin);
        return new World { Anchors = anchors, Pieces = pieces };
    }

    // The shape alone. Nothing further along looks at more than this has confirmed first.
    public static bool Shape(Blueprint blueprint, out string reason)
    {
        // Set first so every early false carries the same reason.
        reason = Unreadable;
        // The version must match exactly. The Lift range matches the clamp in Capture.
        if (blueprint == null || blueprint.Version != Version || blueprint.Name == null ||
            NameProblem(blueprint.Name.Trim()) != null ||
            !float.IsFinite(blueprint.Lift) || blueprint.Lift is < 0 or > 8f)
        {
            return false;
        }

        // JSON may leave either list null, so both are tested before any counting.
        if (blueprint.Anchors == null || blueprint.Pieces == null ||
            blueprint.Anchors.Count is < 1 or > MaxAnchors ||
            blueprint.Pieces.Count is < 1 or > World.Limit)
        {
            return false;
        }

        // Capture always writes part 0 at zero offset and R 0; a blueprint that doesn't is
        // refused.
        var foundation = blueprint.Anchors[0];
        if (foundation == null || foundation.X != 0 || foundation.Y != 0 || foundation.Z != 0 || foundation.R != 0)
        {
            return false;
        }

        foreach (var a in blueprint.Anchors)
        {
            // NaN and infinities fail IsFinite before the distance limits of 200 across and 60 in
            // height are compared.
            if (a == null || !float.IsFinite(a.X) || !float.IsFinite(a.Y) || !float.IsFinite(a.Z) ||
                Math.Abs(a.X) > MaxSpread || Math.Abs(a.Z) > MaxSpread || Math.Abs(a.Y) > 60f ||
                a.R is < 0 or > 3)
            {
                return false;
            }
        }

        foreach (var p in blueprint.Pieces)
        {
            // Enum.IsDefined refuses numbers in the JSON that name no kind or style.
            if (p == null || p.A < 0 || p.A >= blueprint.Anchors.Count || Excluded(p.K) ||
                !Enum.IsDefined(p.K) || !Enum.IsDefined(p.S) ||
                !float.IsFinite(p.Ox) || !float.IsFinite(p.Oy) || !float.IsFinite(p.Oz) ||
                p.H is { } height && !float.IsFinite(height))
            {
                return false;
            }
        }

        // Every part must have a floor on the ground at its own origin, because that is where it
        // is placed from.
        var anchorsWithFloor = blueprint.Anchors.Select((a, i) => i)
            .All(i => blueprint.Pieces.Any(p => p.A == i && p.L == 0 && Rules.IsDeck(ToPiece(p, "", "")) &&
                MathF.Abs(p.X * 4f + p.Ox) <= 2.025f && MathF.Abs(p.Z * 4f + p.Oz) <= 2.025f));
        // The floor's centre, cell times 4 plus offset, must lie within 2.025 units of the part's
        // origin. X 0 with Ox 2.0 passes; X 1 with Ox -1.9 gives 2.1 and fails. ToPiece is called
        // with empty ids only so that IsDeck can be asked.
        if (!anchorsWithFloor)
        {
            return false;
        }

        reason = "";
        return true;
    }

    // Read the same way as a base the player saved.
    public static bool Check(Blueprint blueprint, out string reason)
    {
        // Shape runs first so Preview never meets null lists, bad anchor indexes or non-finite
        // numbers.
        if (!Shape(blueprint, out reason)) return false;
        try
        {
            // Any exception from Preview, Validate or Overlapping is turned into Unreadable below.
            var preview = Preview(blueprint);
            if (!Rules.Validate(preview, out reason))
            {
                // Validate may fail without a message; the player still gets one.
                reason = reason.Length > 0 ? reason : Unreadable;
                return false;
            }

            if (Overlapping(preview))
            {
                reason = "Parts of this blueprint overlap each other.";
                return false;
            }
        }
        catch (Exception)
        {
            // A shape that still defeats every measurement above is not a blueprint.
            reason = Unreadable;
            return false;
        }

        reason = "";
        return true;
    }

    // Two centres too close, which would leave a floor built half inside another.
    private static bool Overlapping(World preview)
    {
        // Only decks on different anchors are compared, pair by pair. Pieces within one part are
        // left to Rules.Validate.
        var anchors = preview.Anchors.ToDictionary(a => a.Id);
        var decks = preview.Pieces.Where(Rules.IsDeck).Select(p => (p.AnchorId, At: Rules.Position(anchors[p.AnchorId], p))).ToList();
        for (var a = 0; a < decks.Count; a++)
        {
            for (var b = a + 1; b < decks.Count; b++)
            {
                // Centres 3 units apart in X and Z at the same height count as overlapping; 4
                // units apart do not.
                if (decks[a].AnchorId != decks[b].AnchorId &&
                    MathF.Abs(decks[a].At.X - decks[b].At.X) < 3.5f &&
                    MathF.Abs(decks[a].At.Z - decks[b].At.Z) < 3.5f &&
                    MathF.Abs(decks[a].At.Y - decks[b].At.Y) < 0.5f)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the same Codec.Json options as Read, so written files read back the same way.
    /// </summary>
    public static string Write(Blueprint blueprint) => System.Text.Json.JsonSerializer.Serialize(blueprint, Codec.Json);

    public static bool Read(string text, out Blueprint blueprint, out string detail)
    {
        blueprint = null;
        detail = "";
        // Whitespace-only text counts as empty.
        if (string.IsNullOrWhiteSpace(text))
        {
            detail = "the file is empty";
            return false;
        }

        // The limit is 262,144 UTF-8 bytes, measured before parsing.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > MaxBytes)
        {
            detail = $"the file is larger than {MaxBytes / 1024} KB";
            return false;
        }

        Blueprint read;
        // Only these exception types become a detail; any other propagates to the caller. Text of
        // "null" yields null, which Shape rejects.
        try { read = System.Text.Json.JsonSerializer.Deserialize<Blueprint>(text, Codec.Json); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            detail = "it is not blueprint data: " + ex.Message;
            return false;
        }

        if (!Check(read, out detail)) return false;
        // Trimmed only after Check, which already judged the trimmed name.
        read.Name = read.Name.Trim();
        blueprint = read;
        return true;
    }

    // The whole blueprint as one string, so it can be copied out and pasted back in. It is only
    // packed, never safer to read because of that: FromCode goes through the same Check.
    public static string ToCode(Blueprint blueprint)
    {
        var raw = System.Text.Encoding.UTF8.GetBytes(Write(blueprint));
        using var packed = new MemoryStream();
        // leaveOpen keeps packed usable after the gzip stream is disposed, and that dispose
        // flushes the last bytes before ToArray.
        using (var gzip = new System.IO.Compression.GZipStream(packed, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
        {
            gzip.Write(raw, 0, raw.Length);
        }

        // URL-safe Base64 without padding: "ab+/==" becomes "ab-_".
        return CodePrefix + Convert.ToBase64String(packed.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    // The unpacked text is untrusted too: a paste hundreds of times the limit is not read.
    public static bool FromCode(string message, out Blueprint blueprint, out string detail)
    {
        blueprint = null;
        detail = "";
        // A null message is treated like text with no code in it.
        message ??= "";
        // The code may sit anywhere in pasted text; anything before the first prefix is ignored.
        var start = message.IndexOf(CodePrefix, StringComparison.Ordinal);
        if (start < 0)
        {
            detail = "there is no blueprint code in it";
            return false;
        }

        // At most MaxCode + 1 characters are taken, stopping at the first one outside the code
        // alphabet. Trailing text ends the code, and one extra character is enough to detect a
        // code that is too long.
        var code = new string(message.Skip(start + CodePrefix.Length).Take(MaxCode + 1)
            .TakeWhile(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_').ToArray());
        if (code.Length == 0 || code.Length > MaxCode)
        {
            detail = "the code is empty or too long";
            return false;
        }

        byte[] packed;
        // Padding is restored to a multiple of 4: a 10-character code gets "==". A length of 9
        // gets "===", which is not valid Base64 and fails as damaged.
        try { packed = Convert.FromBase64String(code.Replace('-', '+').Replace('_', '/') + new string('=', (4 - code.Length % 4) % 4)); }
        catch (FormatException) { detail = "the code is damaged"; return false; }

        string text;
        try
        {
            using var gzip = new System.IO.Compression.GZipStream(new MemoryStream(packed), System.IO.Compression.CompressionMode.Decompress);
            using var raw = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            // Reading stops as soon as the output passes MaxBytes, so a short code that unpacks
            // hugely is never held in full.
            while ((read = gzip.Read(chunk, 0, chunk.Length)) > 0)
            {
                raw.Write(chunk, 0, read);
                if (raw.Length > MaxBytes)
                {
                    detail = $"the code unpacks to more than {MaxBytes / 1024} KB";
                    return false;
                }
            }

            // Invalid UTF-8 becomes replacement characters here rather than an error; JSON parsing
            // deals with the result.
            text = System.Text.Encoding.UTF8.GetString(raw.ToArray());
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or System.IO.IOException)
        {
            detail = "the code is damaged";
            return false;
        }

        // Read repeats the size limit, parsing and Check on the unpacked text.
        return Read(text, out blueprint, out detail);
    }

    // The file name to offer for the blueprint, kept to ordinary characters whatever the name holds.
    public static string FileName(string name)
    {
        // Characters other than letters, digits, spaces, hyphens and underscores become
        // underscores: "Tower: 2/3" becomes "Tower_ 2_3".
        var file = new string(name.Trim().Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' ? c : '_').ToArray()).Trim();
        // An empty result falls back to "Blueprint", and long names are cut to MaxName characters.
        file = file.Length == 0 ? "Blueprint" : file.Length > MaxName ? file[..MaxName].TrimEnd() : file;
        // When PropertySaveNames.Usable rejects the name's key, " blueprint" is appended before
        // the extension.
        return (!PropertySaveNames.Usable(PropertySaveNames.Key(file)) ? file + " blueprint" : file) + ".json";
    }

    // What is needed to build a blueprint, counted by kind and style.
    public static List<(PieceKind Kind, BuildStyle Style, int Count)> Kits(Blueprint blueprint) =>
        blueprint.Pieces.Where(p => Rules.HasKit(p.K))
            .GroupBy(p => (p.K, Style: p.K == PieceKind.DeliverySpot ? BuildStyle.Timber : p.S))
            .Select(g => (g.Key.K, g.Key.Style, Count: g.Count()))
            .OrderBy(k => (int)k.K).ThenBy(k => (int)k.Style)
            .ToList();

    // The furthest any part reaches from the origin, which is what the build range measures.
    public static float Reach(Blueprint blueprint)
    {
        // Distance is measured across the ground only, ignoring height; with no pieces,
        // DefaultIfEmpty makes the result 0.
        var preview = Preview(blueprint);
        var anchors = preview.Anchors.ToDictionary(a => a.Id);
        return preview.Pieces.Select(p => Rules.Position(anchors[p.AnchorId], p))
            .Select(at => MathF.Sqrt(at.X * at.X + at.Z * at.Z)).DefaultIfEmpty().Max();
    }
}
