namespace BaseBuilder
{
    /// A surface recut: centre, half-size, facing, top height, plus two flags.
    public readonly record struct GroundCut(
        float X, float Z, int Rotation,
        float HalfX, float HalfZ, float Top, bool Fill,
        bool Sharp = false);

    /// Extra ground mass under one built thing.
    public readonly record struct GroundChange(float Area, float Deepest, float Extent, float Low, float High);

    /// One part of a smoothed plinth: its footprint as an axis-aligned box.
    public readonly record struct ApronPart(float MinX, float MinZ, float MaxX, float MaxZ);
}
