using ExampleHost;
using Il2CppScheduleOne.Vehicles;
using StandIn;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ScheduleIBikePack.Tests.ByName", "ScheduleIBikePack.Tests")]

namespace ScheduleIBikePack.Tests;

// Collections run by name: "Jobs" (no S1FuelMod) and "Rules" before "Zz Fuel mod", since a loaded S1FuelMod stays loaded.
public sealed class ByName : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
}

// One game started as the example host starts it, driven by its commands; disposing quits it.
public sealed class Game : IDisposable
{
    public static readonly string[] BuyMaduro =
        ["frames 60", "talk", "choose I'd like to buy a bike.", "choose s1_offroad_motorcycle", "choose CONFIRM_YES", "choose BUY_ONLINE", "frames 5"];
    readonly int start;
    public readonly string SavePath;
    public readonly Session Session;

    public Game(bool fuelMod = false, string save = null, params string[] commands)
    {
        Output.Echo = false;
        start = Output.Lines.Count;
        SavePath = save ?? Path.Combine(Path.GetTempPath(), "bikepack-" + Guid.NewGuid() + ".txt");
        Session = new Session(fuelMod, SavePath);
        Run(commands);
    }

    public string Log => string.Join("\n", Output.Lines.Skip(start));

    // Runs commands and returns what they printed.
    public string Run(params string[] commands)
    {
        int mark = Output.Lines.Count;
        foreach (var command in commands) Session.Run(command);
        return string.Join("\n", Output.Lines.Skip(mark));
    }

    public LandVehicle Bike => Session.Bike();

    // Walks beside the nearest bike and interacts with it.
    public string Mount(int frames = 60)
    {
        var p = Bike.transform.position;
        return Run(FormattableString.Invariant($"goto {p.x} {p.z + 1}"), "interact", $"frames {frames}");
    }

    public void Dispose() => Session.Quit();
}
