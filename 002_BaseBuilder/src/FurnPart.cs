namespace BaseBuilder;

/// <summary>One part of a furniture recipe: its shape, position, size, material, rotation and group.</summary>
internal readonly record struct FurnPart(string Name, FurnShape Shape, float X, float Y, float Z, float SX, float SY, float SZ, string Material, float RX, float RY, float RZ, string Group);
