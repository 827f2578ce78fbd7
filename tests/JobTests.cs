/*
 * End-to-end tests that start a game through the Game harness and drive it with console-style
 * commands such as frames, talk, choose, money, key and drive. They then check the world objects,
 * balances, save files and printed log lines the motorcycle pack leaves behind. Each test loads a
 * fresh scene from its own save but shares one session, so the mod's Harmony patches carry across
 * tests. PatchedByMod expects 39 patched methods before S1FuelMod is loaded, 40 after, and zero
 * once the engine shuts down.
 */
using HarmonyLib;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using Il2CppTMPro;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ScheduleIBikePack.Tests;

[Collection("Jobs")]
public class LoadJobs
{
    /// <summary>
    /// Harmony ID the pack's patches are registered under; PatchedByMod counts by it.
    /// </summary>
    internal const string Owner = "example.schedulei.bikepack";

    /// <summary>
    /// Counts each patched method once if this ID is among its owners, so several patches on one
    /// method add only one.
    /// </summary>
    internal static int PatchedByMod() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Owner));

    [Fact]
    public void ModLoadsWithEveryPatchAndItsPreferences()
    {
        using var game = new Game();
        Assert.Contains(Output.Lines, l => l.StartsWith("[Motorcycle Pack] Motorcycle Pack 0.1.15 beta"));
        // 39 distinct methods; the S1FuelMod prefix is only patched when that mod is loaded.
        Assert.Equal(39, PatchedByMod());
        // Reads back the MelonPreferences file to find the pack's category and the default
        // lean-back key written as text.
        var preferences = File.ReadAllText(MelonLoader.MelonPreferences.FilePath);
        Assert.Contains("[MotorcyclePack]", preferences);
        Assert.Contains("LeanBackKey = \"DownArrow\"", preferences);
    }

    [Fact]
    public void CheapestCompleteNativeCarBecomesTheDonor()
    {
        using var game = new Game();
        // The pickup is listed first and a cheaper car without seats next: the compact, last, is the cheapest complete one.
        var prefabs = World.Manager.VehiclePrefabs;
        // After the swaps the list reads pickup, then the seatless copy at 5000, then the compact
        // moved to the end; the copy is cheapest but has an empty seat list, so the compact is the
        // expected donor despite being last.
        var (compact, pickup) = (prefabs[0], prefabs[1]);
        var seatless = Object.Instantiate(compact);
        // Deactivates the clone so it does not run as a live car while it sits in the prefab list.
        seatless.gameObject.SetActive(false);
        (seatless.vehicleCode, seatless.vehiclePrice, seatless.Seats) = ("seatless", 5000f, new(0));
        (prefabs[0], prefabs[1]) = (pickup, seatless);
        prefabs.Add(compact);
        // Five frames pass so the mod can see the changed list before BaseVehicleCode is read.
        game.Run("frames 5");
        Assert.Equal("compact", RegistryAndDealer.BaseVehicleCode);
    }
}

[Collection("Jobs")]
public class DealershipJobs
{
    [Fact]
    public void JeremyListsTheThreeMotorcyclesAtCatalogPrices()
    {
        using var game = new Game(commands: "frames 60");
        var listings = new List<(string, string, float)>();
        // Collects code, name and price tuples so each expected listing is matched as one value.
        foreach (var listing in World.Jeremy.Listings) listings.Add((listing.vehicleCode, listing.vehicleName, listing.price));
        Assert.Contains(("s1_offroad_motorcycle", "Maduro", 6500f), listings);
        Assert.Contains(("s1_street_motorcycle", "Tucati", 11000f), listings);
        Assert.Contains(("s1_cruiser_motorcycle", "Marley Hutchinson", 9000f), listings);
        // The native compact stays listed at its own 7500 beside the three motorcycles.
        Assert.Contains(listings, l => l.Item1 == "compact" && l.Item3 == 7500f);
    }

    [Fact]
    public void BikeMenuIsLinkedIntoHisDialogueAndHisController()
    {
        using var game = new Game(commands: "frames 60");
        Assert.Contains("Bike purchase choices linked into Jeremy's dialogue", game.Log);
        string selector = "Which motorcycle would you like?\n  1. Maduro ($6,500)\n  2. Tucati ($11,000)\n  3. Marley Hutchinson ($9,000)\n  4. Back";
        // Reaches the selector through the vehicle menu's bike option; choice four in the numbered
        // list is Back.
        Assert.Contains(selector, game.Run("talk", "choose I'd like to buy a vehicle.", "choose I'd like to buy a bike."));
        Assert.Contains("Bike Pack Jeremy native purchase conversation routed to linked bike menu.", game.Log);
        // Backs out of both menus, starts a new talk and picks the bike choice straight from the
        // opening menu; the same selector must appear.
        Assert.Contains(selector, game.Run("choose Back", "choose Never mind.", "talk", "choose I'd like to buy a bike."));
    }

