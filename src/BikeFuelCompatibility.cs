/*
 * Connects motorcycles to an optional external fuel mod, which is found only by type and member
 * names at runtime, and gives each tracked bike a fuel-door trigger collider. TryBind looks for
 * the mod's core type once binding has been requested. It then compiles every needed member into
 * delegates in an Api record and patches the mod's throttle prefix. Binding is all or nothing: if
 * any lookup throws, api stays null. Vehicles reach IdentityEstablished through the Load postfix
 * or AfterStart. Refresh retries binding, drops destroyed vehicles from the shared states table
 * and calls TryAttach on the rest. Initialize must run first, because TryBind patches through the
 * stored Harmony instance.
 */
using System.Reflection;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Huds;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using System.Runtime.CompilerServices;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace ScheduleIBikePack;

/// <summary>
/// Best-effort capability bridge to S1FuelMod.
/// The motorcycle pack remains complete without the mod; the mod is discovered by namespace/
/// type/member names only when it is present, so no hard asset or DLL reference is required.
/// </summary>
internal static partial class BikeFuelCompatibility
{
    /// <summary>
    /// Compiled delegates into the fuel mod. Mod instances are passed as object and cast to their
    /// real types inside each delegate. Every field stays null until TryBind has built all of them.
    /// </summary>
    private sealed class Api
    {
        public Func<object?>? Core;
        public Func<object, bool>? Enabled;
        public Func<object, object?>? Manager;
        public Func<object, LandVehicle, object?>? AddFuelSystem, GetFuelSystem;
        public Action<object, string>? RemoveFuelSystem;
        public Func<object, bool>? OutOfFuel;
        public Func<Component, object?>? VehicleFuel, RefuelInteractable, GasCan;
        public Type? RefuelType;
        public Func<object, string>? FuelGuid;
        public Action<object, string>? SetFuelGuid;
    }

    /// <summary>
    /// Per-vehicle bookkeeping kept in the states table. RefuelEnabled is set to false whenever the
    /// door collider is created, because the collider starts disabled.
    /// </summary>
    private sealed class State
    {
        public LandVehicle Vehicle = null!;
        public BikeSpec Spec = null!;
        public object? Fuel;
        public UnityEngine.Object? FuelObject;
        public BoxCollider? RefuelCollider;
        public InteractableObject? RefuelInteractable;
        public bool RefuelEnabled;
        public bool IdentityReady;
        public string VehicleGuid = "";
    }

    private static Api? api;
    private static Harmony? harmony;
    /// <summary>
    /// The dead list is scratch space for Refresh. Keys are removed after the loop, since removing
    /// from a Dictionary while enumerating it throws InvalidOperationException.
    /// </summary>
    private static readonly Dictionary<int, State> states = new();
    private static readonly List<int> dead = new();
    /// <summary>
    /// Set by the AssemblyLoad handler, which runs on whichever thread loads the assembly. Volatile
    /// makes the write visible to the thread that calls TryBind.
    /// </summary>
    private static volatile bool bindingRequested;
    private static IntPtr lastEquippable;
    private static bool equippedFuelCan;
    /// <summary>
    /// Counts Report calls so that only the first few warnings are logged.
    /// </summary>
    private static int failures;

    /// <summary>
    /// Harmony is stored before TryBind because a successful bind patches through it. The load
    /// handler is subscribed before the first attempt, so an assembly loaded later re-arms binding.
    /// </summary>
    public static void Initialize(Harmony patches)
    {
        harmony = patches;
        AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoaded;
        bindingRequested = true;
        TryBind();

        MethodInfo original = AccessTools.Method(typeof(LandVehicle), nameof(LandVehicle.Load))!;
        patches.Patch(original, postfix: new HarmonyMethod(typeof(BikeFuelCompatibility), nameof(AfterLoad)));
    }

    /// <summary>
    /// Only raises the flag. The actual bind waits for the next TryBind, normally from Refresh,
    /// rather than running inside the load event.
    /// </summary>
    private static void OnAssemblyLoaded(object? sender, AssemblyLoadEventArgs args)
    {
        bindingRequested = true;
    }

    public static void AfterStart(LandVehicle vehicle)
    {
        IdentityEstablished(vehicle);
    }

    private static void AfterLoad(LandVehicle __instance)
    {
        IdentityEstablished(__instance);
    }

