/*
 * Holds the fixed length limits in metres for supports and stored pieces, together with small
 * helpers that classify a depth as tall, pick a stored-height limit per piece kind and count bays.
 */
using System;

namespace BaseBuilder;

/// <summary>Pure shape/method eligibility. All length literals are metres.</summary>
internal static class SupportRules
{
    internal const float Embed = .08f;
    internal const float MaxReach = 8;
    internal const float MaxDepth = MaxReach + Embed;
    internal const float SavedLimit = MaxDepth + .02f;
    internal const float BlockDepth = 3.08f;
    internal const float MinGroundNormal = .6f;
    internal const float MaxStartHeight = MaxReach;
    internal const float BayHeight = 2.6f;
    internal static bool Tall(float depth) => depth > BlockDepth;
    internal static float SavedMax(PieceKind kind) => kind switch { PieceKind.Driveway => Rules.DrivewayLongRise, PieceKind.Foundation => SavedLimit, _ => 4 };
    /// <summary>
    /// Subtracting .001 keeps exact multiples from rounding up. A span of 5.2 gives 2 bays and 5.3
    /// gives 3, while a span of 0 or less still yields 1.
    /// </summary>
    internal static int Bays(float span) => Math.Max(1, (int)MathF.Ceiling(span / BayHeight - .001f));
}
