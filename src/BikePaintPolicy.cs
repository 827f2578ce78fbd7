/*
 * Pure colour rules for bike paint: a 16-entry palette indexed by the owned colour value, a
 * per-model default, range normalisation, a wrapping step and a stopped-speed test.
 */
namespace ScheduleIBikePack;

internal static class BikePaintPolicy
{
    public const int ColorCount = 16;

    public static readonly Paint[] Palette =
    {
        new("Black", .035f, .04f, .045f), new("Dark grey", .18f, .20f, .22f),
        new("Light grey", .56f, .59f, .62f), new("White", .91f, .93f, .95f),
        new("Yellow", .97f, .73f, .045f), new("Orange", .96f, .32f, .045f),
        new("Red", .84f, .045f, .06f), new("Dull red", .44f, .13f, .14f),
        new("Pink", .94f, .31f, .54f), new("Purple", .46f, .19f, .65f),
        new("Navy", .045f, .095f, .24f), new("Dark blue", .08f, .24f, .61f),
        new("Light blue", .30f, .64f, .92f), new("Cyan", .04f, .72f, .76f),
        new("Light green", .39f, .76f, .13f), new("Dark green", .045f, .29f, .15f)
    };

    /// <summary>
    /// Cruiser takes precedence over offroad: cruiser gives 0 (Black), offroad 5 (Orange), anything
    /// else 6 (Red).
    /// </summary>
    public static int Default(bool offroad, bool cruiser = false) => cruiser ? 0 : offroad ? 5 : 6;
    public static int Normalize(int savedColor, bool offroad, bool cruiser = false) =>
        savedColor is >= 0 and < ColorCount ? savedColor : Default(offroad, cruiser);
    /// <summary>
    /// Adding ColorCount - 1 steps back without a negative remainder: (3 + 15) % 16 = 2.
    /// </summary>
    public static int Cycle(int savedColor, bool previous, bool offroad, bool cruiser = false) =>
        (Normalize(savedColor, offroad, cruiser) + (previous ? ColorCount - 1 : 1)) % ColorCount;
    /// <summary>
    /// NaN, infinities and negative values count as moving.
    /// </summary>
    public static bool Stopped(float speedSquared) => float.IsFinite(speedSquared) && speedSquared >= 0f && speedSquared <= .25f;

    internal readonly record struct Paint(string Name, float R, float G, float B);
}
