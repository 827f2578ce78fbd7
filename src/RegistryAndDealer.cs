/*
 * Adds catalog bikes to the vehicle dealer by patching the game's vehicle manager, the dealer NPC
 * and the salesman dialogue with Harmony. A bike spawn is sent to the cheapest complete non-bike
 * car prefab. The spawned car is then reconfigured and given the bike's code, name and price. For
 * each salesman handler, a cloned conversation gets a bike entry choice that leads to a selector
 * node. The dialogue start, node display and choice filtering hooks swap the shared graph for that
 * clone. A bike row only sets the handler's selected listing, and a later payment choice
 * validates, spawns, re-checks funds and charges, refunding if the charge throws. Per-handler
 * state lives in static collections keyed by Unity instance IDs and is pruned in TryAddToDealer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;

namespace ScheduleIBikePack
{
    static partial class RegistryAndDealer
    {
        /// <summary>
        /// Vehicle code of the donor car prefab that bike spawns are sent to. ManagerAwake nulls it
        /// on every VehicleManager.Awake, and TryRegister fills it again, so it stays null until a
        /// qualifying prefab has been found.
        /// </summary>
        static string baseVehicleCode;
        /// <summary>
        /// Count of reported exceptions. Report compares the value before incrementing, so only the
        /// first five failures (0 to 4) are logged; later ones are only counted.
        /// </summary>
        static int failures;
        /// <summary>
        /// Last state string logged for each dealer instance ID, so LogDealerState writes a message
        /// only when that dealer's state changes.
        /// </summary>
        static readonly Dictionary<int, string> dealerDiagnostics = [];
        /// <summary>
        /// Cloned dialogue setup for each salesman handler, keyed by the handler's GetInstanceID,
        /// which is the key BeforeNodeShown and BeforeStartDialogue look up.
        /// </summary>
        static readonly Dictionary<int, DealerDialogue> dealerDialogues = [];
        /// <summary>
        /// Handler IDs whose bike has been charged. Another payment on that handler is rejected
        /// until a bike row is picked again, because picking a row removes the ID in GuardPayment.
        /// </summary>
        static readonly HashSet<int> completedPayments = [];
        /// <summary>
        /// Handler IDs with a payment running inside GuardPayment. A failed Add means a second
        /// click arrived during processing, and the finally block removes the ID on every exit
        /// path.
        /// </summary>
        static readonly HashSet<int> processingPayments = [];
        /// <summary>
        /// Text of the entry choice that opens the bike selector. IsDealerDialogueReady finds that
        /// choice by comparing against this exact text, so both stay in step through this constant.
        /// </summary>
        const string BikeMenuText = "I'd like to buy a bike.";
        /// <summary>
        /// Name given to the second clone, the one whose ENTRY label sits on the bike selector.
        /// </summary>
        const string BikeConversationName = "ScheduleIBikePack_Purchase";
        public static string BaseVehicleCode => baseVehicleCode;

        /// <summary>
        /// One handler's dialogue setup. Source is the shared graph the clone was made from; it is
        /// compared by native Pointer to catch the game about to use it. Conversation is the clone
        /// with the bike branch, and BikeMenu is the copy that opens at the selector. Routed only
        /// makes the routing message log once per setup.
        /// </summary>
        sealed class DealerDialogue
        {
            public DialogueHandler_VehicleSalesman? Handler;
            public Conversation Source = null!;
            public Conversation Conversation = null!;
            public Conversation? BikeMenu;
            public string SelectorGuid = "";
            public bool Routed;
        }

        /// <summary>
        /// Registers every patch. Postfixes on VehicleManager.Awake and Jeremy.Start only fire for
        /// calls made after this runs; TryAddToDealer can bring dealers that already exist up to
        /// date.
        /// </summary>
        public static void Initialize(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(VehicleManager), nameof(VehicleManager.Awake)), postfix: new(typeof(RegistryAndDealer), nameof(ManagerAwake)));
            // The postfix runs with Priority.First so the bike is configured and renamed before
            // any other postfix on SpawnAndReturnVehicle sees the returned vehicle.
            harmony.Patch(AccessTools.Method(typeof(VehicleManager), nameof(VehicleManager.SpawnAndReturnVehicle)),
                prefix: new(typeof(RegistryAndDealer), nameof(BeforeSpawn)),
                postfix: new(typeof(RegistryAndDealer), nameof(AfterSpawn)) { priority = Priority.First });
            harmony.Patch(AccessTools.Method(typeof(Jeremy), nameof(Jeremy.Start)), postfix: new(typeof(RegistryAndDealer), nameof(DealerStarted)));
            // Bike listings carry only a vehicleCode. These getter prefixes give them the catalog
            // price and name, because no prefab with that code exists.
            harmony.Patch(AccessTools.PropertyGetter(typeof(Jeremy.DealershipListing), nameof(Jeremy.DealershipListing.price)), prefix: new(typeof(RegistryAndDealer), nameof(ListingPrice)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(Jeremy.DealershipListing), nameof(Jeremy.DealershipListing.vehicleName)), prefix: new(typeof(RegistryAndDealer), nameof(ListingName)));
            harmony.Patch(AccessTools.Method(typeof(DialogueHandler), nameof(DialogueHandler.ShowNode)), prefix: new(typeof(RegistryAndDealer), nameof(BeforeNodeShown)));
            // The overload is selected by its (Conversation, bool, string) parameter list; only
            // this StartDialogue overload is patched.
            harmony.Patch(AccessTools.Method(typeof(DialogueHandler), nameof(DialogueHandler.StartDialogue), [typeof(Conversation), typeof(bool), typeof(string)]), prefix: new(typeof(RegistryAndDealer), nameof(BeforeStartDialogue)));
            harmony.Patch(AccessTools.Method(typeof(DialogueController), nameof(DialogueController.GetActiveChoices)), prefix: new(typeof(RegistryAndDealer), nameof(BeforeActiveChoices)));
            // These salesman prefixes each handle only bike labels or bike payments and hand every
            // other call back to the game's own method.
            harmony.Patch(AccessTools.Method(typeof(DialogueHandler_VehicleSalesman), nameof(DialogueHandler_VehicleSalesman.CheckChoice)), prefix: new(typeof(RegistryAndDealer), nameof(CheckBikeChoice)));
            harmony.Patch(AccessTools.Method(typeof(DialogueHandler_VehicleSalesman), nameof(DialogueHandler_VehicleSalesman.ChoiceCallback)), prefix: new(typeof(RegistryAndDealer), nameof(GuardPayment)));
            harmony.Patch(AccessTools.Method(typeof(DialogueHandler_VehicleSalesman), nameof(DialogueHandler_VehicleSalesman.ModifyChoiceText)), prefix: new(typeof(RegistryAndDealer), nameof(ModifyBikeChoiceText)));
            harmony.Patch(AccessTools.Method(typeof(DialogueHandler_VehicleSalesman), nameof(DialogueHandler_VehicleSalesman.ModifyDialogueText)), prefix: new(typeof(RegistryAndDealer), nameof(ModifyBikeDialogueText)));
            harmony.Patch(AccessTools.Method(typeof(DialogueHandler_VehicleSalesman), nameof(DialogueHandler_VehicleSalesman.CheckBranch)), prefix: new(typeof(RegistryAndDealer), nameof(CheckBikeBranch)));
        }

        /// <summary>
        /// Clears the cached donor code before scanning, so a code found on an earlier manager is
        /// not used if this manager has no qualifying prefab.
        /// </summary>
        static void ManagerAwake(VehicleManager __instance)
        {
            baseVehicleCode = null;
            TryRegister(__instance);
        }

        /// <summary>
        /// Uses the network singleton; returns false while no VehicleManager instance exists.
        /// </summary>
        public static bool TryRegister() => TryRegister(NetworkSingleton<VehicleManager>.Instance);

        /// <summary>
        /// Picks as donor the cheapest prefab that is not itself a catalog bike and has seats,
        /// drive wheels, steer wheels and a rigidbody. The strict &lt; keeps the first of equal
        /// prices: with prices 5000, 3000, 3000 the first 3000 prefab wins. If nothing qualifies it
        /// returns false and leaves baseVehicleCode as it was.
        /// </summary>
        static bool TryRegister(VehicleManager manager)
        {
            if (manager == null || manager.VehiclePrefabs == null) return false;
            LandVehicle template = null;
            var prefabs = manager.VehiclePrefabs.GetEnumerator();
            while (prefabs.MoveNext())
            {
                var vehicle = prefabs.Current;
                if (vehicle == null
                    || BikeCatalog.Find(vehicle.vehicleCode) != null
                    || vehicle.Seats == null
                    || vehicle.Seats.Length == 0
                    || vehicle.driveWheels == null
                    || vehicle.driveWheels.Length == 0
                    || vehicle.steerWheels == null
                    || vehicle.steerWheels.Length == 0
                    || vehicle.Rb == null) continue;
                // Never borrow a modded bike as the donor; use the cheapest
                // complete car as the template.
                if (template == null || vehicle.VehiclePrice < template.VehiclePrice) template = vehicle;
            }
            if (template == null) return false;
            baseVehicleCode = template.vehicleCode;
            return !string.IsNullOrEmpty(baseVehicleCode);
        }

        /// <summary>
        /// Harmony hands __state from this prefix to the AfterSpawn postfix. For a non-bike code it
        /// is null, so the postfix does nothing. If no donor can be registered, the bike ID is
        /// passed on unchanged.
        /// </summary>
        static void BeforeSpawn(VehicleManager __instance, ref string vehicleCode, out BikeSpec? __state)
        {
            __state = BikeCatalog.Find(vehicleCode);
            if (__state == null) return;
            if (TryRegister(__instance)) vehicleCode = baseVehicleCode;
        }

        /// <summary>
        /// Builds the bike rig on the spawned donor car, then overwrites its identity. Exceptions
        /// are logged rather than rethrown, so the caller can still get a partly built vehicle;
        /// GuardPayment checks BikeRig.IsConfigured for that case.
        /// </summary>
        static void AfterSpawn(LandVehicle __result, BikeSpec? __state)
        {
            if (__result == null || __state == null) return;
            try
            {
                BikeRig.Configure(__result, __state);
                // Keeps comparisons, save identity and the purchase UI as the chosen bike.
                __result.vehicleCode = __state.Id;
                __result.vehicleName = __state.Name;
                __result.vehiclePrice = __state.Price;
                __result.HasChanged = true;
            }
            catch (Exception ex) { Report("Vehicle setup", ex); }
        }

        /// <summary>
        /// At Start no salesman handler or conversation is known yet, so both are passed as null.
        /// </summary>
        static void DealerStarted(Jeremy __instance)
        {
            try
            {
                AddListings(__instance);
                AddDealerDialogue(__instance, null, null);
            }
            catch (Exception ex) { Report("Dealership startup", ex); }
        }

        /// <summary>
        /// First drops setups whose handler now reads as null, destroying both clones and clearing
        /// that ID's payment flags. It iterates a ToArray snapshot because removing from a
        /// Dictionary during its own enumeration throws. Returns false without touching dealers
        /// when no donor is available, and otherwise true if any dealer's dialogue changed.
        /// </summary>
        public static bool TryAddToDealer()
        {
            foreach (var entry in dealerDialogues.ToArray())
            {
                if (entry.Value.Handler == null)
                {
                    UnityEngine.Object.Destroy(entry.Value.Conversation);
                    if (entry.Value.BikeMenu != null) UnityEngine.Object.Destroy(entry.Value.BikeMenu);
                    dealerDialogues.Remove(entry.Key);
                    completedPayments.Remove(entry.Key);
                    processingPayments.Remove(entry.Key);
                }
            }
            if (!TryRegister()) return false;
            bool changed = false;
            // FindObjectsOfTypeAll also returns inactive dealers, so those not yet enabled are
            // covered too; null, dealership-less and listing-less ones are skipped.
            foreach (var dealer in Resources.FindObjectsOfTypeAll<Jeremy>())
            {
                if (dealer != null && dealer.Dealership != null && dealer.Listings != null)
                {
                    AddListings(dealer);
                    changed |= AddDealerDialogue(dealer, null, null);
                }
            }
            return changed;
        }

        /// <summary>
        /// Idempotent: adds a listing only for catalog bikes whose Id has no exact-case code match,
        /// because many hooks call this repeatedly. Cost is bikes times listings per call.
        /// </summary>
        static void AddListings(Jeremy dealer)
        {
            if (dealer == null || dealer.Listings == null) return;
            foreach (var bike in BikeCatalog.All)
            {
                bool listed = false;
                var listings = dealer.Listings.GetEnumerator();
                while (listings.MoveNext())
                {
                    if (listings.Current.vehicleCode == bike.Id) { listed = true; break; }
                }
                if (!listed) dealer.Listings.Add(new Jeremy.DealershipListing { vehicleCode = bike.Id });
            }
        }

        /// <summary>
        /// Returning false skips the real getter and uses __result; returning true lets the game
        /// compute the price for non-bike listings.
        /// </summary>
        static bool ListingPrice(Jeremy.DealershipListing __instance, ref float __result)
        {
            var spec = BikeCatalog.Find(__instance.vehicleCode);
            if (spec == null) return true;
            __result = spec.Price;
            return false;
        }

        static bool ListingName(Jeremy.DealershipListing __instance, ref string __result)
        {
            var spec = BikeCatalog.Find(__instance.vehicleCode);
            if (spec == null) return true;
            __result = spec.Name;
            return false;
        }

        /// <summary>
        /// If the active conversation is still the shared source, the clone is made active and the
        /// node about to show is swapped for the clone's node with the same GUID. CopyConversation
        /// keeps every GUID, so the lookup matches. If the GUID is absent, the original node is
        /// shown.
        /// </summary>
        static void BeforeNodeShown(DialogueHandler __instance, ref DialogueNodeData __0)
        {
            try
            {
                var salesman = __instance.TryCast<DialogueHandler_VehicleSalesman>();
                if (salesman == null || salesman.Salesman == null) return;
                AddListings(salesman.Salesman);
                AddDealerDialogue(salesman.Salesman, salesman, null);
                if (dealerDialogues.TryGetValue(salesman.GetInstanceID(), out var setup)
                    && DialogueHandler.ActiveDialogue != null
                    && DialogueHandler.ActiveDialogue.Pointer == setup.Source.Pointer)
                {
                    DialogueHandler.ActiveDialogue = setup.Conversation;
                    var replacement = setup.Conversation.GetDialogueNodeByGUID(__0.Guid);
                    if (replacement != null) __0 = replacement;
                }
            }
            catch (Exception ex) { Report("Dealership dialogue", ex); }
        }

        static void BeforeActiveChoices(DialogueController __instance)
        {
            try
            {
                // The ?. guards a controller with no handler; a non-salesman handler fails TryCast
                // and exits.
                var salesman = __instance.handler?.TryCast<DialogueHandler_VehicleSalesman>();
                if (salesman == null || salesman.Salesman == null) return;
                // GetActiveChoices filters against the node currently on screen,
                // so add listings and the dialogue branch before that happens.
                AddListings(salesman.Salesman);
                AddDealerDialogue(salesman.Salesman, salesman, null);
            }
            catch (Exception ex) { Report("Dealership menu", ex); }
        }

        static void BeforeStartDialogue(DialogueHandler __instance, ref Conversation __0)
        {
            try
            {
                var salesman = __instance.TryCast<DialogueHandler_VehicleSalesman>();
                // Swap the shared salesman graph for this dealer's private clone.
                if (salesman == null || salesman.Salesman == null || __0 == null) return;
                AddListings(salesman.Salesman);
                AddDealerDialogue(salesman.Salesman, salesman, __0);
                // __0 is passed by ref, so reassigning it changes which conversation the game
                // starts.
                if (dealerDialogues.TryGetValue(salesman.GetInstanceID(), out var setup)
                    && __0.Pointer == setup.Source.Pointer)
                    __0 = setup.Conversation;
                // setup is null when the lookup failed, because TryGetValue outputs the default on
                // a miss; the check avoids dereferencing it.
                if (setup != null && __0.Pointer == setup.Conversation.Pointer && !setup.Routed)
                {
                    setup.Routed = true;
                    MelonLogger.Msg("Bike Pack Jeremy native purchase conversation routed to linked bike menu.");
                }
            }
            catch (Exception ex) { Report("Dealership conversation", ex); }
        }

        // Add a bike selector branch to a copy of the salesman's selling menu.
        // Each bike row leads where the native vehicle row leads; the Back choice
        // returns to the entry node. Conversation objects may be shared between
        // salesmen, so never mutate the vanilla graph in place.
        static DealerDialogue CreateDealerDialogue(
            Conversation source,
            Jeremy dealer,
            DialogueHandler_VehicleSalesman handler)
        {
            // Returns null when the source lacks node or link lists. The scan keeps the last node
            // labelled ENTRY. It takes the first native vehicle choice that has a link from its
            // own node to a non-empty target, and the vehicleChoice check stops further matches
            // while the loop keeps looking for ENTRY.
            if (source.DialogueNodeData == null || source.NodeLinks == null) return null;
            DialogueNodeData entry = null;
            DialogueNodeData vehicleNode = null;
            DialogueChoiceData vehicleChoice = null;
            NodeLinkData vehicleLink = null;
            var nodes = source.DialogueNodeData.GetEnumerator();
            while (nodes.MoveNext())
            {
                var candidate = nodes.Current;
                if (candidate == null) continue;
                if (candidate.DialogueNodeLabel == "ENTRY") entry = candidate;
                if (candidate.choices == null) continue;
                foreach (var choice in candidate.choices)
                {
                    if (choice == null || vehicleChoice != null || !IsNativeVehicleChoice(choice, dealer)) continue;
                    var links = source.NodeLinks.GetEnumerator();
                    while (links.MoveNext())
                    {
                        var link = links.Current;
                        if (link == null) continue;
                        if (link.BaseChoiceOrOptionGUID == choice.Guid && link.BaseDialogueOrBranchNodeGuid == candidate.Guid && !string.IsNullOrEmpty(link.TargetNodeGuid))
                        {
                            vehicleChoice = choice;
                            vehicleNode = candidate;
                            vehicleLink = link;
                            break;
                        }
                    }
                }
            }
            // Without both an entry node and a linked vehicle row, the branch cannot be wired, so
            // no setup is made.
            if (entry == null || vehicleChoice == null || vehicleNode == null || vehicleLink == null) return null;

            var conversation = CopyConversation(source, source.name);
            var originalEntry = conversation.GetDialogueNodeByGUID(entry.Guid);
            // IDs come from the entry GUID, so the same source always yields the same IDs. With
            // entry GUID "abc", the selector is "s1_bikepack_selector_abc", a bike row is that
            // plus "_" plus the bike Id, and Back is that plus "_back".
            var selectorGuid = "s1_bikepack_selector_" + entry.Guid;
            var selector = new DialogueNodeData
            {
                Guid = selectorGuid,
                DialogueNodeLabel = "BIKE_SELECTION",
                DialogueText = "Which motorcycle would you like?",
                Position = vehicleNode.Position
            };

            var choices = new List<DialogueChoiceData>();
            foreach (var item in BikeCatalog.All)
            {
                // Copying the native vehicle choice keeps its other settings. The label becomes
                // the bike Id, so CheckChoice and ChoiceCallback receive it as choiceLabel and
                // resolve it through BikeCatalog.Find. Under an English culture a price of 12500
                // shows as "($12,500)".
                var choice = vehicleChoice.GetCopy();
                choice.Guid = selectorGuid + "_" + item.Id;
                choice.ChoiceLabel = item.Id;
                choice.ChoiceText = $"{item.Name} (${item.Price:N0})";
                choice.ShowWorldspaceDialogue = false;
                choices.Add(choice);
                // Every bike row links to the native vehicle row's target, so the game's own
                // purchase nodes follow once GuardPayment has set the selected listing.
                conversation.NodeLinks.Add(new NodeLinkData
                {
                    BaseDialogueOrBranchNodeGuid = selectorGuid,
                    BaseChoiceOrOptionGUID = choice.Guid,
                    TargetNodeGuid = vehicleLink.TargetNodeGuid
                });
            }
            var back = new DialogueChoiceData
            {
                Guid = selectorGuid + "_back",
                ChoiceLabel = "BIKE_BACK",
                ChoiceText = "Back",
                ShowWorldspaceDialogue = false
            };
            choices.Add(back);
            selector.choices = new Il2CppReferenceArray<DialogueChoiceData>(choices.ToArray());
            // The selector and its links exist only in the clone; the source graph is not touched.
            conversation.DialogueNodeData.Add(selector);
            conversation.NodeLinks.Add(new NodeLinkData
            {
                BaseDialogueOrBranchNodeGuid = selectorGuid,
                BaseChoiceOrOptionGUID = back.Guid,
                TargetNodeGuid = originalEntry.Guid
            });

            // The bike menu choice is placed first, ahead of the entry node's existing non-null
            // choices.
            var addMenu = new DialogueChoiceData
            {
                Guid = "s1_bikepack_menu_" + entry.Guid,
                ChoiceLabel = "BIKE_MENU",
                ChoiceText = BikeMenuText,
                ShowWorldspaceDialogue = false
            };
            var entryChoices = new List<DialogueChoiceData> { addMenu };
            if (originalEntry.choices != null)
                foreach (var choice in originalEntry.choices)
                    if (choice != null) entryChoices.Add(choice);
            originalEntry.choices = new Il2CppReferenceArray<DialogueChoiceData>(entryChoices.ToArray());
            conversation.NodeLinks.Add(new NodeLinkData
            {
                BaseDialogueOrBranchNodeGuid = originalEntry.Guid,
                BaseChoiceOrOptionGUID = addMenu.Guid,
                TargetNodeGuid = selectorGuid
            });

            // A second copy opens straight at the bike selector.
            var bikeMenu = CopyConversation(conversation, BikeConversationName);
            // The old entry node is relabelled and the selector becomes ENTRY, so a lookup of this
            // copy's ENTRY label starts at the bike selector.
            var bikeWelcome = bikeMenu.GetDialogueNodeByGUID(entry.Guid);
            bikeWelcome.DialogueNodeLabel = "BIKEPACK_WELCOME";
            var bikeEntry = bikeMenu.GetDialogueNodeByGUID(selectorGuid);
            bikeEntry.DialogueNodeLabel = "ENTRY";
            return new DealerDialogue
            {
                Handler = handler,
                Source = source,
                Conversation = conversation,
                BikeMenu = bikeMenu,
                SelectorGuid = selectorGuid
            };
        }

        /// <summary>
        /// Unity's Instantiate appends "(Clone)" to the name, so the name is set explicitly. The
        /// node, link and branch lists are then replaced with newly built objects that keep the
        /// same GUIDs, dropping null entries. Choices are duplicated with GetCopy, and each branch
        /// option is rebuilt from its Guid alone. The caller must ensure the node and link lists
        /// are non-null; a null branch list becomes an empty one.
        /// </summary>
        static Conversation CopyConversation(Conversation source, string name)
        {
            var copy = UnityEngine.Object.Instantiate(source);
            copy.name = name;
            // Keep the clone from being unloaded; stale clones are destroyed in TryAddToDealer.
            copy.hideFlags = HideFlags.DontUnloadUnusedAsset;

            var nodes = new Il2CppSystem.Collections.Generic.List<DialogueNodeData>();
            var sourceNodes = source.DialogueNodeData.GetEnumerator();
            while (sourceNodes.MoveNext())
            {
                var node = sourceNodes.Current;
                if (node == null) continue;
                var choices = new System.Collections.Generic.List<DialogueChoiceData>();
                if (node.choices != null)
                    foreach (var choice in node.choices) if (choice != null) choices.Add(choice.GetCopy());
                // Build fresh nodes so the copy never shares node objects with the source.
                nodes.Add(new DialogueNodeData
                {
                    Guid = node.Guid,
                    DialogueText = node.DialogueText,
                    DialogueNodeLabel = node.DialogueNodeLabel,
                    Position = node.Position,
                    VoiceLine = node.VoiceLine,
                    choices = new Il2CppReferenceArray<DialogueChoiceData>(choices.ToArray())
                });
            }
            copy.DialogueNodeData = nodes;

            var links = new Il2CppSystem.Collections.Generic.List<NodeLinkData>();
            var sourceLinks = source.NodeLinks.GetEnumerator();
            while (sourceLinks.MoveNext())
            {
                var link = sourceLinks.Current;
                if (link != null)
                    links.Add(new NodeLinkData
                    {
                        BaseDialogueOrBranchNodeGuid = link.BaseDialogueOrBranchNodeGuid,
                        BaseChoiceOrOptionGUID = link.BaseChoiceOrOptionGUID,
                        TargetNodeGuid = link.TargetNodeGuid
                    });
            }
            copy.NodeLinks = links;

            var branches = new Il2CppSystem.Collections.Generic.List<BranchNodeData>();
            if (source.BranchNodeData != null)
            {
                var sourceBranches = source.BranchNodeData.GetEnumerator();
                while (sourceBranches.MoveNext())
                {
                    var branch = sourceBranches.Current;
                    if (branch == null) continue;
                    var options = new System.Collections.Generic.List<BranchOptionData>();
                    if (branch.options != null)
                        foreach (var option in branch.options) if (option != null) options.Add(new BranchOptionData { Guid = option.Guid });
                    branches.Add(new BranchNodeData
                    {
                        Guid = branch.Guid,
                        BranchLabel = branch.BranchLabel,
                        Position = branch.Position,
                        options = new Il2CppReferenceArray<BranchOptionData>(options.ToArray())
                    });
                }
            }
            copy.BranchNodeData = branches;
            return copy;
        }

        /// <summary>
        /// Points the handler's containers, the controller's override container and any controller
        /// choice that refer to the source at the clone instead. References are matched by native
        /// Pointer rather than managed wrapper identity. Handler must be non-null here.
        /// </summary>
        static void ApplyConversationReferences(DealerDialogue setup)
        {
            var handler = setup.Handler;
            if (handler.dialogueContainers != null)
                for (int i = 0; i < handler.dialogueContainers.Count; i++)
                    if (handler.dialogueContainers[i] != null && handler.dialogueContainers[i].Pointer == setup.Source.Pointer)
                        handler.dialogueContainers[i] = setup.Conversation;
            var controller = handler.controller;
            if (controller == null) return;
            if (controller.OverrideContainer != null && controller.OverrideContainer.Pointer == setup.Source.Pointer)
                controller.OverrideContainer = setup.Conversation;
            // Controller choices may also point at the source conversation.
            if (controller.Choices != null)
            {
                var choices = controller.Choices.GetEnumerator();
                while (choices.MoveNext())
                {
                    var choice = choices.Current;
                    if (choice != null && choice.Conversation != null && choice.Conversation.Pointer == setup.Source.Pointer)
                        choice.Conversation = setup.Conversation;
                }
            }
        }

        /// <summary>
        /// Ready only when every catalog bike has a linked selector row and the ENTRY node has a
        /// choice with BikeMenuText linked to the selector. For example, with three bikes but only
        /// two linked rows, it returns false.
        /// </summary>
        static bool IsDealerDialogueReady(DealerDialogue setup)
        {
            if (setup.Conversation == null || CountLinkedBikeChoices(setup.Conversation, setup.SelectorGuid) != BikeCatalog.All.Length) return false;
            var entry = setup.Conversation.GetDialogueNodeByLabel("ENTRY");
            if (entry == null || entry.choices == null) return false;
            foreach (var choice in entry.choices)
            {
                if (choice == null || choice.ChoiceText != BikeMenuText) continue;
                var links = setup.Conversation.NodeLinks.GetEnumerator();
                while (links.MoveNext())
                {
                    var link = links.Current;
                    if (link != null && link.BaseDialogueOrBranchNodeGuid == entry.Guid
                        && link.BaseChoiceOrOptionGUID == choice.Guid
                        && link.TargetNodeGuid == setup.SelectorGuid)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts distinct catalog bike labels among the selector's choices whose link from the
        /// selector leads to a node that exists. Duplicate rows for one bike count once, and the
        /// ordinal comparer keeps the label match case-sensitive.
        /// </summary>
        static int CountLinkedBikeChoices(Conversation conversation, string selectorGuid)
        {
            if (conversation == null || conversation.NodeLinks == null) return 0;
            var selector = conversation.GetDialogueNodeByGUID(selectorGuid);
            if (selector == null || selector.choices == null) return 0;
            var found = new HashSet<string>(StringComparer.Ordinal);
            foreach (var choice in selector.choices)
            {
                if (choice == null || BikeCatalog.Find(choice.ChoiceLabel) == null) continue;
                var links = conversation.NodeLinks.GetEnumerator();
                while (links.MoveNext())
                {
                    var link = links.Current;
                    if (link != null && link.BaseDialogueOrBranchNodeGuid == selectorGuid
                        && link.BaseChoiceOrOptionGUID == choice.Guid
                        && conversation.GetDialogueNodeByGUID(link.TargetNodeGuid) != null)
                    { found.Add(choice.ChoiceLabel); break; }
                }
            }
            return found.Count;
        }

        /// <summary>
        /// Produces the name and the distinct non-empty choice labels in node order, e.g. "Name:
        /// [A,B]", for diagnostics.
        /// </summary>
        static string DescribeConversation(Conversation conversation)
        {
            var labels = new List<string>();
            if (conversation.DialogueNodeData != null)
            {
                var nodes = conversation.DialogueNodeData.GetEnumerator();
                while (nodes.MoveNext())
                {
                    var node = nodes.Current;
                    if (node == null || node.choices == null) continue;
                    foreach (var choice in node.choices) if (choice != null && !string.IsNullOrEmpty(choice.ChoiceLabel)) labels.Add(choice.ChoiceLabel);
                }
            }
            return conversation.name + ": [" + string.Join(",", labels.Distinct()) + "]";
        }

        /// <summary>
        /// True if any node offers the BIKE_MENU choice, which CreateDealerDialogue adds to the
        /// entry node.
        /// </summary>
        static bool HasBikeMenu(Conversation conversation)
        {
            if (conversation.DialogueNodeData == null) return false;
            var nodes = conversation.DialogueNodeData.GetEnumerator();
            while (nodes.MoveNext())
            {
                var node = nodes.Current;
                if (node == null || node.choices == null) continue;
                foreach (var choice in node.choices) if (choice != null && choice.ChoiceLabel == "BIKE_MENU") return true;
            }
            return false;
        }

        /// <summary>
        /// Logs only when the state differs from this dealer's last one, so a repeating retry does
        /// not flood the log. The retry warning is written only together with a new state.
        /// </summary>
        static void LogDealerState(Jeremy dealer, string state, List<string> diagnostics = null)
        {
            int id = dealer.GetInstanceID();
            if (dealerDiagnostics.TryGetValue(id, out var previous) && previous == state) return;
            dealerDiagnostics[id] = state;
            MelonLogger.Msg("Bike Pack Jeremy dialogue: " + state + ".");
            if (diagnostics != null && diagnostics.Count > 0)
                MelonLogger.Warning("Bike Pack purchase dialogue setup will retry. " + string.Join("; ", diagnostics));
        }

        /// <summary>
        /// Bike labels are excluded first because AddListings also puts bikes in Listings, where
        /// they would otherwise match. Other labels are matched to listing codes ignoring case.
        /// </summary>
        static bool IsNativeVehicleChoice(DialogueChoiceData choice, Jeremy dealer)
        {
            if (BikeCatalog.Find(choice.ChoiceLabel) != null) return false;
            var listings = dealer.Listings.GetEnumerator();
            while (listings.MoveNext())
            {
                var listing = listings.Current;
                if (listing != null && string.Equals(listing.vehicleCode, choice.ChoiceLabel, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// True if any choice in the conversation is a native vehicle row for this dealer; a null
        /// conversation or node list gives false.
        /// </summary>
        static bool HasNativeVehicleNode(Conversation conversation, Jeremy dealer)
        {
            if (conversation == null || conversation.DialogueNodeData == null) return false;
            var nodes = conversation.DialogueNodeData.GetEnumerator();
            while (nodes.MoveNext())
            {
                var node = nodes.Current;
                if (node == null || node.choices == null) continue;
                foreach (var choice in node.choices)
                    if (choice != null && IsNativeVehicleChoice(choice, dealer)) return true;
            }
            return false;
        }

        /// <summary>
        /// Purchases need this instance to be the server and at most one listed player; an empty
        /// player list also passes.
        /// </summary>
        public static bool CanPurchase()
        {
            var manager = NetworkSingleton<VehicleManager>.Instance;
            return manager != null && manager.IsServer
                && Player.PlayerList != null && Player.PlayerList.Count <= 1;
        }

        /// <summary>
        /// A label counts as a bike payment only when a bike is currently selected and the policy
        /// recognises the label as a payment kind.
        /// </summary>
        static bool IsBikePayment(DialogueHandler_VehicleSalesman salesman, string label) => SelectedBike(salesman) != null && BikePurchasePolicy.TryGetPaymentKind(label, out _);

        /// <summary>
        /// Null when nothing is selected or the selected listing's code is not a catalog bike.
        /// </summary>
        static BikeSpec SelectedBike(DialogueHandler_VehicleSalesman salesman)
        {
            return salesman.selectedVehicle == null ? null : BikeCatalog.Find(salesman.selectedVehicle.vehicleCode);
        }

        /// <summary>
        /// Returning false uses __result, with "&lt;PRICE&gt;" replaced; for example, "Pay
        /// &lt;PRICE&gt;" with a price of 8000 becomes "Pay $8,000" under an English culture. Other
        /// labels go to the original method.
        /// </summary>
        static bool ModifyBikeChoiceText(DialogueHandler_VehicleSalesman __instance, string choiceLabel, string choiceText, ref string __result)
        {
            // Payment choices show the price of the bike selected earlier.
            var spec = BikeCatalog.Find(choiceLabel);
            if (spec == null && BikePurchasePolicy.TryGetPaymentKind(choiceLabel, out _)) spec = SelectedBike(__instance);
            if (spec == null) return true;
            __result = choiceText.Replace("<PRICE>", $"${spec.Price:N0}");
            return false;
        }

        /// <summary>
        /// Only the CONFIRM node (any case) with a bike selected gets "&lt;VEHICLE&gt;" replaced by
        /// the bike name; everything else uses the original text.
        /// </summary>
        static bool ModifyBikeDialogueText(DialogueHandler_VehicleSalesman __instance, string dialogueLabel, string dialogueText, ref string __result)
        {
            var spec = SelectedBike(__instance);
            if (spec == null || !string.Equals(dialogueLabel, "CONFIRM", StringComparison.OrdinalIgnoreCase)) return true;
            __result = dialogueText.Replace("<VEHICLE>", spec.Name);
            return false;
        }

        /// <summary>
        /// Answers 1 or 0 for BRANCH_CAN_AFFORD while a bike is selected. The check uses the online
        /// balance and also requires CanPurchase, so a multiplayer game takes the 0 branch.
        /// </summary>
        static bool CheckBikeBranch(DialogueHandler_VehicleSalesman __instance, string branchLabel, ref int __result)
        {
            var spec = SelectedBike(__instance);
            if (spec == null || !string.Equals(branchLabel, "BRANCH_CAN_AFFORD", StringComparison.OrdinalIgnoreCase)) return true;
            var money = NetworkSingleton<MoneyManager>.Instance;
            __result = CanPurchase() && money != null && BikePurchasePolicy.CanAfford(money.onlineBalance, spec.Price) ? 1 : 0;
            return false;
        }

        /// <summary>
        /// Handles bike rows and bike payments and passes other labels to the game. Any exception
        /// yields a failed check with a generic reason, and the prefix still returns false so the
        /// original does not run.
        /// </summary>
        static bool CheckBikeChoice(DialogueHandler_VehicleSalesman __instance, string choiceLabel, ref string invalidReason, ref bool __result)
        {
            var spec = BikeCatalog.Find(choiceLabel);
            if (spec == null && !IsBikePayment(__instance, choiceLabel)) return true;
            try
            {
                if (!CanPurchase())
                {
                    invalidReason = "Bike Pack purchases require a single-player game.";
                    __result = false;
                }
                else if (spec != null)
                {
                    // Selecting a row must not charge.
                    invalidReason = "";
                    __result = true;
                }
                else
                {
                    var selected = SelectedBike(__instance);
                    BikePurchasePolicy.TryGetPaymentKind(choiceLabel, out var kind);
                    // A TryGetPaymentKind call that fails cannot happen here, because
                    // IsBikePayment already confirmed the label is a payment.
                    __result = ValidateBikePayment(__instance, selected, kind, out invalidReason);
                }
                return false;
            }
            catch (Exception ex) { invalidReason = "Bike purchase is unavailable. Please try again."; __result = false; Report("Purchase check", ex); return false; }
        }

        /// <summary>
        /// Prefix on ChoiceCallback that returns false for bike rows and bike payments, so the
        /// game's own vehicle purchase never runs for them. A bike row only records the matching
        /// listing on the handler. A payment is validated, delivered, checked again and then
        /// charged in that order, so money is taken only once a configured bike exists.
        /// </summary>
        static bool GuardPayment(DialogueHandler_VehicleSalesman __instance, string choiceLabel)
        {
            var spec = BikeCatalog.Find(choiceLabel);
            if (spec != null)
            {
                // A bike row only selects the listing; nothing is charged here.
                if (!CanPurchase())
                {
                    RejectBikePurchase(__instance, "Bike Pack purchases require a single-player game.");
                    return false;
                }
                // Makes sure the listing exists before searching, since Listings may have been
                // rebuilt since the last hook ran.
                AddListings(__instance.Salesman);
                var listings = __instance.Salesman.Listings.GetEnumerator();
                while (listings.MoveNext())
                    if (listings.Current != null && listings.Current.vehicleCode == spec.Id)
                    {
                        __instance.selectedVehicle = listings.Current;
                        // Selecting a bike clears this handler's completed flag, so a new purchase
                        // is allowed after a fresh selection.
                        completedPayments.Remove(__instance.GetInstanceID());
                        MelonLogger.Msg($"Bike Pack selected {spec.Id}, catalog price={spec.Price:N0}.");
                        return false;
                    }
                RejectBikePurchase(__instance, "Bike listing is unavailable. Please try again.");
                return false;
            }

            // Payment choices use the bike selected on the handler.
            spec = SelectedBike(__instance);
            // A non-bike selection or a label that is not a payment goes to the game's original
            // callback.
            if (spec == null || !BikePurchasePolicy.TryGetPaymentKind(choiceLabel, out var paymentKind))
                return true;
            int handlerId = __instance.GetInstanceID();
            if (completedPayments.Contains(handlerId)) { RejectBikePurchase(__instance, "This bike has already been purchased."); return false; }
            if (!processingPayments.Add(handlerId)) return false; // Ignore a second click while processing.

            LandVehicle delivered = null;
            MoneyManager ownMoney = null;
            float paymentBefore = 0f;
            bool moneyChanged = false;
            try
            {
                if (!ValidateBikePayment(__instance, spec, paymentKind, out var reason))
                {
                    RejectBikePurchase(__instance, reason);
                    return false;
                }
                var manager = NetworkSingleton<VehicleManager>.Instance;
                ownMoney = NetworkSingleton<MoneyManager>.Instance;
                var points = __instance.Salesman.Dealership.SpawnPoints;
                Transform spawn = null;
                // A random starting point spreads deliveries and wraps around while skipping null
                // points; for example, with three points and offset 2 it tries 2, 0, then 1.
                int offset = UnityEngine.Random.Range(0, points.Length);
                for (int i = 0; i < points.Length; i++)
                    if (points[(offset + i) % points.Length] != null) { spawn = points[(offset + i) % points.Length]; break; }
                if (spawn == null) { RejectBikePurchase(__instance, "The vehicle delivery area is unavailable."); return false; }
                paymentBefore = PaymentBalance(ownMoney, paymentKind);
                MelonLogger.Msg($"Bike Pack purchase spawn begin: {spec.Id}, payment={paymentKind}, price={spec.Price:N0}, balance={paymentBefore:N0}.");
                // Spawning by the bike Id goes through BeforeSpawn and AfterSpawn, which replace
                // the prefab with the donor and rig it.
                delivered = manager.SpawnAndReturnVehicle(spec.Id, spawn.position, spawn.rotation, true);
                // A missing or unconfigured vehicle is removed before any money moves, so the
                // message can say nothing was taken.
                if (delivered == null || !BikeRig.IsConfigured(delivered))
                {
                    RemoveFailedDelivery(delivered);
                    delivered = null;
                    RejectBikePurchase(__instance, "The bike could not be prepared. No money was taken.");
                    return false;
                }
                MelonLogger.Msg($"Bike Pack purchase spawn configured: {spec.Id}.");

                // Re-check funds after spawning.
                if (!BikePurchasePolicy.CanAfford(PaymentBalance(ownMoney, paymentKind), spec.Price))
                {
                    RemoveFailedDelivery(delivered);
                    delivered = null;
                    RejectBikePurchase(__instance, "Your balance is too low for this bike. No money was taken.");
                    return false;
                }
                // The balance is read again right before charging, so the refund in the catch
                // block compares against the value the charge started from.
                paymentBefore = PaymentBalance(ownMoney, paymentKind);
                MelonLogger.Msg($"Bike Pack purchase charge begin: {spec.Id}, payment={paymentKind}, amount={spec.Price:N0}.");
                // Mark the charge as in progress so a failure during it can be refunded.
                moneyChanged = true;
                if (paymentKind == BikePaymentKind.Online)
                    ownMoney.CreateOnlineTransaction(spec.Name + " purchase", -spec.Price, 1f, "Bike Pack purchase");
                else
                    ownMoney.ChangeCashBalance(-spec.Price, true, false);
                // Reset as soon as the charge call returns, so exceptions after this point do not
                // trigger a refund of a completed charge.
                moneyChanged = false;
                completedPayments.Add(handlerId);
                MelonLogger.Msg("Bike Pack purchase charge completed: " + spec.Id + ".");

                try { ownMoney.PlayCashSound(); } catch (Exception ex) { Report("Purchase sound", ex); }
                return false;
            }
            catch (Exception ex)
            {
                if (moneyChanged && ownMoney != null)
                {
                    try
                    {
                        // Refunds only what actually left the balance, capped at the price. For
                        // example, 10000 before, 7000 now and a price of 5000 refunds 3000; a
                        // balance that rose clamps to 0 and refunds nothing.
                        float taken = Math.Clamp(paymentBefore - PaymentBalance(ownMoney, paymentKind), 0f, spec.Price);
                        if (taken > 0f)
                        {
                            if (paymentKind == BikePaymentKind.Online)
                                ownMoney.CreateOnlineTransaction(spec.Name + " refund", taken, 1f, "Bike Pack purchase cancelled");
                            else
                                ownMoney.ChangeCashBalance(taken, true, false);
                        }
                    }
                    catch (Exception refundEx) { Report("Purchase refund", refundEx); }
                }
                // A delivered bike is removed on any failure path, so the player never keeps an
                // unpaid vehicle.
                RemoveFailedDelivery(delivered);
                Report("Purchase delivery", ex);
                RejectBikePurchase(__instance, "The bike purchase could not be completed. Please try again.");
                return false;
            }
            finally { processingPayments.Remove(handlerId); }
        }

        /// <summary>
        /// Checks run in order and the first failure sets the reason; an empty reason means the
        /// payment may go ahead. The funds check reads the balance that matches the chosen payment
        /// kind.
        /// </summary>
        static bool ValidateBikePayment(
            DialogueHandler_VehicleSalesman salesman,
            BikeSpec spec,
            BikePaymentKind kind,
            out string reason)
        {
            reason = "";
            if (!CanPurchase()) reason = "Bike Pack purchases require a single-player game.";
            else if (!TryRegister()) reason = "The bike vehicle template is unavailable.";
            else if (salesman.Salesman == null || salesman.Salesman.Dealership == null || salesman.Salesman.Dealership.SpawnPoints == null || salesman.Salesman.Dealership.SpawnPoints.Length == 0)
                reason = "The vehicle delivery area is unavailable.";
            else
            {
                var money = NetworkSingleton<MoneyManager>.Instance;
                if (money == null)
                    reason = "Your money balance is still loading.";
                else if (!BikePurchasePolicy.CanAfford(PaymentBalance(money, kind), spec.Price))
                    reason = $"Not enough {(kind == BikePaymentKind.Online ? "bank money" : "cash")}. This bike costs ${spec.Price:N0}.";
            }
            return reason.Length == 0;
        }

        /// <summary>
        /// Online payments read the bank balance; any other kind reads cash.
        /// </summary>
        static float PaymentBalance(MoneyManager money, BikePaymentKind kind)
        {
            return kind == BikePaymentKind.Online ? money.onlineBalance : money.cashBalance;
        }

        /// <summary>
        /// Takes the vehicle out of the manager's owned and all-vehicle lists and marks the manager
        /// changed, then deactivates it. A networked vehicle is despawned with Destroy, and a local
        /// one is destroyed directly; null does nothing.
        /// </summary>
        static void RemoveFailedDelivery(LandVehicle vehicle)
        {
            if (vehicle == null) return;
            var manager = NetworkSingleton<VehicleManager>.Instance;
            if (manager != null)
            {
                manager.PlayerOwnedVehicles?.Remove(vehicle);
                manager.AllVehicles?.Remove(vehicle);
                manager.HasChanged = true;
            }
            vehicle.gameObject.SetActive(false);
            if (vehicle.IsSpawned) vehicle.Despawn(new Il2CppSystem.Nullable<DespawnType>(DespawnType.Destroy));
            else UnityEngine.Object.Destroy(vehicle.gameObject);
        }

        /// <summary>
        /// Ends any running dialogue before showing the reason as a worldspace line for five
        /// seconds, and logs it as a warning.
        /// </summary>
        static void RejectBikePurchase(DialogueHandler_VehicleSalesman salesman, string reason)
        {
            MelonLogger.Warning("Bike Pack purchase blocked: " + reason);
            if (salesman.IsDialogueInProgress) salesman.EndDialogue();
            salesman.ShowWorldspaceDialogue(reason, 5f);
        }

        /// <summary>
        /// Logs only the operation name, exception type and message, and stops after five reports
        /// for the whole session.
        /// </summary>
        static void Report(string operation, Exception ex)
        {
            if (failures++ < 5) MelonLogger.Warning($"Bike Pack {operation}: {ex.GetType().Name}: {ex.Message}");
        }

    }
}
