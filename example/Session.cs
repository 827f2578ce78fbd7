using System.Globalization;
using System.Reflection;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace ExampleHost;

// One game session: loads the mods as MelonLoader does, loads the stand-in scene, and runs the player's commands.
public sealed class Session
{
    /// <summary>
    /// Invariant culture, so numbers in command lines always use a dot for decimals, whatever the
    /// machine's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Absolute path set by Load and read by the save and reload commands.
    /// </summary>
    string savePath;
    /// <summary>
    /// The fuel mod's assembly, or null when that mod was not loaded; Equip looks up the gasoline
    /// can class in it.
    /// </summary>
    Assembly fuelMod;

    public Session(bool fuelMod, string savePath)
    {
        Output.Print("[Host] MelonLoader stand-in: loading mods.");
        if (fuelMod) LoadFuelMod();
        LoadMod("ScheduleIBikePack.dll");
        Load(savePath);
    }

    public bool FuelModLoaded => fuelMod != null;

    /// <summary>
    /// Calling this again adds a second instance of the fuel mod's class, because LoadMod creates
    /// an instance every time.
    /// </summary>
    public void LoadFuelMod() => fuelMod = LoadMod("S1FuelMod.dll");

    // Loads the scene from a save file, as the game's load menu does.
    public void Load(string savePath)
    {
        // Resolved against the current directory now, so later saves and reloads use the same file
        // even if the working directory changes.
        this.savePath = Path.GetFullPath(savePath);
        World.Load(this.savePath);
    }

