// Stand-in for the game's vehicles: land vehicles and their manager, parking lots and spots, and vehicle detectors.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles
{
    public enum EParkingAlignment { Front, Rear }

    /// <summary>
    /// An empty class in this stub; the game's land vehicle carries its own state and behaviour.
    /// </summary>
    public class LandVehicle : MonoBehaviour { }

    public class VehicleManager : NetworkSingleton<VehicleManager>
    {
        public List<LandVehicle> AllVehicles { get; set; } = new();
    }

    public class ParkingSpot : MonoBehaviour
    {
        public Transform AlignmentPoint { get; set; }
        public EParkingAlignment Alignment { get; set; }
        public ParkingLot ParentLot { get; private set; }
        public void Init() => ParentLot = GetComponentInParent<ParkingLot>();
    }

    public class ParkingLot : IGUIDRegisterable
    {
        public string BakedGUID { get; set; } = "";
        public List<ParkingSpot> ParkingSpots { get; set; } = new();
        public Transform EntryPoint { get; set; }
        public Transform ExitPoint { get; set; }
        public Transform HiddenVehicleAccessPoint { get; set; }
        public bool UseExitPoint { get; set; }
    }

    public class VehicleDetector : MonoBehaviour
    {
        public List<LandVehicle> vehicles { get; set; } = new();
        public Il2CppReferenceArray<Collider> detectionColliders { get; set; } = new(0);
    }
}

namespace Il2CppScheduleOne.Vehicles.Modification { internal static class Imported { } }
