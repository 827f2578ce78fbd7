/*
 * Picks the nearest player-owned bike tracked in states whose distance from the local player is
 * within its interaction range.
 */
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;

namespace ScheduleIBikePack;

internal static partial class BikePaint
{
    // The configured, player-owned bike the local player hovers or stands beside, within its interaction range.
    static LandVehicle HoveredBike(Player local)
    {
        LandVehicle nearest = null;
        float best = float.PositiveInfinity;
        foreach (PaintState state in states.Values)
        {
            LandVehicle bike = state.Vehicle;
            if (bike == null || !bike.IsPlayerOwned || bike.intObj == null) continue;
            float range = bike.intObj.MaxInteractionRange;
            float distance = (bike.transform.position - local.transform.position).sqrMagnitude;
            // Comparing squared values avoids a square root: a range of 3 gives a limit of 9, so a
            // bike 2.5 away (6.25) qualifies.
            if (distance <= range * range && distance < best) { nearest = bike; best = distance; }
        }
        return nearest;
    }
}
