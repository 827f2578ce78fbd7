// Plain stand-in for the host (not the game's code): Jeremy, the vehicle dealer, written from the mod's call sites.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs.CharacterClasses;

public class Jeremy : MonoBehaviour
{
    public class DealershipListing : Il2CppSystem.Object
    {
        public string vehicleCode;

        // Name and price come from the listed prefab.
        public float price
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { var prefab = Prefab(); return prefab == null ? 0f : prefab.VehiclePrice; }
        }

        public string vehicleName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { var prefab = Prefab(); return prefab == null ? vehicleCode : prefab.vehicleName; }
        }

        LandVehicle Prefab()
        {
            var manager = NetworkSingleton<VehicleManager>.Instance;
            if (manager == null || manager.VehiclePrefabs == null) return null;
            var prefabs = manager.VehiclePrefabs.GetEnumerator();
            while (prefabs.MoveNext())
                if (prefabs.Current != null && prefabs.Current.vehicleCode == vehicleCode) return prefabs.Current;
            return null;
        }
    }

    public Dealership Dealership;
    public Il2CppSystem.Collections.Generic.List<DealershipListing> Listings = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        Listings ??= new Il2CppSystem.Collections.Generic.List<DealershipListing>();
    }
}
