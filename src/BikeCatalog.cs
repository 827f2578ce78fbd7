/*
 * Defines bike specs as records whose handling dimensions derive from the motorcycle, off-road and
 * cruiser flags, plus a catalog that looks specs up by id.
 */
using System;
using UnityEngine;

namespace ScheduleIBikePack;

internal sealed record BikeSpec(string Id, string Name, bool IsMotorcycle, bool IsOffroad,
    float Price, float TopSpeed, float Mass, float Acceleration, Color Color)
{
    /// <summary>
    /// Cruiser status comes from the exact id, not a flag, and takes priority over IsOffroad for
    /// style, wheelbase, seat height and description.
    /// </summary>
    public bool IsCruiser => Id == "s1_cruiser_motorcycle";

    /// <summary>
    /// Computed for bicycles too, since it does not check IsMotorcycle.
    /// </summary>
    public MotorcycleGeometry.Style MotorcycleStyle => IsCruiser
        ? MotorcycleGeometry.Style.Cruiser
        : IsOffroad
            ? MotorcycleGeometry.Style.Enduro
            : MotorcycleGeometry.Style.Sport;

    public float WheelRadius => IsMotorcycle ? 0.33f : 0.34f;
    public float Wheelbase => IsMotorcycle
        ? (IsCruiser ? 1.65f : IsOffroad ? 1.48f : 1.43f)
        : 1.08f;

    public float Suspension => IsOffroad ? 0.24f : 0.12f;
    public float SeatHeight =>
        IsMotorcycle ? (IsCruiser ? 0.80f : IsOffroad ? 0.94f : 0.83f) : 0.91f;

    public string Description =>
        IsCruiser ? "A relaxed chrome V-twin cruiser for the open road." :
        IsOffroad ? "Soft suspension and wide tires for rough ground." :
        "Firm suspension and higher speed for paved streets.";
}

internal static class BikeCatalog
{
    /// <summary>
    /// All holds the offered motorcycles; Legacy entries can be reached only through Find.
    /// </summary>
    public static readonly BikeSpec[] All =
    [
        new("s1_offroad_motorcycle", "Maduro", true, true, 6500, 70f, 220, 5.5f,
            new Color(0.93f, 0.39f, 0.08f)),
        new("s1_street_motorcycle", "Tucati", true, false, 11000, 100f, 260, 7f,
            new Color(0.72f, 0.12f, 0.16f)),
        new("s1_cruiser_motorcycle", "Marley Hutchinson", true, false, 9000, 85f, 300, 5.4f,
            new Color(0.035f, 0.04f, 0.045f))
    ];

    private static readonly BikeSpec[] Legacy =
    [
        new("s1_offroad_bicycle", "Off-road Bicycle", false, true, 650, 28f, 100, 2.6f,
            new Color(0.19f, 0.56f, 0.27f)),
        new("s1_street_bicycle", "Street Bicycle", false, false, 900, 36f, 95, 2.9f,
            new Color(0.13f, 0.46f, 0.78f))
    ];

    /// <summary>
    /// Searches All first, then Legacy, and returns the first id match or null when nothing
    /// matches.
    /// </summary>
    public static BikeSpec? Find(string id)
    {
        return Array.Find(All, x => x.Id == id) ?? Array.Find(Legacy, x => x.Id == id);
    }
}
