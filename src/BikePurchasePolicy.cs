/*
 * Purchase checks: affordability requires finite values and a positive price, and button labels
 * map case-insensitively to online or cash payment.
 */
using System;

namespace ScheduleIBikePack;

internal enum BikePaymentKind { Online, Cash }

internal static class BikePurchasePolicy
{
    public static bool CanAfford(float balance, float price) =>
        float.IsFinite(balance) && float.IsFinite(price) && price > 0 && balance >= price;

    public static bool TryGetPaymentKind(string label, out BikePaymentKind kind)
    {
        kind = BikePaymentKind.Online;
        if (string.Equals(label, "BUY_ONLINE", StringComparison.OrdinalIgnoreCase)) return true;
        // Any other label returns false, with kind left as Online.
        if (!string.Equals(label, "BUY_CASH", StringComparison.OrdinalIgnoreCase)) return false;
        kind = BikePaymentKind.Cash;
        return true;
    }
}
