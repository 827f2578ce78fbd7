// Plain stand-in for the host (Unity's player loop and MelonLoader's loader), written for the mod's needs; not Unity's or
// MelonLoader's code. Engine runs frames, Output collects console lines, Input plays the keyboard and game controls.
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>Every console line of the host goes through Print: to Console.Out and into Lines.</summary>
    public static class Output
    {
        public static readonly List<string> Lines = new();
        /// <summary>Also write lines to Console.Out (default true).</summary>
        public static bool Echo { get; set; } = true;

        public static void Print(string line)
        {
            Lines.Add(line);
            if (Echo) System.Console.Out.WriteLine(line);
        }
    }

    /// <summary>The player's keyboard and controls. Keyboard.current reads the keys; the game's GameInput reads MotionAxis and Jump.</summary>
    public static class Input
    {
        static readonly HashSet<Key> held = new(), wentDown = new(), tapped = new();

        /// <summary>Steering/throttle axis (x: steer, y: throttle), as the game's GameInput.MotionAxis.</summary>
        public static Vector2 MotionAxis { get; set; }
        /// <summary>The Jump button (the vehicle handbrake).</summary>
        public static bool Jump { get; set; }

        /// <summary>Down for the next frame only: isPressed and wasPressedThisFrame, released when that frame ends.</summary>
        public static void Press(Key key) { Hold(key); tapped.Add(key); }
        /// <summary>Down until Release; wasPressedThisFrame during the next frame.</summary>
        public static void Hold(Key key) { if (held.Add(key)) wentDown.Add(key); tapped.Remove(key); }
        public static void Release(Key key) { held.Remove(key); tapped.Remove(key); }
        /// <summary>Lets go of every key and control.</summary>
        public static void ReleaseAll()
        {
            foreach (var key in new List<Key>(held)) Release(key);
            MotionAxis = Vector2.zero;
            Jump = false;
        }

        public static bool IsDown(Key key) => held.Contains(key);
        public static bool WentDown(Key key) => wentDown.Contains(key);

        internal static void EndFrame()
        {
            wentDown.Clear();
            foreach (var key in tapped) held.Remove(key);
            tapped.Clear();
        }
    }

    /// <summary>The player loop, the loaded mods and the scene marker.</summary>
    public static class Engine
    {
        /// <summary>Seconds per frame (also Time.fixedDeltaTime).</summary>
        public static float DeltaTime { get; set; } = 0.02f;
        public static readonly List<MelonMod> Mods = new();

        // ---- scenes ----
        sealed class SceneInfo { public string Name; public int BuildIndex; public bool Loaded; }
        static readonly Dictionary<int, SceneInfo> scenes = new();

        /// <summary>Objects created while this is set belong to it; default(Scene) (invalid) is for assets and prefabs.</summary>
        public static Scene CurrentScene { get; set; }

        /// <summary>Makes a new loaded scene and makes it current.</summary>
        public static Scene LoadScene(string name, int buildIndex = 0)
        {
            var scene = new Scene(scenes.Count + 1);
            scenes[scene.handleID] = new SceneInfo { Name = name, BuildIndex = buildIndex, Loaded = true };
            CurrentScene = scene;
            return scene;
        }

        /// <summary>Marks the scene unloaded (no longer current); its objects are the caller's to destroy.</summary>
        public static void UnloadScene(Scene scene)
        {
            if (scenes.TryGetValue(scene.handleID, out var info)) info.Loaded = false;
            if (CurrentScene == scene) CurrentScene = default;
        }

        /// <summary>Tells every mod OnSceneWasLoaded(buildIndex, name).</summary>
        public static void SceneWasLoaded(Scene scene)
        {
            foreach (var mod in Mods.ToArray()) Call(() => mod.OnSceneWasLoaded(scene.buildIndex, scene.name), mod.DisplayName + ".OnSceneWasLoaded");
        }

        internal static string SceneName(Scene s) => scenes.TryGetValue(s.handleID, out var i) ? i.Name : null;
        internal static bool SceneLoaded(Scene s) => scenes.TryGetValue(s.handleID, out var i) && i.Loaded;
        internal static int SceneBuildIndex(Scene s) => scenes.TryGetValue(s.handleID, out var i) ? i.BuildIndex : -1;

        // ---- mods ----
        /// <summary>Loads a mod: sets Info from its assembly's MelonInfo, adds it to Mods, calls OnInitializeMelon.</summary>
        public static void AddMod(MelonMod mod)
        {
            mod.Info ??= mod.GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
            Mods.Add(mod);
            Call(mod.OnInitializeMelon, mod.DisplayName + ".OnInitializeMelon");
        }

        /// <summary>Quits: OnDeinitializeMelon on every mod, saves preferences, empties Mods.</summary>
        public static void Shutdown()
        {
            foreach (var mod in Mods.ToArray()) Call(mod.OnDeinitializeMelon, mod.DisplayName + ".OnDeinitializeMelon");
            MelonPreferences.Save();
            Mods.Clear();
        }

        // ---- player loop ----
        /// <summary>
        /// One frame: time advances by DeltaTime; then on live behaviours of active objects: Awake (once, even if disabled),
        /// Start (once, when enabled), FixedUpdate (skipped while Time.timeScale is 0), Update; mods' OnUpdate; LateUpdate;
        /// mods' OnLateUpdate. Keys pressed for one frame are released at its end.
        /// </summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledTime += DeltaTime;
            Time.fixedDeltaTime = DeltaTime;
            Time.deltaTime = DeltaTime * Time.timeScale;
            Time.time += Time.deltaTime;

            var behaviours = new List<MonoBehaviour>();
            foreach (var o in Object.LiveObjects())
            {
                if (o is MonoBehaviour b) behaviours.Add(b);
                else if (o is Rigidbody rb) { rb.LastForce = Vector3.zero; rb.LastTorque = Vector3.zero; }
            }

            foreach (var b in behaviours)
                if (Active(b, false) && !b.awoken) { b.awoken = true; Invoke(b, "Awake"); }
            foreach (var b in behaviours)
                if (Active(b, true) && b.awoken && !b.started) { b.started = true; Invoke(b, "Start"); }
            if (Time.timeScale > 0)
                foreach (var b in behaviours) if (Active(b, true) && b.started) Invoke(b, "FixedUpdate");
            foreach (var b in behaviours) if (Active(b, true) && b.started) Invoke(b, "Update");
            foreach (var mod in Mods.ToArray()) Call(mod.OnUpdate, mod.DisplayName + ".OnUpdate");
            foreach (var b in behaviours) if (Active(b, true) && b.started) Invoke(b, "LateUpdate");
            foreach (var mod in Mods.ToArray()) Call(mod.OnLateUpdate, mod.DisplayName + ".OnLateUpdate");
            Input.EndFrame();
        }

        static bool Active(MonoBehaviour b, bool needEnabled) =>
            !b.destroyed && b.gameObject is { } go && !go.destroyed && go.activeInHierarchy && (!needEnabled || b.enabled);

        static readonly Dictionary<(System.Type, string), MethodInfo> methods = new();

        static MethodInfo Find(System.Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var found)) return found;
            for (var t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) { found = m; break; }
            return methods[(type, name)] = found;
        }

        /// <summary>Calls the behaviour's parameterless method of that name (any visibility, declared on its type or a base) if it has one.</summary>
        static void Invoke(MonoBehaviour behaviour, string method)
        {
            var m = Find(behaviour.GetType(), method);
            if (m == null) return;
            try { m.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e, behaviour.GetType().Name + "." + method); }
        }


        static void Call(System.Action action, string where)
        {
            try { action(); }
            catch (System.Exception e) { Report(e, where); }
        }

        static void Report(System.Exception e, string where)
        {
            Output.Print($"[Exception] {where}: {e}");
        }
    }
}