    /// <summary>
    /// From 25000 in the bank and 10000 cash, an online charge of 6500 leaves 18500 and 10000,
    /// while a cash charge leaves 25000 and 3500.
    /// </summary>
    [Theory]
    [InlineData("BUY_ONLINE", "Online", 18500f, 10000f)]
    [InlineData("BUY_CASH", "Cash", 25000f, 3500f)]
    public void BuyingChargesTheChosenPaymentAndDeliversAConfiguredBike(string payment, string kind, float online, float cash)
    {
        // money sets the bank balance first and cash second, as the expected balances show; the
        // run stops at the pick so the payment happens below.
        using var game = new Game(commands: ["frames 60", "money 25000 10000", "talk", "choose I'd like to buy a bike.", "choose s1_offroad_motorcycle"]);
        string log = game.Run("choose CONFIRM_YES", "choose " + payment, "frames 5");
        Assert.Contains($"Bike Pack purchase charge begin: s1_offroad_motorcycle, payment={kind}, amount=6,500.", log);
        Assert.Contains("Bike Pack purchase charge completed: s1_offroad_motorcycle.", log);
        Assert.Equal((online, cash), (World.Money.onlineBalance, World.Money.cashBalance));
        // Single fails unless the purchase produced exactly one owned vehicle.
        var bike = World.Manager.PlayerOwnedVehicles.ToList().Single();
        Assert.True(BikeRig.IsConfigured(bike));
        Assert.True(bike.IsPlayerOwned);
        Assert.Equal(("s1_offroad_motorcycle", "Maduro", 6500f), (bike.vehicleCode, bike.vehicleName, bike.VehiclePrice));
        // The bike must stand within a centimetre of one of the dealership's spawn points.
        Assert.Contains(World.Dealership.SpawnPoints, p => (p.position - bike.transform.position).magnitude < 0.01f);
    }

    [Fact]
    public void NativeCarsStillSell()
    {
        using var game = new Game(commands: ["frames 60", "talk", "choose I'd like to buy a vehicle.", "choose VIEW_VEHICLES", "choose compact", "choose CONFIRM_YES", "choose BUY_ONLINE", "frames 5"]);
        var car = World.Manager.PlayerOwnedVehicles.ToList().Single();
        Assert.Equal("compact", car.vehicleCode);
        // A car bought through the native menu is not rigged as a bike.
        Assert.False(BikeRig.IsConfigured(car));
    }

    /// <summary>
    /// Each row must be refused: too little bank money, too little cash, or two players with enough
    /// of both.
    /// </summary>
    [Theory]
    [InlineData("money 100 20000", "1", "BUY_ONLINE", "Not enough bank money. This bike costs $6,500.")]
    [InlineData("money 20000 100", "1", "BUY_CASH", "Not enough cash. This bike costs $6,500.")]
    [InlineData("money 20000 20000", "2", "BUY_ONLINE", "Bike Pack purchases require a single-player game.")]
    public void RefusedPaymentsLeaveTheMoneyUntouched(string money, string players, string payment, string reason)
    {
        // The player count is set after the pick, so the refusal happens at the payment step.
        using var game = new Game(commands: ["frames 60", money, "talk", "choose I'd like to buy a bike.", "choose s1_offroad_motorcycle", "players " + players]);
        var before = (World.Money.onlineBalance, World.Money.cashBalance);
        var handler = World.Jeremy.GetComponent<DialogueHandler_VehicleSalesman>();
        // Calls the salesman handler's choice callback with the payment key directly rather than
        // through a choose command.
        handler.ChoiceCallback(payment);
        Assert.Contains("Bike Pack purchase blocked: " + reason, game.Log);
        // Unchanged balances and no owned vehicle show the refusal left no partial charge.
        Assert.Equal(before, (World.Money.onlineBalance, World.Money.cashBalance));
        Assert.Empty(World.Manager.PlayerOwnedVehicles.ToList());
    }

