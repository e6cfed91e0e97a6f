/*
 * Collects in one place the mod's reach into game internals: the private NPC navigation agent and
 * path cache, the avatar animator, the trash list, and the teleport, eye look-at, rain mask and
 * terrain collider calls. Other code goes through these thin wrappers instead of touching those
 * members directly. EditionMatches checks that two of the members exist, and WrongEditionMessage
 * supplies the text shown when they don't.
 */
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.Weather;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace BaseBuilder;

internal static class GameApi
{
    internal const string SittingBool = "IsCasualSitting";
    internal const float SeatDropLimit = -0.05f;
    /// <summary>
    /// Type.GetProperty returns null when no public property has that name, so the result is false
    /// if either _agent or _animator is absent.
    /// </summary>
    internal static bool EditionMatches()
        => typeof(NPCMovement).GetProperty("_agent") != null
            && typeof(AvatarAnimation).GetProperty("_animator") != null;
    internal static string WrongEditionMessage(string version)
        => "Build-A-Base is switched off: this version of Schedule I is missing parts it needs. "
            + "Check the Nexus page for a Build-A-Base update, and don't save until then, "
            + "or Build-A-Base furniture may be lost.";
    /// <summary>
    /// The null-conditional access yields null for a null argument instead of throwing;
    /// RouteCacheOf has no such guard.
    /// </summary>
    internal static Animator? AnimatorOf(AvatarAnimation animation) => animation?._animator;
    internal static void Teleport(PlayerMovement movement, Vector3 position,
        Quaternion rotation, bool reset)
        => movement.Teleport(position, rotation, reset);
    internal static NPCPathCache? RouteCacheOf(NPCMovement movement) => movement._pathCache;
    internal static NavMeshAgent? AgentOf(NPCMovement movement) => movement?._agent;
    internal static bool HasRainMask(MaskController? mask) => mask?.MaskTexture != null;
    internal static void LookAt(Il2CppScheduleOne.AvatarFramework.EyeController eyes,
        Vector3 target) => eyes.LookAt(target);
    internal static Il2CppSystem.Collections.Generic.List<TrashItem> TrashItemsOf(TrashManager manager) => manager._trashItems;
    internal static void SetTerrainCollision(TerrainCollider collider, TerrainData data,
        bool treesChanged) => collider.terrainData = data;
}
