// Plain stand-in for S1FuelMod (not that mod's code): its Core (with the fuel system manager) and the Harmony patch that
// gives a vehicle with an empty tank no throttle, written from the Motorcycle Pack's reflection call sites (BikeFuelCompatibility.TryBind).
using HarmonyLib;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using S1FuelMod.Integrations;
using S1FuelMod.Systems;

[assembly: MelonInfo(typeof(S1FuelMod.Core), "S1FuelMod", "1.0.0", "stand-in")]
[assembly: MelonGame(null, "Schedule I")]

namespace S1FuelMod
{
    public sealed class Core : MelonMod
    {
        public static Core Instance { get; private set; }
        public bool EnableFuelSystem { get; set; } = true;

        FuelSystemManager manager;
        Harmony harmony;

        public FuelSystemManager GetFuelSystemManager() => manager;

        public override void OnInitializeMelon()
        {
            Instance = this;
            manager = new FuelSystemManager();
            harmony = new Harmony("S1FuelMod");
            harmony.Patch(AccessTools.Method(typeof(LandVehicle), "ApplyThrottle"),
                prefix: new HarmonyMethod(typeof(HarmonyPatches), nameof(HarmonyPatches.LandVehicle_ApplyThrottle_Prefix)));
            LoggerInstance.Msg("Fuel system initialized.");
        }

        public override void OnDeinitializeMelon()
        {
            harmony?.UnpatchAll(harmony.Id);
            harmony = null;
            manager = null;
            if (Instance == this) Instance = null;
        }
    }
}

namespace S1FuelMod.Integrations
{
    public static class HarmonyPatches
    {
        // A vehicle whose tank is empty gets no throttle.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool LandVehicle_ApplyThrottle_Prefix(LandVehicle __instance)
        {
            var core = Core.Instance;
            if (core == null || !core.EnableFuelSystem || __instance == null) return true;
            var fuel = core.GetFuelSystemManager()?.GetFuelSystem(__instance);
            if (fuel == null || !fuel.IsOutOfFuel) return true;
            if (__instance.driveWheels != null)
                foreach (var wheel in __instance.driveWheels) if (wheel != null) wheel.motorTorque = 0f;
            return false;
        }
    }
}
