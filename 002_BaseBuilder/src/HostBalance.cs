/*
 * Groups prices, three material values, a capacity and placement flags.
 */
namespace BaseBuilder;

internal sealed record HostBalance(
    float[] Prices, float Brick, float Concrete, float Metal, int Capacity,
    bool Anywhere, float GroundPrice = 1f, bool Ground = false);