    [Fact]
    public void PayingTwiceForOnePickIsRefused()
    {
        using var game = new Game(commands: Game.BuyMaduro);
        // Repeats the online payment for the pick BuyMaduro has already paid for.
        World.Jeremy.GetComponent<DialogueHandler_VehicleSalesman>().ChoiceCallback("BUY_ONLINE");
        Assert.Contains("Bike Pack purchase blocked: This bike has already been purchased.", game.Log);
        // Only one 6500 charge comes off the 25000 bank balance the fresh game has here.
        Assert.Equal(25000f - 6500f, World.Money.onlineBalance);
        Assert.Single(World.Manager.PlayerOwnedVehicles.ToList());
    }

    [Fact]
    public void ShowroomDisplaysTheBikesWithPriceSignsInFrontOfTheGarage()
    {
        using var game = new Game(commands: "frames 60");
        var display = GameObject.Find("/Map/ScheduleIBikePack_GarageDisplay");
        Assert.Equal(3, display.transform.childCount);
        // Each display child must stand at z above 2.
        for (int i = 0; i < 3; i++) Assert.True(display.transform.GetChild(i).position.z > 2f);
        // Passing true includes inactive signs in the search.
        var signs = display.GetComponentsInChildren<TextMeshPro>(true).Select(t => t.text).ToList();
        Assert.Contains(signs, s => s.Contains("Maduro") && s.Contains("$6,500"));
        Assert.Contains(signs, s => s.Contains("Tucati") && s.Contains("$11,000"));
    }

    [Fact]
    public void HudInspectionLogsTheBottomLeftImagesAfterTwelveSeconds()
    {
        // Nothing is logged after ten seconds and the inspection appears within three more, so it
        // fires between ten and thirteen seconds in.
        using var game = new Game(commands: "wait 10");
        Assert.DoesNotContain("Bike HUD inspection", game.Log);
        string log = game.Run("wait 3");
        Assert.Contains("Image path=HUD/Vehicle Panel", log);
        Assert.Contains("1 image(s) recorded", log);
    }
}

[Collection("Jobs")]
public class VehicleJobs
{
    [Fact]
    public void BoughtBikeIsConfiguredAsAMotorcycle()
    {
        using var game = new Game(commands: Game.BuyMaduro);
        var bike = game.Bike;
        var model = bike.transform.Find("s1_offroad_motorcycle_CustomMotorcycleModel");
        Assert.NotNull(model);
        // Every renderer outside the custom model, inactive ones included, must be disabled, so
        // only the new model shows.
        Assert.All(bike.GetComponentsInChildren<Renderer>(true).Where(r => !r.transform.IsChildOf(model)), r => Assert.False(r.enabled));
        Assert.Equal(2, bike.wheels.Count);
        Assert.Single(bike.driveWheels);
        Assert.Single(bike.Seats);
        Assert.Equal(2, bike.exitPoints.Count);
        // The interactable's box collider must be an enabled trigger.
        var trigger = bike.intObj.GetComponent<BoxCollider>();
        Assert.True(trigger.isTrigger && trigger.enabled);
        Assert.Contains("Bike Pack mount target ready: s1_offroad_motorcycle", game.Log);
    }

    [Fact]
    public void SavedLegacyBicycleLoadsAsABicycle()
    {
        string save = Path.Combine(Path.GetTempPath(), "bikepack-legacy-" + Guid.NewGuid() + ".txt");
        // Writes a save holding only one legacy street-bicycle line, with position, rotation and
        // color given as key=value fields.
        File.WriteAllText(save, $"vehicle code=s1_street_bicycle guid={Guid.NewGuid()} position=8,0,11 rotation=0,90,0 color=Blue\n");
        using var game = new Game(save: save, commands: "frames 5");
        var bike = game.Bike;
        Assert.Equal("Street Bicycle", bike.vehicleName);
        Assert.True(BikeRig.IsConfigured(bike));
        // A legacy bicycle keeps an original-model child rather than a custom one.
        Assert.NotNull(bike.transform.Find("s1_street_bicycle_OriginalModel"));
    }

