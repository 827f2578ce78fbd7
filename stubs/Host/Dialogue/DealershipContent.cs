// Plain stand-in for the host (not the game's code): Jeremy's dealership content (his handler, controller and
// salesman conversation graph) and the console dialogue UI of the stand-in game.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace StandIn;

// One choice as the dialogue UI shows it.
public sealed class ShownChoice
{
    public ShownChoice(string label, string text, bool available, string reason)
    {
        Label = label; Text = text; Available = available; Reason = reason ?? "";
    }

    public string Label { get; }      // the node choice's ChoiceLabel; null for a talk choice
    public string Text { get; }
    public bool Available { get; }
    public string Reason { get; }
    internal DialogueChoiceData Data;
    internal DialogueController.DialogueChoice Talk;
}

// The dialogue box: the text and choices on screen, printed as console lines.
public static class DialogueUi
{
    static DialogueController open;
    static readonly List<ShownChoice> shown = new();
    static readonly List<string> lines = new();

    public static bool IsOpen => open != null;
    public static IReadOnlyList<ShownChoice> Choices => shown;

    internal static void Present(DialogueController controller, string text, List<ShownChoice> choices)
    {
        open = choices.Count > 0 ? controller : null;
        shown.Clear();
        shown.AddRange(choices);
        lines.Clear();
        lines.Add("[Dialogue] " + text);
        for (int i = 0; i < choices.Count; i++)
        {
            var c = choices[i];
            string state = c.Available ? "" : string.IsNullOrEmpty(c.Reason) ? " (unavailable)" : $" (unavailable: {c.Reason})";
            lines.Add($"  {i + 1}. {c.Text}{state}");
        }
        foreach (var line in lines) Output.Print(line);
    }

    internal static void Close(DialogueController controller)
    {
        if (open != null && controller != null && open != controller) return;
        open = null;
        shown.Clear();
    }

    internal static void Reprint()
    {
        foreach (var line in lines) Output.Print(line);
    }

    internal static void Choose(ShownChoice choice)
    {
        if (open == null || choice == null) { Output.Print("[Dialogue] (no choice to make)"); return; }
        if (!choice.Available)
        {
            Output.Print(string.IsNullOrEmpty(choice.Reason) ? "[Dialogue] (unavailable)" : $"[Dialogue] (unavailable: {choice.Reason})");
            return;
        }
        open.Pick(choice);
    }
}

public static class DealershipContent
{

    // Creates Jeremy under parent with a listing for every vehicle prefab of the manager, his salesman
    // dialogue handler (with the salesman conversation) and his dialogue controller.
    public static Jeremy Build(Transform parent, Dealership dealership, VehicleManager manager)
    {
        var go = new GameObject("Jeremy");
        if (parent != null) go.transform.SetParent(parent, false);
        var jeremy = go.AddComponent<Jeremy>();
        jeremy.Dealership = dealership;
        var rows = new List<(string Code, string Name)>();
        if (manager != null && manager.VehiclePrefabs != null)
        {
            var prefabs = manager.VehiclePrefabs.GetEnumerator();
            while (prefabs.MoveNext())
            {
                var prefab = prefabs.Current;
                if (prefab == null || string.IsNullOrEmpty(prefab.vehicleCode)) continue;
                jeremy.Listings.Add(new Jeremy.DealershipListing { vehicleCode = prefab.vehicleCode });
                rows.Add((prefab.vehicleCode, prefab.vehicleName));
            }
        }
        var conversation = SalesmanConversation(rows);

        var handler = go.AddComponent<DialogueHandler_VehicleSalesman>();
        handler.Salesman = jeremy;
        handler.dialogueContainers.Add(conversation);
        var controller = go.AddComponent<DialogueController>();
        controller.handler = handler;
        handler.controller = controller;
        controller.Choices.Add(new DialogueController.DialogueChoice { ChoiceText = "I'd like to buy a vehicle.", Conversation = conversation });
        return jeremy;
    }

    // The player talks to Jeremy: his controller's choices (or the open dialogue again).
    public static void Talk(Jeremy jeremy)
    {
        var controller = jeremy == null ? null : jeremy.GetComponent<DialogueController>();
        if (controller == null) { Output.Print("[Dialogue] (nobody to talk to)"); return; }
        controller.StartTalking();
    }

    public static void Choose(int oneBasedIndex)
    {
        var choices = DialogueUi.Choices;
        if (!DialogueUi.IsOpen || oneBasedIndex < 1 || oneBasedIndex > choices.Count) { Output.Print("[Dialogue] (no such choice)"); return; }
        DialogueUi.Choose(choices[oneBasedIndex - 1]);
    }

