/*
 * Builds catalogue sort keys from item ids and section names. Building pieces, which have ids with
 * the "basebuilder_" prefix, take their rank from a fixed piece order and their variant from the
 * style number. Other items are reduced to a lowercase family name and a variant, either by
 * stripping a "bb_decor_" prefix and a known colour suffix or by looking the id up in a table of
 * native ids. Section and family ranks come from fixed case-insensitive lists, and names not in a
 * list get a rank after every listed one.
 */
using System;
using System.Collections.Generic;

namespace BaseBuilder;

internal static class CatalogueOrder
{
	/// <summary>
	/// The position of each kind in this list is its rank in PieceIndex.
	/// </summary>
	internal static IReadOnlyList<PieceKind> Pieces { get; } = Array.AsReadOnly(new PieceKind[28]
	{
		PieceKind.Foundation, PieceKind.Wall, PieceKind.HalfWall, PieceKind.Window, PieceKind.LargeWindow, PieceKind.Doorway, PieceKind.DoubleDoor, PieceKind.GarageDoor, PieceKind.Floor, PieceKind.SupportColumn,
		PieceKind.Stairs, PieceKind.NarrowStairs, PieceKind.EntranceSteps, PieceKind.Driveway, PieceKind.Ramp, PieceKind.Roof, PieceKind.FlatRoof, PieceKind.SlopedRoof, PieceKind.HipRoof, PieceKind.RoofRidge,
		PieceKind.RoofGable, PieceKind.GableWall, PieceKind.SlopeWall, PieceKind.Railing, PieceKind.StairRailing, PieceKind.Fence, PieceKind.LightSwitch, PieceKind.DeliverySpot
	});

	/// <summary>
	/// Each section's rank is its position in the array. Ranks uses Dictionary.Add, so a duplicate
	/// name would throw while the class is being initialised.
	/// </summary>
	private static readonly Dictionary<string, int> Sections = Ranks(new string[11]
	{
		"Building kits", "Seating", "Tables", "Lighting & living", "Decor", "Storage & home", "Kitchen", "Bathroom", "Outdoor", "Garage & workshop",
		"Window dressings"
	});

	private static readonly Dictionary<string, int> Families = FamilyRanks();

	/// <summary>
	/// Case-insensitive map from whole native ids to a shared family name and a variant number. For
	/// example, "goldentoilet" becomes ("toilet", 1).
	/// </summary>
	private static readonly Dictionary<string, (string Family, int Variant)> NativeFamilies = new Dictionary<string, (string, int)>(StringComparer.OrdinalIgnoreCase)
	{
		["metalsquaretable"] = ("squaretable", 0),
		["woodsquaretable"] = ("squaretable", 1),
		["smallstoragecloset"] = ("storagecloset", 0),
		["mediumstoragecloset"] = ("storagecloset", 1),
		["largestoragecloset"] = ("storagecloset", 2),
		["hugestoragecloset"] = ("storagecloset", 3),
		["smallstoragerack"] = ("storagerack", 0),
		["mediumstoragerack"] = ("storagerack", 1),
		["largestoragerack"] = ("storagerack", 2),
		["blackrubbermat_1x1"] = ("rubbermat", 0),
		["blackrubbermat_2x2"] = ("rubbermat", 1),
		["blackrubbermat_4x4"] = ("rubbermat", 2),
		["artworkbeachday"] = ("artwork", 0),
		["artworklines"] = ("artwork", 1),
		["artworkmenace"] = ("artwork", 2),
		["artworkmillie"] = ("artwork", 3),
		["artworkoffer"] = ("artwork", 4),
		["artworkrapscallion"] = ("artwork", 5),
		["smalltrashcan"] = ("trashcan", 0),
		["trashcan"] = ("trashcan", 1),
		["toilet"] = ("toilet", 0),
		["goldentoilet"] = ("toilet", 1)
	};

	/// <summary>
	/// Linear search. A kind missing from Pieces returns Pieces.Count (28), which places it after
	/// every listed kind.
	/// </summary>
	internal static int PieceIndex(PieceKind kind)
	{
		for (int i = 0; i < Pieces.Count; i++)
		{
			if (Pieces[i] == kind)
			{
				return i;
			}
		}
		return Pieces.Count;
	}

