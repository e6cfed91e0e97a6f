namespace BaseBuilder;

/// <summary>
/// One piece of a blueprint under short names; a null field holds the piece's default (Blueprints.From/ToPiece).
/// </summary>
public sealed class BlueprintPiece { public int A { get; set; } public PieceKind K { get; set; } public BuildStyle S { get; set; } public int X { get; set; } public int L { get; set; } public int Z { get; set; } public int R { get; set; } public bool F { get; set; } public float Ox { get; set; } public float Oy { get; set; } public float Oz { get; set; } public float? H { get; set; } public PaintPattern P { get; set; } public string C { get; set; } public PaintPattern? Ip { get; set; } public PaintPattern? Op { get; set; } public PaintPattern? Tp { get; set; } public string Ic { get; set; } public string Oc { get; set; } public string Tc { get; set; } public bool? Manual { get; set; } public BlueprintPiece Copy() => (BlueprintPiece)MemberwiseClone(); }
