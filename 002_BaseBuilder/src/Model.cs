/*
 * Defines the mutable data for a base-building world and the messages exchanged about it. World
 * holds lists of anchors, pieces and ground patches, an optional merchant site and a string-keyed
 * open flag map. Pieces point to their anchor only through the string AnchorId, so nothing here
 * checks that the anchor exists. BuildRequest carries an action with optional pieces, anchors,
 * paint, blueprint and patch data. BuildReply answers it with acceptance, a reason and a revision,
 * and KitChange carries kit count deltas. The Copy methods give snapshots whose lists and
 * dictionary are new objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder;

/// <summary>
/// Copy builds a new instance property by property, so changing the copy's position or rotation
/// leaves the source unchanged.
/// </summary>
public sealed class MerchantSite { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } public int Rotation { get; set; } public MerchantSite Copy() => new() { X = X, Y = Y, Z = Z, Rotation = Rotation }; }
/// <summary>
/// Copy uses MemberwiseClone, a shallow copy, so any reference-typed field holding mutable data
/// would be shared with the original. NetworkId starts at -1 rather than 0, and all three access
/// settings default to BaseAccess.Everyone.
/// </summary>
public sealed class Anchor { public string Id { get; set; } = ""; public string PropertyCode { get; set; } = ""; public int NetworkId { get; set; } = -1; public string BaseName { get; set; } = ""; public string OwnerCode { get; set; } = ""; public string TrustedPlayers { get; set; } = ""; public BaseAccess BuildAccess { get; set; } = BaseAccess.Everyone; public BaseAccess PaintAccess { get; set; } = BaseAccess.Everyone; public BaseAccess RemoveAccess { get; set; } = BaseAccess.Everyone; public bool InteriorLightsOn { get; set; } = true; public float X { get; set; } public float Y { get; set; } public float Z { get; set; } public int Rotation { get; set; } public Anchor Copy() => (Anchor)MemberwiseClone(); }
/// <summary>
/// Grid position is held as the integers X, Level and Z, with separate float offsets. PaintColor,
/// InsideColor, OutsideColor and TrimColor share one default hex string, so changing one default
/// leaves the others as they are. Copy is a shallow MemberwiseClone.
/// </summary>
public sealed class Piece { public string Id { get; set; } = ""; public string AnchorId { get; set; } = ""; public PieceKind Kind { get; set; } public int DockSlot { get; set; } = -1; public BuildStyle Style { get; set; } public string PaintColor { get; set; } = "D6D0C4"; public float FoundationHeight { get; set; } = 1.0f; public string InsideColor { get; set; } = "D6D0C4"; public string OutsideColor { get; set; } = "D6D0C4"; public string TrimColor { get; set; } = "D6D0C4"; public bool AutoDoor { get; set; } = true; public int X { get; set; } public int Level { get; set; } public int Z { get; set; } public int Rotation { get; set; } public bool DoorOpen { get; set; } public bool FreePlaced { get; set; } public float OffsetX { get; set; } public float OffsetY { get; set; } public float OffsetZ { get; set; } public PaintPattern Paint { get; set; } public PaintPattern? InsidePaint { get; set; } public PaintPattern? OutsidePaint { get; set; } public PaintPattern? TrimPaint { get; set; } public Piece Copy() => (Piece)MemberwiseClone(); }
/// <summary>
/// Copy calls Copy on each anchor, piece and ground patch and builds a new HomeOpen dictionary, so
/// adding or removing items in the copy leaves the original's collections unchanged. Merchant stays
/// null when the source has none. Schema defaults to SaveSchema, so a new World is stamped with the
/// current save schema, and Revision starts at 0.
/// </summary>
public sealed class World { public int Schema { get; set; } = SaveSchema; public int Revision { get; set; } public bool PurchasedKits { get; set; } = true; public List<Anchor> Anchors { get; set; } = new(); public List<Piece> Pieces { get; set; } = new(); public Dictionary<string, bool> HomeOpen { get; set; } = new(); public MerchantSite? Merchant { get; set; } public List<GroundPatch> Groundwork { get; set; } = new(); public World Copy() => new() { Schema = Schema, Revision = Revision, PurchasedKits = PurchasedKits, Anchors = Anchors.Select(a => a.Copy()).ToList(), Pieces = Pieces.Select(p => p.Copy()).ToList(), HomeOpen = new Dictionary<string, bool>(HomeOpen), Merchant = Merchant?.Copy(), Groundwork = Groundwork.Select(g => g.Copy()).ToList() }; public const int Protocol = 14; public const int SaveSchema = 10; public const int Limit = 512; public const float TileSize = 4f; public const float StoreyHeight = 3f; }

/// <summary>
/// Protocol defaults to World.Protocol, so a request built locally reports the current protocol.
/// Desired is a nullable bool, so an unset value can be told apart from false.
/// </summary>
public sealed class BuildRequest { public int Protocol { get; set; } = BaseBuilder.World.Protocol; public string Session { get; set; } = ""; public string Id { get; set; } = ""; public string PlayerCode { get; set; } = ""; public string Action { get; set; } = ""; public string Target { get; set; } = ""; public string BaseName { get; set; } = ""; public Piece? Piece { get; set; } public Anchor? Anchor { get; set; } public List<Piece> Pieces { get; set; } = new(); public List<string> RemoveTargets { get; set; } = new(); public string PaintColor { get; set; } = "D6D0C4"; public PaintPattern Paint { get; set; } public PaintFace Face { get; set; } public bool? Desired { get; set; } public MerchantSite? Merchant { get; set; } public List<Anchor> RestoreAnchors { get; set; } = new(); public string Expected { get; set; } = ""; public string ItemId { get; set; } = ""; public Blueprint? Blueprint { get; set; } public GroundPatch? Patch { get; set; } public List<KitDelta> OwnerKits { get; set; } = new(); public bool OwnerKitsApplied { get; set; } }
/// <summary>
/// Being a record, two KitDelta values with equal kind, style and delta compare equal.
/// </summary>
public sealed record KitDelta(PieceKind Kind, BuildStyle Style, int Delta);
/// <summary>
/// Accepted starts false and Revision starts at 0 until they are set.
/// </summary>
public sealed class BuildReply { public int Protocol { get; set; } = BaseBuilder.World.Protocol; public string Session { get; set; } = ""; public string Id { get; set; } = ""; public string PlayerCode { get; set; } = ""; public bool Accepted { get; set; } public string Reason { get; set; } = ""; public int Revision { get; set; } }
/// <summary>
/// Holds both a Lines list and single Kind, Style and Delta values, and nothing in this type keeps
/// the two in agreement.
/// </summary>
public sealed class KitChange { public string Id { get; set; } = ""; public string Session { get; set; } = ""; public string PlayerCode { get; set; } = ""; public List<KitDelta> Lines { get; set; } = new(); public PieceKind Kind { get; set; } public BuildStyle Style { get; set; } public int Delta { get; set; } public bool NearbyStorage { get; set; } }
