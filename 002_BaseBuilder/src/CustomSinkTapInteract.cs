using Il2CppFishNet.Object;
using Il2CppScheduleOne.Property;
using HarmonyLib;

namespace BaseBuilder;

/// <summary>
/// Interacting with a tap goes to the custom sink handler first, which decides whether the game's own
/// handling still runs.
/// </summary>
[HarmonyPatch(typeof(Tap), nameof(Tap.Interacted))]
static class CustomSinkTapInteractPatch
{
    /// <summary>
    /// Returning false from this prefix skips the game's own interaction, so the handler's answer
    /// decides whether the native tap logic runs at all.
    /// </summary>
    static bool Prefix(Tap __instance) => NativeSinkTaps.Interact(__instance);
}

[HarmonyPatch(typeof(Tap), nameof(Tap.CanInteract))]
static class CustomSinkTapHoverPatch
{
    /// <summary>
    /// Runs after the game has decided, so the handler can overrule both whether the tap can be
    /// used and the hover message it shows.
    /// </summary>
    static void Postfix(Tap __instance, ref bool __result, ref string __0)
        => NativeSinkTaps.Hover(__instance, ref __result, ref __0);
}

/// <summary>
/// Replicated player assignment; a false answer stops the game from assigning the player to the
/// tap.
/// </summary>
[HarmonyPatch(typeof(Tap), nameof(Tap.RpcLogic___SetPlayerUser_3323014238))]
static class CustomSinkTapPlayerPatch
{
    static bool Prefix(Tap __instance, NetworkObject __0) => NativeSinkTaps.PlayerUser(__instance, __0);
}

/// <summary>
/// Opening or closing a tap by holding it: the local call here and the replicated RPC below both go to the
/// same handler.
/// </summary>
[HarmonyPatch(typeof(Tap), nameof(Tap.SetHeldOpen))]
static class CustomSinkTapFlowWriterPatch
{
    static bool Prefix(Tap __instance, bool __0) => NativeSinkTaps.Held(__instance, __0);
}

[HarmonyPatch(typeof(Tap), nameof(Tap.RpcLogic___SetHeldOpen_1140765316))]
static class CustomSinkTapFlowPatch
{
    static bool Prefix(Tap __instance, bool __0) => NativeSinkTaps.Held(__instance, __0);
}

/// <summary>
/// An NPC can hold the native tap, and needs it as much as a player does; ours have no NPC on the end.
/// </summary>
[HarmonyPatch(typeof(Tap), nameof(Tap.RpcLogic___SetNPCUser_3323014238))]
static class CustomSinkTapNPCPatch
{
    /// <summary>
    /// The NPC path is skipped only for our taps; native taps keep the game's NPC handling
    /// untouched.
    /// </summary>
    static bool Prefix(Tap __instance) => !NativeSinkTaps.IsOurs(__instance);
}

/// <summary>
/// Building kits still owed to players from earlier games, kept per host in a JSON file in the user data
/// folder so they can be claimed later. The file is removed once nothing is owed.
/// </summary>
static class OwedKits
{
    static string FilePath =>
        Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "BaseBuilder", "owed-kits.json");

    static List<OwedKit> Load()
    {
        try
        {
            // A missing file means nothing is owed. A file that decodes to null also reads as an
            // empty list, and decoding is capped at Codec.MaxBytes.
            return File.Exists(FilePath)
                ? Codec.Decode<List<OwedKit>>(File.ReadAllText(FilePath), Codec.MaxBytes) ?? new()
                : new();
        }
        catch (Exception e)
        {
            // A file that can't be read is logged and treated as empty, so the next save rewrites
            // it from what is known now.
            BuilderMod.Instance?.LoggerInstance.Warning("Couldn't read the building kits owed from earlier games: " + e.Message);

            return new();
        }
    }

    internal static void Save(string host, IEnumerable<KitChange> owed)
    {
        try
        {
            // Merges this host's owed kits with every other host's entries from the file, so
            // saving one host leaves the others in place.
            var all = OwnerKitRules.KeepOwed(Load(), host, owed);

            // Nothing owed to anyone: the file is deleted rather than left holding an empty list.
            if (all.Count == 0)
            {
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }

                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temporaryPath = FilePath + ".tmp";

            // Writing to a temporary file and then moving it over the real one means a failed
            // write never leaves a half-written file where Load reads.
            File.WriteAllText(temporaryPath, Codec.Encode(all));
            File.Move(temporaryPath, FilePath, overwrite: true);
        }
        catch (Exception e)
        {
            BuilderMod.Instance?.LoggerInstance.Warning("Couldn't save the building kits still owed: " + e.Message);
        }
    }

    internal static List<KitChange> Claim(string host, string player)
        => OwnerKitRules.OwedTo(Load(), host, player);
}
