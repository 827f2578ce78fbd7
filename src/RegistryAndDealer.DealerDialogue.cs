/*
 * Attaches the bike selector to a dealer's vehicle-salesman dialogue. AddDealerDialogue finds the
 * dealer's handler and reuses the setup cached in dealerDialogues under the handler's instance id
 * when that setup is ready. Otherwise it builds a new setup from a salesman conversation and swaps
 * it into the cache, and at each point where nothing can be linked it passes a reason to
 * LogDealerState and returns false. LinkBikeMenu then points the controller's choice labelled
 * BikeMenuText at the setup's bike menu, adding that choice if it is missing.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using UnityEngine;

namespace ScheduleIBikePack
{
    static partial class RegistryAndDealer
    {
        // Link this dealer's private copy of the salesman graph, with its bike selector, into his handler.
        // True when the bike dialogue is linked and ready.
        static bool AddDealerDialogue(Jeremy dealer, DialogueHandler_VehicleSalesman? handler, Conversation? source)
        {
            // Without a handler from the caller, all loaded handlers are scanned
            // (FindObjectsOfTypeAll includes inactive ones), and the first whose Salesman is this
            // dealer is used.
            if (handler == null)
                foreach (var candidate in Resources.FindObjectsOfTypeAll<DialogueHandler_VehicleSalesman>())
                    if (candidate != null && candidate.Salesman == dealer) { handler = candidate; break; }
            if (handler == null) { LogDealerState(dealer, "waiting for the salesman dialogue handler"); return false; }

            int id = handler.GetInstanceID();
            dealerDialogues.TryGetValue(id, out var existing);
            if (existing != null && IsDealerDialogueReady(existing))
            {
                ApplyConversationReferences(existing);
                LinkBikeMenu(existing);
                return true;
            }

            // A source that is the cached setup's own conversation is dropped, so the replacement
            // is not built from the conversation it replaces and the handler's containers are
            // searched instead.
            if (source != null && existing != null && source.Pointer == existing.Conversation.Pointer) source = null;
            var diagnostics = new List<string>();
            // The first container that has a native vehicle node for this dealer and no bike menu
            // yet becomes the source; each other container is described for the log.
            if (source == null && handler.dialogueContainers != null)
                for (int i = 0; i < handler.dialogueContainers.Count && source == null; i++)
                {
                    var container = handler.dialogueContainers[i];
                    if (container == null) continue;
                    if (HasNativeVehicleNode(container, dealer) && !HasBikeMenu(container)) source = container;
                    else diagnostics.Add(DescribeConversation(container));
                }
            if (source == null) { LogDealerState(dealer, "no salesman conversation with native vehicle choices", diagnostics); return false; }

            var setup = CreateDealerDialogue(source, dealer, handler);
            if (setup == null)
            {
                LogDealerState(dealer, "no ENTRY node or linked native vehicle choice in " + DescribeConversation(source));
                return false;
            }
            // The old setup's conversation and menu are destroyed only after the new setup was
            // built, so every failure above leaves the old setup in place.
            if (existing != null)
            {
                if (existing.Conversation != null) UnityEngine.Object.Destroy(existing.Conversation);
                if (existing.BikeMenu != null) UnityEngine.Object.Destroy(existing.BikeMenu);
            }
            dealerDialogues[id] = setup;
            ApplyConversationReferences(setup);
            LinkBikeMenu(setup);
            LogDealerState(dealer, "linked: " + DescribeConversation(setup.Conversation));
            return IsDealerDialogueReady(setup);
        }

        // The controller offers the bike menu once, opening straight at the bike selector.
        static void LinkBikeMenu(DealerDialogue setup)
        {
            var controller = setup.Handler.controller;
            if (controller == null || controller.Choices == null || setup.BikeMenu == null) return;
            // An existing choice with the bike menu text is repointed at this menu instead of a
            // second one being added, so repeated calls add no further choice.
            var choices = controller.Choices.GetEnumerator();
            while (choices.MoveNext())
                if (choices.Current != null && choices.Current.ChoiceText == BikeMenuText) { choices.Current.Conversation = setup.BikeMenu; return; }
            controller.Choices.Add(new DialogueController.DialogueChoice { ChoiceText = BikeMenuText, Conversation = setup.BikeMenu });
        }
    }
}