    /// <summary>
    /// A destroyed Unity object compares equal to null, so vehicles destroyed since the last pass
    /// are caught here and dropped.
    /// </summary>
    public static void Refresh()
    {
        TryBind();
        dead.Clear();
        foreach (var pair in states)
        {
            State state = pair.Value;
            if (state.Vehicle == null)
            {
                dead.Add(pair.Key);
                continue;
            }
            TryAttach(state);
        }
        foreach (int key in dead)
        {
            states.Remove(key);
        }
    }

    /// <summary>
    /// The is-pattern rejects only C# null. The following != null uses Unity's equality to reject
    /// destroyed components. Native pointers are compared because two interop wrappers can stand
    /// for the same GameObject.
    /// </summary>
    private static bool BelongsToVehicle(object? fuel, LandVehicle vehicle)
    {
        return fuel is Component component
            && component != null
            && component.gameObject != null
            && component.gameObject.Pointer == vehicle.gameObject.Pointer;
    }

    /// <summary>
    /// True only when the candidate sits on this vehicle's GameObject and is the very same native
    /// component as localFuel.
    /// </summary>
    private static bool SameLocalFuel(object? candidate, object? localFuel, LandVehicle vehicle)
    {
        return BelongsToVehicle(candidate, vehicle)
            && candidate is Component a
            && localFuel is Component b
            && a.Pointer == b.Pointer;
    }

    /// <summary>
    /// Builds the door only once per State. It reuses an existing child named FuelDoor or creates
    /// one. It copies the layer of vehicle.intObj when present, otherwise the vehicle's own layer.
    /// </summary>
    private static void ConfigureFuelDoor(State state)
    {
        LandVehicle vehicle = state.Vehicle;
        if (state.RefuelCollider == null)
        {
            Transform door = vehicle.transform.Find("FuelDoor");
            if (door == null)
            {
                door = new GameObject("FuelDoor").transform;
                door.SetParent(vehicle.transform, false);
            }
            door.gameObject.layer = vehicle.intObj != null ? vehicle.intObj.gameObject.layer : vehicle.gameObject.layer;
            // Cruiser is tested first for height and offroad first for depth. A cruiser gives (0,
            // 0.925, 0.16), an offroad (0, 0.98, 0.2) and any other (0, 1, 0.105). A bike flagged
            // as both gets (0, 0.925, 0.2).
            door.localPosition = new Vector3(0f,
                state.Spec.IsCruiser ? 0.925f : state.Spec.IsOffroad ? 0.98f : 1f,
                state.Spec.IsOffroad ? 0.2f : state.Spec.IsCruiser ? 0.16f : 0.105f);
            door.localRotation = Quaternion.identity;
            door.localScale = Vector3.one;

            BoxCollider collider = door.GetComponent<BoxCollider>();
            // Adds the component through the Il2CppType overload, then casts the returned
            // Component wrapper to BoxCollider.
            if (collider == null) collider = door.gameObject.AddComponent(Il2CppInterop.Runtime.Il2CppType.Of<BoxCollider>()).Cast<BoxCollider>();
            collider.center = Vector3.zero;
            collider.size = new Vector3(0.42f, 0.30f, 0.5f);
            collider.isTrigger = true;
            collider.enabled = false;
            state.RefuelCollider = collider;
            state.RefuelEnabled = false;
        }

        // Reactivate the FuelDoor object while the vehicle is visible; its
        // collider stays disabled until it is deliberately enabled.
        if (vehicle.IsVisible && !state.RefuelCollider.gameObject.activeSelf)
        {
            // Only turns the door on. Nothing here deactivates it when the vehicle is hidden.
            state.RefuelCollider.gameObject.SetActive(true);
        }

        // Runs on every call, not just at creation, so colliders added to the door later are also
        // brought into line.
        NormalizeTankColliders(state);
    }

    /// <summary>
    /// Looks only at colliders on the door's own GameObject. The pointer comparison skips the
    /// refuel collider itself.
    /// </summary>
    private static void NormalizeTankColliders(State state)
    {
        if (state.RefuelCollider == null) return;

        foreach (Collider component in state.RefuelCollider.GetComponents<Collider>())
        {
            if (component == null || component.Pointer == state.RefuelCollider.Pointer) continue;

            // Any other collider on the fuel door object is disabled and kept
            // in trigger mode; only the refuel collider is managed here.
            if (component.enabled) component.enabled = false;
            if (!component.isTrigger) component.isTrigger = true;
        }
    }

