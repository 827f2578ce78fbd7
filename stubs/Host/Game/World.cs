// Plain stand-in for the host (the game's scene and save, not the game's code): builds the scene the mod looks up
// (ground, dealership and Jeremy, managers, two native car prefabs, the local player, a HUD), unloads it, and keeps a
// plain, readable save file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Huds;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class World
    {
        public const float DefaultOnlineBalance = 25000f, DefaultCashBalance = 2000f;

        public static bool IsLoaded { get; private set; }
        public static Player Player { get; private set; }
        public static VehicleManager Manager { get; private set; }
        public static MoneyManager Money { get; private set; }
        public static Dealership Dealership { get; private set; }
        public static Jeremy Jeremy { get; private set; }
        public static PlayerCamera Camera { get; private set; }
        public static InteractionManager Interaction { get; private set; }
        static LoadManager Loader;
        static Scene Scene;

        static HashSet<int> preexisting = new();

        // Builds the scene "Main", spawns the vehicles saved in savePath (when the file exists), then tells the mods
        // (OnSceneWasLoaded).
        public static void Load(string savePath)
        {
            if (IsLoaded) Unload();
            preexisting = new HashSet<int>();
            foreach (var o in Resources.FindObjectsOfTypeAll<Object>()) if (o != null) preexisting.Add(o.GetInstanceID());
            Scene = Engine.LoadScene("Main", 1);
            GameFactory.Assets.Clear();

            var paint = NewMaterial("Car paint", new Color(0.8f, 0.8f, 0.82f));
            var trim = NewMaterial("Car trim", new Color(0.05f, 0.05f, 0.05f));
            var glass = NewMaterial("Car glass", new Color(0.2f, 0.3f, 0.35f));
            var concrete = NewMaterial("Concrete", new Color(0.55f, 0.55f, 0.52f));
            var skin = NewMaterial("Avatar skin", new Color(0.8f, 0.62f, 0.5f));

            // Map: ground, the dealership teleport location, the dealership building facing the street (+Z).
            var map = new GameObject("Map");
            var ground = GameFactory.Child(map.transform, "Ground", Vector3.zero);
            var groundBox = ground.AddComponent<BoxCollider>();
            groundBox.center = new Vector3(0f, -0.5f, 0f);
            groundBox.size = new Vector3(2000f, 1f, 2000f);
            var teleports = GameFactory.Child(map.transform, "Teleport Locations", Vector3.zero);
            var teleport = GameFactory.Child(teleports.transform, "Dealership", new Vector3(0f, 0f, 9f));
            teleport.transform.rotation = Quaternion.Euler(0f, 180f, 0f);

            var dealerObject = GameFactory.Child(map.transform, "Dealership", Vector3.zero);
            Dealership = dealerObject.AddComponent<Dealership>();
            GameFactory.Part(dealerObject.transform, "Building", PrimitiveType.Cube, new Vector3(0f, 2.5f, -8f), new Vector3(20f, 5f, 16f), concrete, keepCollider: true);
            var windows = GameFactory.Child(dealerObject.transform, "Windows", Vector3.zero);
            GameFactory.Child(windows.transform, "GarageFrame", new Vector3(0f, 1.5f, 0.05f));
            var spawns = GameFactory.Child(dealerObject.transform, "SpawnPoints", Vector3.zero).transform;
            var east = GameFactory.Child(spawns, "Spawn 1", new Vector3(8f, 0f, 11f)).transform;
            east.localRotation = Quaternion.Euler(0f, 90f, 0f);
            var west = GameFactory.Child(spawns, "Spawn 2", new Vector3(-8f, 0f, 11f)).transform;
            west.localRotation = Quaternion.Euler(0f, 90f, 0f);
            Dealership.SpawnPoints = new Il2CppReferenceArray<Transform>(new[] { east, west });

            // Managers.
            var managers = new GameObject("Managers");
            Manager = GameFactory.Child(managers.transform, "VehicleManager", Vector3.zero).AddComponent<VehicleManager>();
            Money = GameFactory.Child(managers.transform, "MoneyManager", Vector3.zero).AddComponent<MoneyManager>();
            Money.onlineBalance = DefaultOnlineBalance;
            Money.cashBalance = DefaultCashBalance;
            Loader = GameFactory.Child(managers.transform, "LoadManager", Vector3.zero).AddComponent<LoadManager>();
            Loader.IsLoading = true;
            var colors = GameFactory.Child(managers.transform, "VehicleColors", Vector3.zero).AddComponent<VehicleColors>();
            float[,] rgb = { { .03f, .03f, .035f }, { .2f, .2f, .22f }, { .6f, .6f, .62f }, { .95f, .95f, .95f }, { .95f, .75f, .05f }, { .95f, .35f, .05f },
                { .8f, .05f, .05f }, { .45f, .15f, .15f }, { .95f, .35f, .55f }, { .45f, .2f, .65f }, { .05f, .1f, .25f }, { .1f, .25f, .6f },
                { .3f, .65f, .95f }, { .05f, .75f, .8f }, { .4f, .75f, .15f }, { .05f, .3f, .15f } };
            for (int i = 0; i < 16; i++) colors.colorLibrary.Add(new VehicleColorData((EVehicleColor)i, new Color(rgb[i, 0], rgb[i, 1], rgb[i, 2], 1f)));
            GameFactory.Child(managers.transform, "NotificationsManager", Vector3.zero).AddComponent<NotificationsManager>();
            GameFactory.Child(managers.transform, "PauseMenu", Vector3.zero).AddComponent<PauseMenu>();
            Interaction = GameFactory.Child(managers.transform, "InteractionManager", Vector3.zero).AddComponent<InteractionManager>();

            // Native car prefabs: assets (no scene), templates under an inactive holder, out of the world.
            Engine.CurrentScene = default;
            var prefabs = new GameObject("VehiclePrefabs");
            prefabs.SetActive(false);
            Manager.VehiclePrefabs.Add(GameFactory.BuildCar(prefabs.transform, "compact", "Compact", 7500f, 130f, new Vector3(1.7f, 1.45f, 3.9f), 1100f, paint, trim, glass));
            Manager.VehiclePrefabs.Add(GameFactory.BuildCar(prefabs.transform, "pickup", "Pickup", 14500f, 150f, new Vector3(2f, 1.8f, 5.2f), 1900f, paint, trim, glass));
            Engine.CurrentScene = Scene;

            // The local player and the view.
            Player = GameFactory.BuildPlayer(teleport.transform.position, teleport.transform.rotation, skin);
            Player.Local = Player;
            Player.PlayerList = new Il2CppSystem.Collections.Generic.List<Player>();
            Player.PlayerList.Add(Player);
            Camera = new GameObject("PlayerCamera").AddComponent<PlayerCamera>();
            Camera.transform.position = Player.transform.position + Vector3.up * 1.65f;

            // HUD: an overlay canvas with an image in the bottom-left quarter; the default TMP font.
            var hud = new GameObject("HUD");
            hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            hud.AddComponent<HUD>();
            BuildHudImage(hud.transform);
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "Default Font";
            font.material = NewMaterial("Default Font Material", Color.white, "TextMeshPro/Distance Field");
            TMP_Settings.defaultFontAsset = font;

            // Jeremy and his dialogue.
            Jeremy = DealershipContent.Build(dealerObject.transform, Dealership, Manager);

            // The scene's own assets: those made above, and the data assets (e.g. the salesman conversation).
            foreach (var o in Resources.FindObjectsOfTypeAll<ScriptableObject>())
                if (o != null && !preexisting.Contains(o.GetInstanceID())) GameFactory.Assets.Add(o);
            IsLoaded = true;

            LoadSave(savePath);
            Loader.IsLoading = false;
            Loader.IsGameLoaded = true;
            Engine.SceneWasLoaded(Scene);
        }

        static Material NewMaterial(string name, Color color, string shader = "Universal Render Pipeline/Lit")
        {
            var material = GameFactory.Track(new Material(Shader.Find(shader) ?? Shader.Find("Standard")) { name = name });
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            return material;
        }

        static void BuildHudImage(Transform canvas)
        {
            var go = new GameObject("Vehicle Panel");
            go.transform.SetParent(canvas, false);
            var image = go.AddComponent<Image>();
            var texture = GameFactory.Track(new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "hud_vehicle_panel" });
            image.sprite = GameFactory.Track(Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f));
            image.sprite.name = "hud_vehicle_panel";
            var rect = image.rectTransform;
            rect.sizeDelta = new Vector2(240f, 120f);
            rect.position = new Vector3(160f, 100f, 0f);
        }

        // Destroys every scene object: the root objects made since Load (mods' DontSave objects stay, as in Unity) and the
        // scene's assets; clears the game's statics.
        public static void Unload()
        {
            if (!IsLoaded) return;
            var roots = new List<GameObject>();
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go != null && go.transform.parent == null && !preexisting.Contains(go.GetInstanceID()) && (go.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)
                    roots.Add(go);
            foreach (var go in roots) if (go != null) Object.Destroy(go);
            foreach (var asset in GameFactory.Assets) if (asset != null) Object.Destroy(asset);
            GameFactory.Assets.Clear();
            TMP_Settings.defaultFontAsset = null;
            Player.Local = null;
            Player.PlayerList = new Il2CppSystem.Collections.Generic.List<Player>();
            Player = null; Manager = null; Money = null; Dealership = null; Jeremy = null; Camera = null; Interaction = null; Loader = null;
            Engine.UnloadScene(Scene);
            Scene = default;
            IsLoaded = false;
        }

        // The plain save: money, then one owned vehicle per line (see VehicleManager.GetSaveLines).
        public static void Save(string savePath)
        {
            if (!IsLoaded) return;
            var lines = new List<string>
            {
                "# Stand-in game save: plain text, one owned vehicle per line; rotation is pitch,yaw,roll in degrees.",
                string.Format(CultureInfo.InvariantCulture, "money online={0:0.##} cash={1:0.##}", Money.onlineBalance, Money.cashBalance)
            };
            lines.AddRange(Manager.GetSaveLines());
            var directory = Path.GetDirectoryName(Path.GetFullPath(savePath));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllLines(savePath, lines);
        }

        static void LoadSave(string savePath)
        {
            if (string.IsNullOrEmpty(savePath) || !File.Exists(savePath)) return;
            foreach (var raw in File.ReadAllLines(savePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("money "))
                {
                    foreach (var part in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var kv = part.Split('=');
                        if (kv.Length != 2 || !float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) continue;
                        if (kv[0] == "online") Money.onlineBalance = value;
                        else if (kv[0] == "cash") Money.cashBalance = value;
                    }
                }
                else if (line.StartsWith("vehicle "))
                {
                    var data = SaveText.ParseVehicle(line);
                    if (data == null || Manager.LoadVehicle(data) == null) Output.Print("[Save] Skipped a saved vehicle: " + line);
                }
            }
        }

        // Sets the number of players in the session (the local player plus remote ones).
        public static void SetPlayerCount(int count)
        {
            if (!IsLoaded) return;
            var remotes = new List<Player>();
            foreach (var p in Player.PlayerList) if (p != null && !p.IsLocalPlayer) remotes.Add(p);
            for (int i = remotes.Count + 1; i < count; i++)
            {
                var remote = new GameObject("Remote Player " + i).AddComponent<Player>();
                remote.transform.position = new Vector3(0f, 0f, -500f - i * 5f);
                Player.PlayerList.Add(remote);
            }
            for (int i = remotes.Count - 1; i >= 0 && i + 1 >= Math.Max(count, 1); i--)
            {
                Player.PlayerList.Remove(remotes[i]);
                Object.Destroy(remotes[i].gameObject);
            }
        }
    }
}