    static Assembly LoadMod(string file)
    {
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, file));
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
        Output.Print($"[Host] Loading {info.Name} {info.Version} by {info.Author}.");
        // MelonInfo names the mod's MelonMod subclass, and a new instance of it is handed to
        // Engine.
        Engine.AddMod((MelonMod)Activator.CreateInstance(info.Type));
        return assembly;
    }

    public void Quit()
    {
        Engine.Shutdown();
        World.Unload();
    }

    static float F(string text) => float.Parse(text, Inv);

    static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame();
    }

    /// Runs one command line; false after quit.
    public bool Run(string line)
    {
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return true;
        // Looked up once, before the command runs, so interact or exit still act with the bike
        // chosen beforehand; it is null when there is no ridden or pack bike.
        var bike = Bike();
        switch (a[0])
        {
            case "frames": Frames(int.Parse(a[1], Inv)); break;
            // Seconds become frames, rounded up: with a DeltaTime of 0.02, 'wait 0.05' gives 2.5
            // and so 3 frames, and 'wait 0' runs none.
            case "wait": Frames((int)MathF.Ceiling(F(a[1]) / Engine.DeltaTime)); break;
            case "money": World.Money.onlineBalance = F(a[1]); World.Money.cashBalance = F(a[2]); break;
            case "players": World.SetPlayerCount(int.Parse(a[1], Inv)); break;
            case "talk": DealershipContent.Talk(World.Jeremy); break;
            case "choose":
                // A whole number picks a choice by index. Any other text is taken whole after the
                // seven characters of 'choose ', so 'choose Buy a bike' passes 'Buy a bike'.
                if (int.TryParse(a[1], out int index)) DealershipContent.Choose(index);
                else DealershipContent.Choose(line.Trim()[7..].Trim());
                break;
            // goto always moves the player, while teleport moves the bike instead when the player
            // is riding it. Both drop the target onto the ground below the given x and z.
            case "goto": case "teleport": Move(a[0] == "teleport" && World.Player.IsInVehicle ? bike.transform : World.Player.transform, F(a[1]), F(a[2])); break;
            case "interact": World.Interaction.Interact(World.Player); break;
            case "exit": if (World.Player.IsInVehicle) World.Player.CurrentVehicle.GetComponent<LandVehicle>().ExitVehicle(); break;
            // The first argument goes to the axis's y, which the vehicle reads as throttle, and
            // the second goes to x, read as steering, so 'drive 1 -0.5' sets (-0.5, 1).
            case "drive": Input.MotionAxis = new Vector2(F(a[2]), F(a[1])); break;
            case "handbrake": Input.Jump = a[1] == "on"; break;
            // A press is followed by exactly one frame, while hold and release run none.
            case "key": Input.Press(ParseKey(a[1])); Engine.Frame(); break;
            case "hold": Input.Hold(ParseKey(a[1])); break;
            case "release": Input.Release(ParseKey(a[1])); break;
            case "lights": if (bike != null) bike.lights.HeadlightsOn = a[1] == "on"; break;
            case "speed": bike.Rb.velocity = bike.transform.forward * F(a[1]); break;
            // Only the flat heading is kept, which drops pitch and any earlier roll. The bike is
            // then tilted by the given degrees about that heading.
            case "roll": bike.transform.rotation = Quaternion.AngleAxis(F(a[1]), Heading(bike)) * Quaternion.LookRotation(Heading(bike), Vector3.up); break;
            case "crash": Crash(bike, F(a[1])); break;
            case "equip": Equip(a[1]); break;
            case "fuel": var fuel = FuelSystem(bike); fuel.GetType().GetField("fuelLevel").SetValue(fuel, F(a[1])); break;
            case "pref": Preference(a[1], a[2], a[3]); break;
            case "save": World.Save(savePath); Output.Print("[Host] Saved to " + savePath); break;
            // The scene is unloaded and loaded again from savePath, the same file the save command
            // writes.
            case "reload":
                World.Unload();
                World.Load(savePath);
                break;
            case "state": State(bike); break;
            case "quit": Quit(); return false;
            default: Output.Print("[Host] Unknown command: " + a[0]); break;
        }
        return true;
    }

    static Key ParseKey(string name) => Enum.Parse<Key>(name, true);

    static void Move(Transform target, float x, float z)
    {
        var from = new Vector3(x, 50f, z);
        // A ray from 50 units up and 100 long, ignoring triggers, lands the target on the first
        // surface between heights 50 and -50. With no hit, the target is set at height 0.
        float y = Physics.Raycast(from, Vector3.down, out var hit, 100f, ~0, QueryTriggerInteraction.Ignore) ? hit.point.y : 0f;
        target.position = new Vector3(x, y, z);
    }

    static Vector3 Heading(LandVehicle bike) => Vector3.ProjectOnPlane(bike.transform.forward, Vector3.up).normalized;

    // The ridden bike, else the nearest spawned bike of the pack.
    public static LandVehicle Bike()
    {
        var player = World.Player;
        if (player.IsInVehicle) return player.CurrentVehicle.GetComponent<LandVehicle>();
        LandVehicle nearest = null;
        float best = float.PositiveInfinity;
        foreach (var vehicle in World.Manager.AllVehicles)
        {
            if (vehicle == null || !vehicle.vehicleCode.StartsWith("s1_")) continue;
            // Squared distances order the same as distances, so no square root is needed. A ridden
            // vehicle is returned whatever its code, but a parked one must have a code starting
            // 's1_'. On ties the first one in AllVehicles stays.
            float distance = (vehicle.transform.position - player.transform.position).sqrMagnitude;
            if (distance < best) { best = distance; nearest = vehicle; }
        }
        return nearest;
    }

    static void Crash(LandVehicle bike, float speed)
    {
        // Calls the collision handler directly, without physics, using -forward * mass * speed and
        // forward * speed. For mass 100 and speed 10, these are a vector of length 1000 pointing
        // backward and one of length 10 pointing forward.
        bike.OnCollisionEnter(new Collision(null, -bike.transform.forward * bike.Rb.mass * speed, bike.transform.forward * speed));
    }

    void Equip(string item)
    {
        var player = World.Player;
        // Any held item is destroyed first, so every equip command leaves the hands empty unless
        // the item is 'gascan'.
        if (player.Equipped != null) Object.Destroy(player.Equipped.gameObject);
        player.Equipped = null;
        if (item != "gascan") return;
        // With the fuel mod loaded, its gasoline can class is used. Without that mod, or if the
        // class is not in it, GetType gives null and a plain Equippable is used.
        var type = fuelMod?.GetType("S1FuelMod.Systems.Equippable_GasolineCan") ?? typeof(Equippable);
        var can = new GameObject("GasolineCan");
        can.transform.SetParent(player.transform, false);
        player.Equipped = (Equippable)can.AddComponent(Il2CppInterop.Runtime.Il2CppType.From(type));
    }

    static Component FuelSystem(LandVehicle bike)
    {
        // Matched by class name only, so a class of that name from any assembly counts; the first
        // such component is returned, or null when there is none.
        foreach (var component in bike.GetComponents<Component>())
            if (component.GetType().Name == "VehicleFuelSystem") return component;
        return null;
    }

    static void Preference(string category, string entry, string value)
    {
        string path = Path.Combine("UserData", "MelonPreferences.cfg");
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        // The entry is looked for only between the '[category]' header (appended at the end if
        // missing) and the next line starting with '[', by its text before '='. The value is
        // always written quoted, so 'pref Bikes Speed 5' writes Speed = "5", either replacing that
        // line or going just before the next header.
        int start = lines.FindIndex(l => l.Trim() == "[" + category + "]");
        if (start < 0) { lines.Add("[" + category + "]"); start = lines.Count - 1; }
        int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;
        int at = lines.FindIndex(start + 1, end - start - 1, l => l.Split('=')[0].Trim() == entry);
        string text = $"{entry} = \"{value}\"";
        if (at >= 0) lines[at] = text; else lines.Insert(end, text);
        File.WriteAllLines(path, lines);
        MelonPreferences.Load();
    }

    static void State(LandVehicle bike)
    {
        if (bike == null) { Output.Print("[State] no bike"); return; }
        var t = bike.transform;
        var road = Vector3.ProjectOnPlane(Vector3.up, t.forward);
        // Roll is the angle about the bike's forward axis from world up, flattened across that
        // axis, to the bike's up. When the bike points nearly straight up or down there is no such
        // reference, and 0 is printed.
        float roll = road.sqrMagnitude < 0.001f ? 0f : Vector3.SignedAngle(road.normalized, t.up, t.forward);
        var wheels = bike.GetComponentsInChildren<WheelCollider>(true);
        var drive = bike.driveWheels[0];
        var steer = bike.steerWheels[0];
        var model = bike.vehicleModel != null ? bike.vehicleModel.transform : null;
        var steering = model != null ? Find(model, "Steering") : null;
        var rearVisual = model != null ? Find(model, "RearWheel") : null;
        var seat = model != null ? Find(model, "RiderSeat") : null;
        int beams = 0, beamsOn = 0;
        Light tail = null;
        foreach (var light in bike.GetComponentsInChildren<Light>(true))
        {
            if (light.gameObject.name == "BikeHeadBeam") { beams++; if (light.enabled) beamsOn++; }
            if (light.gameObject.name == "BikeTailLight") tail = light;
        }
        // The bike pack's non-public RiderLean is read by reflection. If the class or the method
        // is not found, the value is null and prints empty.
        var lean = Type.GetType("ScheduleIBikePack.BikeRig, ScheduleIBikePack")?.GetMethod("RiderLean", BindingFlags.NonPublic | BindingFlags.Static)?.Invoke(null, [bike]);
        var hip = World.Player.Avatar.HipBone.position;
        var fuel = FuelSystem(bike);
        Output.Print($"[State] {bike.vehicleCode} \"{bike.vehicleName}\" price={bike.VehiclePrice:0} owned={bike.IsPlayerOwned} riding={World.Player.IsInVehicle}");
        // fallen is true once the bike's up leans about 49.5 degrees or more from vertical, where
        // its dot with world up is 0.65 or less.
        Output.Print($"[State] position={t.position} roll={roll:0.0} up={Vector3.Dot(t.up, Vector3.up):0.00} fallen={Vector3.Dot(t.up, Vector3.up) <= 0.65f} velocity={bike.Rb.velocity} centerOfMass={bike.Rb.centerOfMass}");
        Output.Print($"[State] color={bike.OwnedColor} paint={Paint(model)} wheels={wheels.Length} rearMotorTorque={drive.motorTorque:0.0} frontBrakeTorque={steer.brakeTorque:0.0} rearBrakeTorque={drive.brakeTorque:0.0} frontSteer={steer.steerAngle:0.0}");
        Output.Print($"[State] handlebar={(steering != null ? Angle(steering.localRotation) : 0f):0.0} rearWheelSpin={(rearVisual != null ? Angle(Quaternion.Inverse(t.rotation) * rearVisual.rotation) : 0f):0.0} riderLean={lean:0.00} torque={bike.Rb.LastTorque} force={bike.Rb.LastForce}");
        Output.Print($"[State] headBeams={beamsOn}/{beams} tail={(tail != null && tail.enabled ? tail.intensity : 0f):0.00} headlights={bike.lights.HeadlightsOn}"
            + (seat != null ? $" hipToSeat={(hip - seat.position).magnitude:0.00}" : "")
            + (fuel != null ? $" fuel={fuel.GetType().GetField("fuelLevel").GetValue(fuel)} guid={bike.GUID}" : ""));
    }

    /// <summary>
    /// A depth-first search starting at the root itself; the first match in child order wins.
    /// </summary>
    static Transform Find(Transform root, string name)
    {
        if (root.name == name) return root;
        for (int i = 0; i < root.childCount; i++)
            if (Find(root.GetChild(i), name) is { } found) return found;
        return null;
    }

    // The signed angle of a rotation about its own axis.
    static float Angle(Quaternion q) => 2f * MathF.Acos(Math.Clamp(MathF.Abs(q.w), 0f, 1f)) * Mathf.Rad2Deg * MathF.Sign(q.w * (q.x + q.y + q.z));

    static string Paint(Transform model)
    {
        var renderer = model != null ? Find(model, "Custom_Paint")?.GetComponent<Renderer>() : null;
        if (renderer == null) return "none";
        var block = new MaterialPropertyBlock();
        // Reads the colour set through the property block on material slot 0 and prints it as
        // #RRGGBBAA; 'none' when the model or its Custom_Paint renderer is missing.
        renderer.GetPropertyBlock(block, 0);
        return "#" + ColorUtility.ToHtmlStringRGBA(block.GetColor("_BaseColor"));
    }
}