    /// <summary>
    /// The flag is cleared before the attempt, so a failed bind is not retried until another
    /// assembly loads or Initialize runs again.
    /// </summary>
    private static void TryBind()
    {
        if (api != null || !bindingRequested) return;
        bindingRequested = false;

        try
        {
            // Scans every loaded assembly and picks the first one that defines the core type. If
            // none does, the method returns quietly without logging.
            var assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(candidate => candidate.GetType("S1FuelMod.Core", false) != null);
            if (assembly == null) return;

            Type core = assembly.GetType("S1FuelMod.Core", true)!;
            Type manager = assembly.GetType("S1FuelMod.Systems.FuelSystemManager", true)!;
            Type controller = assembly.GetType("S1FuelMod.Systems.VehicleFuelSystem", true)!;
            Type interactable = assembly.GetType("S1FuelMod.Systems.VehicleRefuelInteractable", true)!;
            Type gasCan = assembly.GetType("S1FuelMod.Systems.Equippable_GasolineCan", true)!;

            // Each lookup throws when its member is missing or has a different shape. The catch
            // then logs through Report and leaves api null.
            MethodInfo instance = RequireGetter(core, "Instance", isStatic: true);
            MethodInfo enabled = RequireGetter(core, "EnableFuelSystem", isStatic: false);
            MethodInfo outOfFuel = RequireGetter(controller, "IsOutOfFuel", isStatic: false);
            MethodInfo getManager = RequireMethod(core, "GetFuelSystemManager", Type.EmptyTypes);
            MethodInfo add = RequireMethod(manager, "AddFuelSystemToVehicle", typeof(LandVehicle));
            MethodInfo get = RequireMethod(manager, "GetFuelSystem", typeof(LandVehicle));
            MethodInfo remove = RequireMethod(manager, "RemoveFuelSystem", typeof(string));
            // Picks the parameterless generic GetComponent<T>() definition. It is later closed
            // over each mod type, so the delegates call GetComponent<T> for types known only at
            // runtime.
            MethodInfo componentGetter = typeof(Component)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Single(method => method.Name == nameof(Component.GetComponent)
                    && method.IsGenericMethodDefinition
                    && method.GetGenericArguments().Length == 1
                    && method.GetParameters().Length == 0);
            // The private GUID field is read and written through compiled field expressions
            // instead of reflection on every call.
            FieldInfo? guidField = controller.GetField("_vehicleGUID", BindingFlags.Instance | BindingFlags.NonPublic);
            if (guidField?.FieldType != typeof(string)) throw new MissingFieldException(controller.FullName, "_vehicleGUID");

            // The fuel mod's throttle prefix is skipped for configured
            // motorcycles, which always keep their throttle.
            MethodInfo applyThrottle = assembly.GetType("S1FuelMod.Integrations.HarmonyPatches", true)!
                .GetMethod("LandVehicle_ApplyThrottle_Prefix", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(LandVehicle) }, null)
                ?? throw new MissingMethodException("S1FuelMod.Integrations.HarmonyPatches", "LandVehicle_ApplyThrottle_Prefix");
            // The replacement prefix writes a bool __result, so any other return type is rejected.
            if (applyThrottle.ReturnType != typeof(bool)) throw new InvalidOperationException("Unknown S1FuelMod throttle prefix shape.");

            // These parameter expressions are shared by all the lambdas. Results are converted to
            // object so callers need no mod types.
            ParameterExpression instanceArg = Expression.Parameter(typeof(object), "instance");
            ParameterExpression vehicleArg = Expression.Parameter(typeof(LandVehicle), "vehicle");
            ParameterExpression componentArg = Expression.Parameter(typeof(Component), "component");
            ParameterExpression guidArg = Expression.Parameter(typeof(string), "guid");
            var created = new Api
            {
                Core = Expression.Lambda<Func<object>>(Expression.Convert(Expression.Call(instance), typeof(object))).Compile(),
                Enabled = Expression.Lambda<Func<object, bool>>(Expression.Call(Expression.Convert(instanceArg, core), enabled), instanceArg).Compile(),
                Manager = Expression.Lambda<Func<object, object?>>(Expression.Convert(Expression.Call(Expression.Convert(instanceArg, core), getManager), typeof(object)), instanceArg).Compile(),
                AddFuelSystem = Expression.Lambda<Func<object, LandVehicle, object?>>(Expression.Convert(Expression.Call(Expression.Convert(instanceArg, manager), add, vehicleArg), typeof(object)), instanceArg, vehicleArg).Compile(),
                GetFuelSystem = Expression.Lambda<Func<object, LandVehicle, object?>>(Expression.Convert(Expression.Call(Expression.Convert(instanceArg, manager), get, vehicleArg), typeof(object)), instanceArg, vehicleArg).Compile(),
                RemoveFuelSystem = Expression.Lambda<Action<object, string>>(Expression.Call(Expression.Convert(instanceArg, manager), remove, guidArg), instanceArg, guidArg).Compile(),
                OutOfFuel = Expression.Lambda<Func<object, bool>>(Expression.Call(Expression.Convert(instanceArg, controller), outOfFuel), instanceArg).Compile(),
                VehicleFuel = Expression.Lambda<Func<Component, object?>>(Expression.Convert(Expression.Call(componentArg, componentGetter.MakeGenericMethod(controller)), typeof(object)), componentArg).Compile(),
                RefuelInteractable = Expression.Lambda<Func<Component, object?>>(Expression.Convert(Expression.Call(componentArg, componentGetter.MakeGenericMethod(interactable)), typeof(object)), componentArg).Compile(),
                GasCan = Expression.Lambda<Func<Component, object?>>(Expression.Convert(Expression.Call(componentArg, componentGetter.MakeGenericMethod(gasCan)), typeof(object)), componentArg).Compile(),
                RefuelType = interactable,
                FuelGuid = Expression.Lambda<Func<object, string>>(Expression.Field(Expression.Convert(instanceArg, controller), guidField!), instanceArg).Compile(),
                SetFuelGuid = Expression.Lambda<Action<object, string>>(Expression.Assign(Expression.Field(Expression.Convert(instanceArg, controller), guidField!), guidArg), instanceArg, guidArg).Compile(),
            };
            // The patch comes before assigning api, so a failed patch leaves the bridge unbound.
            harmony!.Patch(applyThrottle, prefix: new HarmonyMethod(typeof(BikeFuelCompatibility), nameof(FuelThrottlePrefix)));
            api = created;
            MelonLogger.Msg("Motorcycle Pack: optional S1FuelMod compatibility enabled. The fuel mod controls tank capacity, consumption, refueling and saves.");
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    /// <summary>
    /// Runs before the fuel mod's own throttle prefix; __0 is that prefix's vehicle argument. For
    /// unconfigured vehicles, returning true lets the mod's logic run. For configured bikes,
    /// returning false skips it and makes it report true.
    /// </summary>
    private static bool FuelThrottlePrefix(LandVehicle __0, ref bool __result)
    {
        if (!BikeRig.IsConfigured(__0))
        {
            return true;
        }

        __result = true;
        return false;
    }

    /// <summary>
    /// Finds a public property with the requested static or instance binding. A missing property or
    /// getter throws MissingMemberException.
    /// </summary>
    private static MethodInfo RequireGetter(Type type, string name, bool isStatic)
    {
        PropertyInfo? p = type.GetProperty(name, BindingFlags.Public | (isStatic ? BindingFlags.Static : BindingFlags.Instance));
        return p?.GetMethod ?? throw new MissingMemberException(type.FullName, name);
    }

    /// <summary>
    /// Matches only the public instance overload whose parameter types are exactly the given ones.
    /// </summary>
    private static MethodInfo RequireMethod(Type type, string name, params Type[] arguments)
    {
        return type.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, arguments, null)
            ?? throw new MissingMethodException(type.FullName, name);
    }

    private static void Report(Exception ex)
    {
        // The post-increment logs failures 0, 1 and 2. Later failures are counted but not shown.
        if (failures++ < 3) MelonLogger.Warning("Optional motorcycle fuel compatibility: " + ex.GetType().Name + ": " + ex.Message);
    }

    /// <summary>
    /// Clears all static state, including the failure counter. With api null and no binding
    /// requested, TryBind does nothing until Initialize runs again.
    /// </summary>
    public static void Reset()
    {
        AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoaded;
        states.Clear();
        dead.Clear();
        api = null;
        harmony = null;
        bindingRequested = false;
        lastEquippable = IntPtr.Zero;
        equippedFuelCan = false;
        failures = 0;
    }
}
