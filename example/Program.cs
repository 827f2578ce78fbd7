// The example host: MelonLoader's and the player's part, driving the mod through the stand-in game in stubs/.
// Usage: dotnet run --project example -- [--fuel-mod] [--save FILE] < commands
namespace ExampleHost;

public static class Program
{
    public static int Main(string[] args)
    {
        string save = "UserData/bikepack.save.txt";
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--save") save = args[i + 1];
        var session = new Session(args.Contains("--fuel-mod"), save);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) continue;
            StandIn.Output.Print("> " + line.Trim());
            if (!session.Run(line)) return 0;
        }
        session.Quit();
        return 0;
    }
}