	/// <summary>
	/// Arguments are passed in the order section rank, family rank, family, variant, name, id. For
	/// building pieces, the family-rank slot holds the piece index and the family is empty.
	/// </summary>
	internal static CatalogueKey Key(string id, string name, string section)
	{
		// The delivery spot has no style in its id, so it is matched first and gets section 0, the
		// DeliverySpot index (27) and variant 0.
		if (id.Equals("basebuilder_delivery_spot", StringComparison.OrdinalIgnoreCase))
		{
			return new CatalogueKey(0, PieceIndex(PieceKind.DeliverySpot), "", 0, name, id);
		}
		if (id.StartsWith("basebuilder_", StringComparison.OrdinalIgnoreCase))
		{
			string rest = id.Substring("basebuilder_".Length);
			int separator = rest.IndexOf('_');
			// The text before the first underscore after the prefix must parse as a BuildStyle,
			// and the rest of the id as a PieceKind. Enum.IsDefined rejects numeric text that
			// TryParse accepts but that names no member. If any check fails, the whole id falls
			// through to the family handling below.
			if (separator > 0 && Enum.TryParse<BuildStyle>(rest.Substring(0, separator), ignoreCase: true, out BuildStyle style) && Enum.IsDefined(typeof(BuildStyle), style) && Enum.TryParse<PieceKind>(rest.Substring(separator + 1), ignoreCase: true, out PieceKind kind) && Enum.IsDefined(typeof(PieceKind), kind))
			{
				return new CatalogueKey(0, PieceIndex(kind), "", (int)style, name, id);
			}
		}
		// Lowercasing first lets the ordinal prefix check and the suffix switch match ids written
		// in any case.
		string family = id.ToLowerInvariant();
		int variant = 0;
		if (family.StartsWith("bb_decor_", StringComparison.Ordinal))
		{
			family = family.Substring("bb_decor_".Length);
			// For "bb_decor_sofa_sage" the suffix is "sage", which gives family "sofa" and variant
			// 1. An unknown suffix, as in "sofa_blue", leaves the family as "sofa_blue" with
			// variant 0. An id with no underscore after the prefix keeps the whole remainder with
			// variant 0.
			int suffixAt = family.LastIndexOf('_');
			if (suffixAt > 0)
			{
				int shade;
				switch (family.Substring(suffixAt + 1))
				{
				case "original":
					shade = 0;
					break;
				case "sage":
					shade = 1;
					break;
				case "rose":
					shade = 2;
					break;
				case "vintage":
					shade = 3;
					break;
				default:
					shade = -1;
					break;
				}
				int tone = shade;
				if (tone >= 0)
				{
					variant = tone;
					family = family.Substring(0, suffixAt);
				}
			}
		}
		else if (NativeFamilies.TryGetValue(family, out (string, int) native))
		{
			(family, variant) = native;
		}
		// An unlisted section gets rank 11, after all listed sections.
		if (!Sections.TryGetValue(section, out var sectionRank))
		{
			sectionRank = Sections.Count;
		}
		// Unknown families, including a decor id with an unknown suffix, get 1000, which is above
		// every listed rank.
		if (!Families.TryGetValue(family, out var familyRank))
		{
			familyRank = 1000;
		}
		return new CatalogueKey(sectionRank, familyRank, family, variant, name, id);
	}

	private static Dictionary<string, int> Ranks(string[] values)
	{
		Dictionary<string, int> dictionary = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i < values.Length; i++)
		{
			dictionary.Add(values[i], i);
		}
		return dictionary;
	}

	/// <summary>
	/// Ranks restart at 0 in each group, so "sofa" and "coffeetable" both get rank 0. A family name
	/// may appear in only one group, because Add throws on a duplicate.
	/// </summary>
	private static Dictionary<string, int> FamilyRanks()
	{
		Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		void Group(string[] values)
		{
			for (int i = 0; i < values.Length; i++)
			{
				result.Add(values[i], i);
			}
		}
		Group(new string[9] { "sofa", "armchair", "officechair", "outdoorchair", "bench", "metalbench", "patiochairs", "barberchair", "garbagethrone" });
		Group(new string[12]
		{
			"coffeetable", "conferencetable", "squaretable", "plastictable", "desk", "officetable", "roundpatiotable", "diningset", "partytable", "beerpong",
			"metalworktable", "receptioncounter"
		});
		Group(new string[24]
		{
			"floorlamp", "tablelamp", "paperlantern", "antiquewalllamp", "modernwalllamp", "lanternlight", "goosenecklight", "ceilinglight", "domependant", "workshoplight",
			"cablelamp", "ceilingfan", "chandelier", "lamppost", "streetlight", "gardenspotlight", "wallclock", "grandfatherclock", "tv", "tvstand",
			"jukebox", "boombox", "oldcomputer", "laptop"
		});
		Group(new string[8] { "artwork", "persianrug", "rubbermat", "plant", "planter", "vase", "books", "vacancysign" });
		Group(new string[14]
		{
			"bed", "floormattress", "bedsidetable", "displaycabinet", "filingcabinet", "storagecloset", "storagerack", "cubbyshelf", "wallmountedshelf", "locker",
			"safe", "securitycamera", "trashcan", "savebutton"
		});
		Group(new string[10] { "kitchencounter", "kitchencupboard", "kitchenisland", "kitchensink", "fridge", "oven", "diningstool", "washingmachine", "vendingmachine", "icebucket" });
		Group(new string[7] { "bathroomsink", "bathroomcabinet", "mirror", "towelrack", "bath", "shower", "toilet" });
		Group(new string[32]
		{
			"patiotable", "lounger", "pergola", "flowerbox", "birdbath", "gardenpath", "fountain", "brickplanter", "cornerplanter", "emptycornerplanter",
			"soilbed", "bush", "lowfern", "gnome", "statue", "firebarrel", "basketballhoop", "mailbox", "twinmailbox", "greenmailboxes",
			"bracketmailbox", "postbox", "privatesign", "forsalesign", "campingtent", "belltent", "armytent", "yellowbollard", "blackbollard", "streetbin",
			"skip", "portaloo"
		});
		Group(new string[22]
		{
			"woodencrate", "smallbox", "mediumbox", "largebox", "pallet", "palletboxes", "palletparcels", "palletstand", "palletracking", "metalrack",
			"drum", "barrelstack", "drumpallet", "generator", "bucket", "biohazardcase", "utilitysink", "punchingbag", "chopper", "whitewallchopper",
			"ladder", "tallladder"
		});
		Group(new string[2] { "curtains", "blinds" });
		return result;
	}
}
