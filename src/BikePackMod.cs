/*
 * Entry point of the mod. On start it creates one Harmony instance and hands it to each
 * component's Initialize. Every frame it updates the rig, then runs a once-a-second pass, only
 * while a game is loaded, that refreshes paint, lights and fuel, inspects the UI, builds the
 * showroom and registers the bikes with the dealer until that succeeds. Late updates handle input
 * and recovery. A scene load resets the pass's timer and flags, and shutdown resets the components
 * and removes every patch.
 */
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(ScheduleIBikePack.BikePackMod), "Motorcycle Pack", "0.1.15", "Motorcycle Pack")]
[assembly: MelonGame(null, "Schedule I")]

namespace ScheduleIBikePack;

public sealed class BikePackMod : MelonMod
{
    private Harmony? patches;
    /// <summary>
    /// Unscaled time before which the periodic pass is skipped.
    /// </summary>
    private float nextAttempt;
    private int failures;
    private int showroomFailures;
    /// <summary>
    /// Set once the dealer link succeeds, which stops further registration attempts.
    /// </summary>
    private bool announced;

    public override void OnInitializeMelon()
    {
        patches = new Harmony("example.schedulei.bikepack");
        BikeRig.Initialize(patches);
        BikeFuelCompatibility.Initialize(patches);
        BikeStuntControls.Initialize();
        BikeLights.Initialize(patches);
        BikeRiderPose.Initialize(patches);
        BikeExitSafety.Initialize(patches);
        BikeRecovery.Initialize(patches);
        BikePaint.Initialize(patches);
        RegistryAndDealer.Initialize(patches);
        LoggerInstance.Msg("Motorcycle Pack 0.1.15 beta: optional S1FuelMod support, native lights, " +
            "wheelies/stoppies and safe wipeout/pickup. UpArrow leans forward while braking; " +
            "DownArrow leans back while accelerating. Use the game's vehicle light control. " +
            "P changes paint while stopped; R recovers a mounted bike. " +
            "Interact once to pick up a fallen bike, again to ride.");
    }

    public override void OnUpdate()
    {
        BikeRig.Update();
        // Limits the pass to once per second of real time, even while the game is paused or
        // slowed.
        if (Time.unscaledTime < nextAttempt) return;
        nextAttempt = Time.unscaledTime + 1f;
        try
        {
            var load = Singleton<LoadManager>.Instance;
            if (load == null || !load.IsGameLoaded || load.IsLoading) return;
            BikePaint.Refresh();
            BikeLights.Refresh();
            BikeFuelCompatibility.Refresh();
            BikeUiDiagnostics.TryInspect();
            // Has its own catch, so a showroom failure does not block registration or push back
            // the next attempt.
            try { BikeShowroom.TryCreate(); }
            catch (Exception showroomError)
            {
                if (showroomFailures++ < 3)
                    LoggerInstance.Warning("Bike showroom setup will retry: " + showroomError.GetType().Name +
                                           ": " + showroomError.Message);
            }
            if (announced) return;
            // Registration must succeed before the dealer step is tried. The pass repeats next
            // second until it does.
            if (!RegistryAndDealer.TryRegister()) return;
            if (RegistryAndDealer.TryAddToDealer() && !announced)
            {
                announced = true;
                LoggerInstance.Msg("Bike purchase choices linked into Jeremy's dialogue. " +
                                   "This build supports single-player only.");
            }
            // Reached only after registration succeeds, whether or not the dealer link did.
            failures = 0;
        }
        catch (Exception ex)
        {
            // After an error, the next attempt waits five seconds instead of one.
            nextAttempt = Time.unscaledTime + 5f;
            if (failures++ < 3)
                LoggerInstance.Warning("Bike dealership setup will retry: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    public override void OnLateUpdate()
    {
        BikeFuelCompatibility.UpdateInput();
        BikeRecovery.Update();
        BikeRecovery.LateUpdate();
        BikePaint.UpdateInput();
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // Zero lets the pass run on the very next frame in the new scene.
        nextAttempt = 0f;
        announced = false;
        failures = 0;
        showroomFailures = 0;
        BikePaint.Refresh();
        BikeUiDiagnostics.Reset();
    }

    public override void OnDeinitializeMelon()
    {
        BikeRiderPose.Reset();
        BikeShowroom.Reset();
        BikeExitSafety.Reset();
        BikeRecovery.Reset();
        BikePaint.Reset();
        BikeLights.Reset();
        BikeFuelCompatibility.Reset();
        // Removes every patch made under this Harmony instance after the components have been
        // reset.
        patches?.UnpatchSelf();
    }
}
