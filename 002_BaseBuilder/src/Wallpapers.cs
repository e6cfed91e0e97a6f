#nullable disable
namespace BaseBuilder;

using System.Collections.Generic;

/// <summary>Named wallpapers, with the repeat each is laid out at.</summary>
public static class Wallpapers
{
    /// <summary>Art the builder has a name for, in the order it lists it (a pattern missing here is not offered).</summary>
    private static readonly Dictionary<PaintPattern, (string Name, string Group, float Repeat)> Pictures = new()
    {
        [PaintPattern.BowCats] = ("Bow bears", "Cute", 4),
        [PaintPattern.CloudPuppies] = ("Cloud puppies", "Cute", 4),
        [PaintPattern.SweetFriends] = ("Sweet friends", "Cute", 4),
        [PaintPattern.NeonGrid] = ("Neon grid", "Cool", 0.8f),
        [PaintPattern.TagWall] = ("Tag wall", "Cool", 1.6f),
        [PaintPattern.WoodlandCamo] = ("Woodland camo", "Cool", 1.2f),
        [PaintPattern.CarbonFibre] = ("Carbon fibre", "Cool", 0.6f),
        [PaintPattern.PixelParty] = ("Pixel party", "Cool", 1),
        [PaintPattern.OuterSpace] = ("Outer space", "Cool", 1.4f),
        [PaintPattern.CountryToile] = ("Country toile", "Classic", 1.6f),
        [PaintPattern.ArtDecoFans] = ("Art deco fans", "Classic", 1),
        [PaintPattern.GardenVines] = ("Garden vines", "Classic", 1),
        [PaintPattern.WoodPanelling] = ("Wood panelling", "Classic", 1.2f),
        [PaintPattern.FrogPond] = ("Frog pond", "Cute", 1.2f),
        [PaintPattern.BunnyPatch] = ("Bunny patch", "Cute", 1.3f),
        [PaintPattern.SnackTime] = ("Snack time", "Cute", 1.1f),
        [PaintPattern.CloudNine] = ("Cloud nine", "Cute", 1.4f),
        [PaintPattern.SleepySky] = ("Sleepy sky", "Cute", 1.2f),
        [PaintPattern.RoadSigns] = ("Road signs", "Fun", 1.4f),
        [PaintPattern.CashStack] = ("Cash stack", "Fun", 0.9f),
        [PaintPattern.JungleLeaves] = ("Jungle leaves", "Fun", 1.4f),
    };

    /// <summary>
    /// Only listed patterns count as artwork; any other pattern returns false here.
    /// </summary>
    public static bool IsArtwork(PaintPattern pattern) => Pictures.ContainsKey(pattern);
    /// <summary>The artwork, in the order the builder lists it.</summary>
    public static IEnumerable<PaintPattern> All => Pictures.Keys;
    /// <summary>
    /// Unlisted patterns give a null name but an empty group and a repeat of 1, so callers must
    /// check the name separately.
    /// </summary>
    public static string Name(PaintPattern pattern) => Pictures.TryGetValue(pattern, out var p) ? p.Name : null;
    /// <summary>The band a card is drawn under.</summary>
    public static string Group(PaintPattern pattern) => Pictures.TryGetValue(pattern, out var p) ? p.Group : "";
    /// <summary>Unity tiles by <c>textureScaleU/V</c>, which reads the opposite way to the repeat we lay out at: twice as many
    /// papers to the metre is half the scale.</summary>
    public static float Repeat(PaintPattern pattern) => Pictures.TryGetValue(pattern, out var p) ? p.Repeat : 1;
    /// <summary>
    /// A repeat of 4 gives a scale of 0.5 and 0.8 gives 2.5; the fallback repeat of 1 gives 2, and
    /// no listed repeat is zero.
    /// </summary>
    public static float TextureScale(PaintPattern pattern) => 2 / Repeat(pattern);
}
