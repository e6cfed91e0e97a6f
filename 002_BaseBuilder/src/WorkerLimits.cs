/*
 * Limits worker counts to 1..20, default 10, and places idle spots on a grid five wide with 0.6
 * spacing.
 */
namespace BaseBuilder;

static class WorkerLimits
{
    internal const int Default = 10, Max = 20;

    internal static int Clamp(int value) => Math.Clamp(value, 1, Max);

    internal static (float X, float Z) IdleSpot(int index) => ((index % 5 - 2) * 0.6f, (index / 5 - 1.5f) * 0.6f);
}
