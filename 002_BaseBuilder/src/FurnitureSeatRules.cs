/*
 * Pure seat-layout math for furniture, with no Unity types. Family reads a seat family from an
 * item id. Count and SideOffset decide how many seats a piece has and where each sits. Occupied
 * and LosesConflict settle clashes between players, and the recline constants feed ReclinedEye.
 */
using System;

namespace BaseBuilder;

internal static class FurnitureSeatRules
{
    private static readonly string[] Families =
    {
        "sofa", "officechair", "outdoorchair", "bench", "armchair", "diningstool",
        "metalbench", "patiochairs", "barberchair", "lounger"
    };

    internal static string Family(string id)
    {
        // Only ids shaped "bb_decor_<family>_..." match, and the first family in array order wins.
        // The trailing underscore keeps "bench" from matching a "metalbench" id. Any other id
        // returns "".
        foreach (string candidate in Families)
            if (id.StartsWith("bb_decor_" + candidate + "_", StringComparison.Ordinal))
                return candidate;
        return "";
    }

    internal static bool Reclines(string family) => family == "lounger";

    internal static int Count(string family, float width)
    {
        bool benchLike = family is "sofa" or "bench" or "metalbench" or "patiochairs";
        // For example, a sofa 1.5 wide gets 2 seats, while a NaN, infinite or 1.2 width gets 1.
        return benchLike && float.IsFinite(width) && width >= 1.3f ? 2 : 1;
    }

    internal static bool Occupied(float x, float y, float z,
        float otherX, float otherY, float otherZ)
    {
        float dx = x - otherX, dz = z - otherZ;
        // Positions clash when they are within 0.75 vertically and under 0.42 apart horizontally.
        // Squared distances are compared, so no square root is needed.
        return MathF.Abs(y - otherY) < .75f && dx * dx + dz * dz < .42f * .42f;
    }

    internal static float SideOffset(int index, int count, float width)
    {
        if (count <= 1) return 0f;
        // With two seats, index 0 sits left and index 1 right of centre. Width 2 gives clamp(0.92)
        // and offsets of ±0.46. Width 1.3 gives 0.598, clamped to 0.6, so the offsets are ±0.3.
        return (index - .5f) * Math.Clamp(width * .46f, .6f, 1.3f);
    }

    /// <summary>
    /// Both players compute the same ordinal order, so only the higher code yields. Equal codes
    /// make neither lose.
    /// </summary>
    internal static bool LosesConflict(string localPlayerCode, string otherPlayerCode) =>
        string.CompareOrdinal(localPlayerCode, otherPlayerCode) > 0;

    internal static float FeetY(float rootY, float rootAboveFeet) =>
        rootY - rootAboveFeet;

    internal const float ReclineHipsForward = -.26f;
    internal const float ReclineHipsAboveSeat = .13f;
    internal const float ReclineThighsAboveSeat = .09f;
    internal const float ReclineBackDegrees = 50f;
    internal const float ReclineHeadReach = .68f;
    internal const float ReclineEyeLift = .08f;

    /// <summary>
    /// Gives the eye position relative to the seat for a back tilted 50°. The result is about
    /// (-0.64, 0.70).
    /// </summary>
    internal static (float Horizontal, float Vertical) ReclinedEye()
    {
        float radians = ReclineBackDegrees * MathF.PI / 180f;
        return (ReclineHipsForward - MathF.Cos(radians) * ReclineHeadReach +
                MathF.Sin(radians) * ReclineEyeLift,
            ReclineHipsAboveSeat + MathF.Sin(radians) * ReclineHeadReach +
                MathF.Cos(radians) * ReclineEyeLift);
    }
}
