using ExampleHost;
using Il2CppScheduleOne.Vehicles;
using StandIn;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ScheduleIBikePack.Tests.ByName", "ScheduleIBikePack.Tests")]

namespace ScheduleIBikePack.Tests;

// Collections run by name: "Jobs" (no S1FuelMod) and "Rules" before "Zz Fuel mod", since a loaded S1FuelMod stays loaded,
// and "Zzz Unload" last, since the mod is initialized once a process, as MelonLoader does.
public sealed class ByName : ITestCollectionOrderer
{
    /// <summary>
    /// Ordinal order gives "Jobs" &lt; "Rules" &lt; "Zz Fuel mod", and the space in "Zz " sorts
    /// before the third "z" of "Zzz Unload".
    /// </summary>
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
}

// One game: the first starts the example host's session (the mods load once), each loads a fresh scene from its save;
// disposing unloads the scene.
public sealed class Game : IDisposable
{
    public static readonly string[] BuyMaduro =
        ["frames 60", "talk", "choose I'd like to buy a bike.", "choose s1_offroad_motorcycle", "choose CONFIRM_YES", "choose BUY_ONLINE", "frames 5"];
    readonly int start;
    static Session shared;

    public Game(bool fuelMod = false, string save = null, params string[] commands)
    {
        Output.Echo = false;
        // Log starts here, so lines from earlier games in the shared session are left out.
        start = Output.Lines.Count;
        // A fresh save per game keeps earlier games' vehicles out.
        save ??= Path.Combine(Path.GetTempPath(), "bikepack-" + Guid.NewGuid() + ".txt");
        // The fuel mod can be added later but never removed, so games without it must run first.
        if (shared == null) shared = new Session(fuelMod, save);
        else
        {
            if (fuelMod && !shared.FuelModLoaded) shared.LoadFuelMod();
            shared.Load(save);
        }
        Run(commands);
    }

    public string Log => string.Join("\n", Output.Lines.Skip(start));

    // Runs commands and returns what they printed.
    public string Run(params string[] commands)
    {
        int mark = Output.Lines.Count;
        foreach (var command in commands) shared.Run(command);
        return string.Join("\n", Output.Lines.Skip(mark));
    }

    public LandVehicle Bike => Session.Bike();

    // Walks beside the nearest bike (a metre to its +Z side).
    public string GoBeside()
    {
        var p = Bike.transform.position;
        // Invariant formatting keeps '.' as the decimal mark whatever the culture.
        return Run(FormattableString.Invariant($"goto {p.x} {p.z + 1}"));
    }

    // Walks beside the nearest bike and interacts with it.
    public string Mount(int frames = 60) => GoBeside() + Run("interact", $"frames {frames}");

    public void Dispose()
    {
        World.Unload();
        // Keys held in one game would otherwise still be down in the next.
        StandIn.Input.ReleaseAll();
    }
}
