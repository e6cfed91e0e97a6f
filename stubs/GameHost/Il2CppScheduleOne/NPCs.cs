// Stand-in for the game's townspeople and workers, their movement, avatars and work settings.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;
using UnityEngine;
using UnityEngine.AI;
using List = Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.NPCs
{
    // Every NPC created joins NPCManager.NPCRegistry.
    public class NPC : Il2CppFishNet.Object.NetworkBehaviour
    {
        public NPC() => NPCManager.NPCRegistry.Add(this);
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public AvatarFramework.Avatar Avatar { get; set; }
        public NPCMovement Movement { get; set; }
    }

    public static class NPCManager
    {
        public static List.List<NPC> NPCRegistry { get; } = new();
    }

    public class NPCPathCache : Il2CppSystem.Object
    {
        public List.Dictionary<string, NavMeshPath> Paths { get; set; } = new();
    }

    public class NPCMovement : MonoBehaviour
    {
        public static List.Dictionary<Vector3, Vector3> cachedClosestReachablePoints { get; set; } = new();
        public static List.List<Vector3> cachedClosestPointKeys { get; set; } = new();
        public NavMeshAgent _agent { get; set; }
        public NPCPathCache _pathCache { get; set; } = new();
        public void Warp(Vector3 position) => transform.position = position;
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour { internal static class Imported { } }
namespace Il2CppScheduleOne.NPCs.Visuals { internal static class Imported { } }
namespace Il2CppScheduleOne.NPCs.Scheduling { internal static class Imported { } }
namespace Il2CppScheduleOne.NPCs.Schedules { internal static class Imported { } }
namespace Il2CppScheduleOne.NPCs.Relation { internal static class Imported { } }
namespace Il2CppScheduleOne.NPCs.Others { internal static class Imported { } }
namespace Il2CppScheduleOne.NPCs.CharacterClasses { internal static class Imported { } }

namespace Il2CppScheduleOne.Employees
{
    public class Employee : NPCs.NPC
    {
        public bool Fired { get; set; }
        public string AssignedPropertyCode { get; private set; }
        public virtual BuildableItem GetHome() => null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___Initialize_2260823878(NetworkConnection conn, string firstName, string lastName, string id, string guid, string propertyID, bool male, int appearanceIndex)
        {
            FirstName = firstName;
            LastName = lastName;
            AssignedPropertyCode = propertyID;
        }
    }

    public class Botanist : Employee
    {
        public BotanistConfiguration configuration { get; set; }
        public override BuildableItem GetHome() => configuration?.Home?.SelectedObject;
    }

    public class Chemist : Employee
    {
        public StationsConfiguration configuration { get; set; }
        public override BuildableItem GetHome() => configuration?.Home?.SelectedObject;
    }

    public class Packager : Employee
    {
        public StationsConfiguration configuration { get; set; }
        public override BuildableItem GetHome() => configuration?.Home?.SelectedObject;
    }

    public class Cleaner : Employee
    {
        public CleanerConfiguration configuration { get; set; }
        public override BuildableItem GetHome() => configuration?.Home?.SelectedObject;
    }
}

namespace Il2CppScheduleOne.Management
{
    public class ObjectField : Il2CppSystem.Object
    {
        public BuildableItem SelectedObject { get; set; }
    }

    public class ObjectListField : Il2CppSystem.Object
    {
        public List.List<BuildableItem> SelectedObjects { get; set; } = new();
    }

    public class BotanistConfiguration : EntityConfiguration
    {
        public ObjectField Home { get; set; } = new();
        public ObjectField Supplies { get; set; } = new();
        public ObjectListField Assigns { get; set; } = new();
    }

    public class StationsConfiguration : EntityConfiguration
    {
        public ObjectField Home { get; set; } = new();
        public ObjectListField Stations { get; set; } = new();
    }

    public class CleanerConfiguration : EntityConfiguration
    {
        public ObjectField Home { get; set; } = new();
        public ObjectListField Bins { get; set; } = new();
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour
    {
        public AvatarAppearance Appearance { get; set; } = new();
        public AvatarAnimation Animation { get; set; }
        public MonoBehaviour Effects { get; set; }
        public MonoBehaviour EmotionManager { get; set; }
        public AvatarLookController LookController { get; set; }
        public EyeController Eyes { get; set; }
        public Transform _impostor { get; set; }
        public bool IsVisible { get; private set; } = true;
        public bool CollidersEnabled { get; private set; } = true;
        public void SetVisible(bool visible) => IsVisible = visible;
        public void SetAvatarCollidersEnabled(bool enabled) => CollidersEnabled = enabled;
    }

    public class NakedAppearance : Il2CppSystem.Object
    {
        public NakedAppearance Clone() => new();
    }

    public class AvatarAppearance : Il2CppSystem.Object
    {
        public NakedAppearance AppliedNakedAppearance { get; private set; }
        public List.List<Core.Avatar.AvatarObject> _appliedObjects { get; set; } = new();
        public List.List<Core.Avatar.AvatarObject> _nakedObjects { get; set; } = new();
        public List.List<Core.Avatar.AvatarObject> _wornObjects { get; set; } = new();
        public float _appliedGender { get; set; }
        public float _appliedWeight { get; set; }
        public Transform _avatarObjectsContainer { get; set; }
        public void ApplyNakedAppearance(NakedAppearance appearance) => AppliedNakedAppearance = appearance;
    }

    public class AvatarLookController : MonoBehaviour
    {
        public Behaviour Aim { get; set; }
    }

    public class EyeController : MonoBehaviour
    {
        public Vector3 LookTarget { get; private set; }
        public void LookAt(Vector3 position) => LookTarget = position;
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public class AvatarAnimation : MonoBehaviour
    {
        public Animator _animator { get; set; }
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Equipping { internal static class Imported { } }
namespace Il2CppScheduleOne.AvatarFramework.Clothing { internal static class Imported { } }

namespace Il2CppScheduleOne.Core.Avatar
{
    public class AvatarObject : MonoBehaviour { }
    public class AvatarAttachment : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Avatar.Tools
{
    public class OutfitLoader : MonoBehaviour { }
    public class NakedAppearanceLoader : MonoBehaviour { }
}