    [Fact]
    public void SavedBikeReloadsAsTheSameBikeWithItsPaint()
    {
        using var game = new Game(commands: Game.BuyMaduro);
        // Walks beside the bike; key P and twenty frames then leave its owned color Red before
        // save writes the file.
        game.GoBeside();
        game.Run("key P", "frames 20", "save");
        var before = game.Bike;
        Assert.Equal(EVehicleColor.Red, before.OwnedColor);
        // Captures the identity, color, paint and position the reload must restore exactly.
        var saved = (before.GUID, before.OwnedColor, RideJobTests.Paint(before), before.transform.position);
        game.Run("reload", "frames 5");
        var after = game.Bike;
        Assert.Equal(saved, (after.GUID, after.OwnedColor, RideJobTests.Paint(after), after.transform.position));
        Assert.Equal("s1_offroad_motorcycle", after.vehicleCode);
        Assert.True(BikeRig.IsConfigured(after));
    }

    [Fact]
    public void WithoutTheFuelModBikesRideAndNothingMentionsFuel()
    {
        using var game = new Game();
        // Joins everything printed by the purchase, the mount and the drive, so that no step
        // mentions fuel.
        string log = game.Run(Game.BuyMaduro) + game.Mount() + game.Run("drive 1 0", "frames 10");
        Assert.True(game.Bike.driveWheels[0].motorTorque > 0f);
        Assert.DoesNotContain("fuel", log, StringComparison.OrdinalIgnoreCase);
        Assert.Null(game.Bike.transform.Find("FuelDoor"));
    }
}

[Collection("Zz Fuel mod")]
public class FuelJobs
{
    /// <summary>
    /// Finds S1FuelMod's component by its type name through reflection; Single throws unless the
    /// bike carries exactly one.
    /// </summary>
    static Component FuelSystem(LandVehicle bike) => bike.GetComponents<Component>().Single(c => c.GetType().Name == "VehicleFuelSystem");

    /// <summary>
    /// Reads the component's private _vehicleGUID field, the key its tank is stored under.
    /// </summary>
    static string Guid(Component fuel) => (string)fuel.GetType().GetField("_vehicleGUID", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(fuel);

    [Fact]
    public void FuelModKeysTheBikeTankToItsGuidAndGatesThrottle()
    {
        // Asks the shared session to load S1FuelMod before the bike is bought.
        using var game = new Game(fuelMod: true, commands: Game.BuyMaduro);
        Assert.Contains(Output.Lines, l => l.Contains("optional S1FuelMod compatibility enabled"));
        // One more patched method than the 39 counted without the fuel mod.
        Assert.Equal(40, LoadJobs.PatchedByMod());
        Assert.Equal(game.Bike.GUID.ToString(), Guid(FuelSystem(game.Bike)));
        // The tank key must still match the bike's GUID after a save and reload.
        game.Run("save", "reload", "frames 60");
        Assert.Equal(game.Bike.GUID.ToString(), Guid(FuelSystem(game.Bike)));

        game.Mount();
        // With the tank empty, full throttle gives no motor torque; five units of fuel bring it
        // back.
        game.Run("fuel 0", "drive 1 0", "frames 5");
        Assert.Equal(0f, game.Bike.driveWheels[0].motorTorque);
        game.Run("fuel 5", "frames 5");
        Assert.True(game.Bike.driveWheels[0].motorTorque > 0f);
    }

    [Fact]
    public void FuelDoorColliderIsEnabledOnlyWhileAGasCanIsEquipped()
    {
        // Sixty more frames pass after the purchase before the fuel door is looked up.
        using var game = new Game(fuelMod: true, commands: [.. Game.BuyMaduro, "frames 60"]);
        var door = game.Bike.transform.Find("FuelDoor").GetComponent<BoxCollider>();
        // With no gas can the door's collider is off; equipping one turns it on within two frames,
        // and unequipping turns it off again.
        Assert.False(door.enabled);
        game.Run("equip gascan", "frames 2");
        Assert.True(door.enabled);
        game.Run("equip none", "frames 2");
        Assert.False(door.enabled);
    }
}

[Collection("Zzz Unload")]
public class UnloadJob
{
    [Fact]
    public void UnloadingUnpatchesAndResets()
    {
        using var game = new Game(commands: "frames 60");
        var display = GameObject.Find("/Map/ScheduleIBikePack_GarageDisplay");
        // Unity overloads == so that destroyed objects compare equal to null; that comparison, not
        // a reference check, shows whether the display still exists.
        Assert.True(display != null);
        // After shutdown no patch may remain under the pack's ID, and the showroom display must be
        // destroyed.
        Engine.Shutdown();
        Assert.Equal(0, LoadJobs.PatchedByMod());
        Assert.True(display == null);
    }
}
