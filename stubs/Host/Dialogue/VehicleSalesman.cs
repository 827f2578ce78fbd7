// Plain stand-in for the host (not the game's code): the vehicle salesman's dialogue handler with the plain
// game behaviour for native cars (price text, balance checks, purchase), written from the mod's call sites.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Il2CppScheduleOne.Dialogue;

public class DialogueHandler_VehicleSalesman : DialogueHandler
{
    public Jeremy Salesman;
    public Jeremy.DealershipListing selectedVehicle;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CheckChoice(string choiceLabel, out string invalidReason)
    {
        invalidReason = "";
        bool online = choiceLabel == "BUY_ONLINE";
        if (!online && choiceLabel != "BUY_CASH") return true;
        if (selectedVehicle == null) { invalidReason = "No vehicle selected."; return false; }
        var money = NetworkSingleton<MoneyManager>.Instance;
        float balance = money == null ? 0f : online ? money.onlineBalance : money.cashBalance;
        if (balance >= selectedVehicle.price) return true;
        invalidReason = online ? "Insufficient balance." : "Insufficient cash.";
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ChoiceCallback(string choiceLabel)
    {
        if (choiceLabel == "BUY_ONLINE" || choiceLabel == "BUY_CASH")
        {
            Buy(choiceLabel == "BUY_ONLINE");
            return;
        }
        var listing = FindListing(choiceLabel);
        if (listing != null) selectedVehicle = listing;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string ModifyChoiceText(string choiceLabel, string choiceText)
    {
        if (choiceText == null || !choiceText.Contains("<PRICE>")) return choiceText;
        var listing = choiceLabel == "BUY_ONLINE" || choiceLabel == "BUY_CASH" ? selectedVehicle : FindListing(choiceLabel);
        return listing == null ? choiceText : choiceText.Replace("<PRICE>", $"${listing.price:N0}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string ModifyDialogueText(string dialogueLabel, string dialogueText)
    {
        if (dialogueText == null || selectedVehicle == null) return dialogueText;
        return dialogueText.Replace("<VEHICLE>", selectedVehicle.vehicleName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override int CheckBranch(string branchLabel)
    {
        if (branchLabel != "BRANCH_CAN_AFFORD") return 0;
        var money = NetworkSingleton<MoneyManager>.Instance;
        if (selectedVehicle == null || money == null) return 0;
        float price = selectedVehicle.price;
        return money.onlineBalance >= price || money.cashBalance >= price ? 1 : 0;
    }

    Jeremy.DealershipListing FindListing(string vehicleCode)
    {
        if (Salesman == null || Salesman.Listings == null || string.IsNullOrEmpty(vehicleCode)) return null;
        var listings = Salesman.Listings.GetEnumerator();
        while (listings.MoveNext())
        {
            var listing = listings.Current;
            if (listing != null && string.Equals(listing.vehicleCode, vehicleCode, System.StringComparison.OrdinalIgnoreCase)) return listing;
        }
        return null;
    }

    // Spawns the selected car at a free dealership spawn point as the player's and charges for it.
    void Buy(bool online)
    {
        var listing = selectedVehicle;
        var manager = NetworkSingleton<VehicleManager>.Instance;
        var money = NetworkSingleton<MoneyManager>.Instance;
        if (listing == null || manager == null || money == null) return;
        float price = listing.price;
        if ((online ? money.onlineBalance : money.cashBalance) < price)
        {
            EndDialogue();
            ShowWorldspaceDialogue("You can't afford that.", 5f);
            return;
        }
        Transform spawn = null;
        var points = Salesman != null && Salesman.Dealership != null ? Salesman.Dealership.SpawnPoints : null;
        if (points != null)
            for (int i = 0; i < points.Length && spawn == null; i++)
                if (points[i] != null) spawn = points[i];
        if (spawn == null)
        {
            EndDialogue();
            ShowWorldspaceDialogue("There's nowhere to put it right now.", 5f);
            return;
        }
        var vehicle = manager.SpawnAndReturnVehicle(listing.vehicleCode, spawn.position, spawn.rotation, true);
        if (vehicle == null)
        {
            EndDialogue();
            ShowWorldspaceDialogue("Sorry, that one isn't available.", 5f);
            return;
        }
        if (online) money.CreateOnlineTransaction(listing.vehicleName + " purchase", -price, 1f, "Vehicle purchase");
        else money.ChangeCashBalance(-price, true, false);
    }
}
