// Plain stand-in for S1FuelMod (not that mod's code): fuel systems per vehicle, keyed by the vehicle's GUID, its
// refuel interactable and gas can, written from the Motorcycle Pack's reflection call sites (BikeFuelCompatibility.TryBind).
using System.Collections.Generic;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace S1FuelMod.Systems;

public sealed class FuelSystemManager
{
    readonly Dictionary<string, VehicleFuelSystem> systems = new();

    public VehicleFuelSystem AddFuelSystemToVehicle(LandVehicle vehicle)
    {
        if (vehicle == null) return null;
        string guid = GuidOf(vehicle);
        var fuel = vehicle.gameObject.GetComponent<VehicleFuelSystem>();
        if (fuel == null)
        {
            fuel = vehicle.gameObject.AddComponent<VehicleFuelSystem>();
            // A vehicle that had a tank under this GUID before (e.g. before a reload) keeps its level.
            if (systems.TryGetValue(guid, out var previous) && previous is not null) fuel.fuelLevel = previous.fuelLevel;
        }
        fuel.Attach(vehicle, guid);
        systems[guid] = fuel;
        return fuel;
    }

    public VehicleFuelSystem GetFuelSystem(LandVehicle vehicle)
    {
        if (vehicle == null) return null;
        string guid = GuidOf(vehicle);
        if (systems.TryGetValue(guid, out var fuel) && fuel != null && fuel.gameObject == vehicle.gameObject) return fuel;
        // A tank on the vehicle already keyed to its GUID is registered again.
        fuel = vehicle.gameObject.GetComponent<VehicleFuelSystem>();
        if (fuel == null || fuel.VehicleGUID != guid) return null;
        systems[guid] = fuel;
        return fuel;
    }

    // Forgets the entry under that GUID; the component itself stays.
    public bool RemoveFuelSystem(string vehicleGuid) => vehicleGuid != null && systems.Remove(vehicleGuid);

    internal static string GuidOf(LandVehicle vehicle) => vehicle.GUID.ToString();
}

public class VehicleFuelSystem : MonoBehaviour
{
    private string _vehicleGUID;
    public float fuelCapacity = 40f;
    public float fuelLevel = 40f;
    // Litres per second at full throttle.
    public float consumptionRate = 0.05f;
    LandVehicle vehicle;

    public string VehicleGUID => _vehicleGUID;
    public bool IsOutOfFuel => fuelLevel <= 0f;

    internal void Attach(LandVehicle owner, string guid)
    {
        vehicle = owner;
        _vehicleGUID = guid;
    }

    public void Refuel(float litres) => fuelLevel = Mathf.Clamp(fuelLevel + litres, 0f, fuelCapacity);

    void Update()
    {
        if (vehicle == null) vehicle = GetComponent<LandVehicle>();
        if (vehicle == null || fuelLevel <= 0f) return;
        float throttle = Mathf.Abs(vehicle.currentThrottle);
        if (throttle > 0f) fuelLevel = Mathf.Max(0f, fuelLevel - throttle * consumptionRate * Time.deltaTime);
    }
}

// Sits at a vehicle's fuel door; refuels the vehicle's tank from a gasoline can.
public class VehicleRefuelInteractable : InteractableObject
{
    public float litresPerUse = 5f;

    void Awake()
    {
        MaxInteractionRange = 2f;
        onInteractStart = Refuel;
    }

    public void Refuel()
    {
        var fuel = GetComponentInParent<VehicleFuelSystem>();
        if (fuel != null) fuel.Refuel(litresPerUse);
    }
}

public class Equippable_GasolineCan : Equippable
{
}
