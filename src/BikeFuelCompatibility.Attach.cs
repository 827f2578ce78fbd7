/*
 * Links each configured motorcycle to a fuel system reached through the api delegates, keyed by
 * the vehicle's GUID. Configure stores a State per vehicle instance ID, and IdentityEstablished
 * records the GUID. Both then call TryAttach, which does nothing until the api and the identity
 * are both ready, so those two calls may come in either order. AllowPropulsion lets the bike drive
 * unless its attached fuel reports empty. UpdateInput switches each refuel collider on or off to
 * match whether the local player holds a gas can.
 */
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using System;

namespace ScheduleIBikePack;

internal static partial class BikeFuelCompatibility
{
    public static void Configure(LandVehicle vehicle, BikeSpec spec)
    {
        if (vehicle == null || !spec.IsMotorcycle) return;
        State state = new() { Vehicle = vehicle, Spec = spec };
        // A repeat call for the same vehicle swaps in a fresh State, so any fuel attached earlier
        // is forgotten.
        states[vehicle.GetInstanceID()] = state;
        TryAttach(state);
    }

    // The vehicle's GUID is known after Start, and again after Load gives a saved bike its GUID.
    private static void IdentityEstablished(LandVehicle vehicle)
    {
        if (vehicle == null || !states.TryGetValue(vehicle.GetInstanceID(), out State? state)) return;
        // Without a real GUID nothing is recorded; a later call, such as the one after Load,
        // retries.
        if (vehicle.GUID == Guid.Empty) return;
        state.VehicleGuid = vehicle.GUID.ToString();
        state.IdentityReady = true;
        TryAttach(state);
    }

    private static void TryAttach(State state)
    {
        if (api == null || !state.IdentityReady || state.Vehicle == null) return;
        try
        {
            object? core = api.Core!();
            if (core == null || !api.Enabled!(core)) return;
            object? manager = api.Manager!(core);
            if (manager == null) return;
            LandVehicle vehicle = state.Vehicle;
            // Prefers the system the manager already has for this vehicle, then one found on the
            // vehicle, and creates one only when neither exists.
            object? fuel = api.GetFuelSystem!(manager, vehicle) ?? api.VehicleFuel!(vehicle) ?? api.AddFuelSystem!(manager, vehicle);
            if (!BelongsToVehicle(fuel, vehicle)) return;
            string previous = api.FuelGuid!(fuel!);
            // Rekeys a system held under another GUID: its old manager entry is removed, unless
            // the key was empty and so has no entry, and then it takes the vehicle's GUID.
            if (previous != state.VehicleGuid)
            {
                if (!string.IsNullOrEmpty(previous)) api.RemoveFuelSystem!(manager, previous);
                api.SetFuelGuid!(fuel!, state.VehicleGuid);
            }
            // Logs only when the attached system changes, so repeated TryAttach calls stay quiet.
            if (!SameLocalFuel(fuel, state.Fuel, vehicle))
            {
                state.Fuel = fuel;
                state.FuelObject = (Component)fuel!;
                MelonLogger.Msg($"Motorcycle Pack: {vehicle.vehicleCode} uses the S1FuelMod fuel system keyed {state.VehicleGuid}.");
            }
            ConfigureFuelDoor(state);
            if (state.RefuelInteractable == null)
            {
                // Reuses an interactable already on the collider, otherwise adds one of
                // RefuelType; this happens once per State.
                object? refuel = api.RefuelInteractable!(state.RefuelCollider!)
                    ?? state.RefuelCollider!.gameObject.AddComponent(Il2CppType.From(api.RefuelType!));
                state.RefuelInteractable = ((Component)refuel).TryCast<InteractableObject>();
            }
        }
        catch (Exception ex)
        {
            // The error is reported and swallowed so a failed attach never reaches the caller; a
            // later TryAttach can retry.
            Report(ex);
        }
    }

    public static bool AllowPropulsion(LandVehicle vehicle)
    {
        // Anything not attached is allowed to drive, and so is any error below, so a fault never
        // strands the bike.
        if (api == null || vehicle == null || !states.TryGetValue(vehicle.GetInstanceID(), out State? state)
            || state.Fuel == null || state.FuelObject == null) return true;
        try
        {
            return !api.OutOfFuel!(state.Fuel);
        }
        catch (Exception ex)
        {
            Report(ex);
            return true;
        }
    }

    // The fuel door's collider is enabled only while a gas can is equipped, so it never blocks mounting.
    public static void UpdateInput()
    {
        if (api == null || states.Count == 0) return;
        try
        {
            Player local = Player.Local;
            Equippable? item = local != null ? local.Equipped : null;
            IntPtr pointer = item != null ? item.Pointer : IntPtr.Zero;
            // The gas-can check runs only when the equipped item's pointer changes; holding
            // nothing counts as IntPtr.Zero.
            if (pointer != lastEquippable)
            {
                lastEquippable = pointer;
                equippedFuelCan = item != null && api.GasCan!(item) != null;
            }
            foreach (State state in states.Values)
            {
                // Only colliders whose state differs from the current gas-can flag are written.
                if (state.RefuelCollider == null || state.RefuelEnabled == equippedFuelCan) continue;
                state.RefuelCollider.enabled = equippedFuelCan;
                state.RefuelEnabled = equippedFuelCan;
            }
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }
}