    // By the choice's label (e.g. BUY_ONLINE, a vehicle code) or, failing that, its shown text.
    public static void Choose(string label)
    {
        ShownChoice found = null;
        foreach (var c in DialogueUi.Choices)
            if (c.Label != null && string.Equals(c.Label, label, System.StringComparison.OrdinalIgnoreCase)) { found = c; break; }
        if (found == null)
            foreach (var c in DialogueUi.Choices)
                if (string.Equals(c.Text, label, System.StringComparison.OrdinalIgnoreCase)) { found = c; break; }
        if (!DialogueUi.IsOpen || found == null) { Output.Print($"[Dialogue] (no choice '{label}')"); return; }
        DialogueUi.Choose(found);
    }

    // ENTRY -> VEHICLE_LIST (a row per listing) -> CONFIRM -> BRANCH_CAN_AFFORD -> PAYMENT -> PURCHASED;
    // the branch's option 0 leads to CANNOT_AFFORD.
    static Conversation SalesmanConversation(List<(string Code, string Name)> rows)
    {
        var c = ScriptableObject.CreateInstance<Conversation>();
        c.name = "VehicleSalesman";
        var listChoices = new List<DialogueChoiceData>();
        foreach (var row in rows)
            listChoices.Add(Choice("list_" + row.Code, row.Code, $"{row.Name} (<PRICE>)"));
        listChoices.Add(Choice("list_back", "BACK", "Back"));

        Node(c, "entry", "ENTRY", "Welcome! Looking for a new ride?",
            Choice("entry_view", "VIEW_VEHICLES", "I'd like to view the vehicles."),
            Choice("entry_leave", "LEAVE", "Never mind."));
        Node(c, "vehicle_list", "VEHICLE_LIST", "Which vehicle are you interested in?", listChoices.ToArray());
        Node(c, "confirm", "CONFIRM", "Would you like to buy the <VEHICLE>?",
            Choice("confirm_yes", "CONFIRM_YES", "Yes, I'll take it."),
            Choice("confirm_no", "CONFIRM_NO", "Let me look again."));
        Node(c, "cannot_afford", "CANNOT_AFFORD", "Come back when you can afford it.");
        Node(c, "payment", "PAYMENT", "How would you like to pay?",
            Choice("pay_online", "BUY_ONLINE", "Pay <PRICE> online"),
            Choice("pay_cash", "BUY_CASH", "Pay <PRICE> cash"),
            Choice("pay_cancel", "CANCEL", "Never mind."));
        Node(c, "purchased", "PURCHASED", "Pleasure doing business. It's waiting out front.");
        c.BranchNodeData.Add(new BranchNodeData
        {
            Guid = "can_afford",
            BranchLabel = "BRANCH_CAN_AFFORD",
            options = new Il2CppReferenceArray<BranchOptionData>(new[] { new BranchOptionData { Guid = "can_afford_no" }, new BranchOptionData { Guid = "can_afford_yes" } })
        });

        Link(c, "entry", "entry_view", "vehicle_list");
        foreach (var row in rows) Link(c, "vehicle_list", "list_" + row.Code, "confirm");
        Link(c, "vehicle_list", "list_back", "entry");
        Link(c, "confirm", "confirm_yes", "can_afford");
        Link(c, "confirm", "confirm_no", "vehicle_list");
        Link(c, "can_afford", "can_afford_no", "cannot_afford");
        Link(c, "can_afford", "can_afford_yes", "payment");
        Link(c, "payment", "pay_online", "purchased");
        Link(c, "payment", "pay_cash", "purchased");
        return c;
    }

    static DialogueChoiceData Choice(string guid, string label, string text) =>
        new() { Guid = guid, ChoiceLabel = label, ChoiceText = text, ShowWorldspaceDialogue = true };

    static void Node(Conversation c, string guid, string label, string text, params DialogueChoiceData[] choices) =>
        c.DialogueNodeData.Add(new DialogueNodeData
        {
            Guid = guid,
            DialogueNodeLabel = label,
            DialogueText = text,
            choices = new Il2CppReferenceArray<DialogueChoiceData>(choices)
        });

    static void Link(Conversation c, string from, string choice, string to) =>
        c.NodeLinks.Add(new NodeLinkData { BaseDialogueOrBranchNodeGuid = from, BaseChoiceOrOptionGUID = choice, TargetNodeGuid = to });
}
