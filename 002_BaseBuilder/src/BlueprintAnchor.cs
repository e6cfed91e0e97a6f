/*
 * A mutable position with X, Y, Z coordinates and an integer R.
 */
namespace BaseBuilder;

public sealed class BlueprintAnchor { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } public int R { get; set; } }
