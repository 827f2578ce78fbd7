// Plain stand-in for the host (not the game's code): the dialogue engine (nodes, choices, branches and the handler's
// hooks), written from the mod's call sites. The UI is console lines through StandIn.Output.
using System.Runtime.CompilerServices;
using StandIn;
using UnityEngine;

namespace Il2CppScheduleOne.Dialogue;

public class DialogueHandler : MonoBehaviour
{
    public static Conversation ActiveDialogue { get; set; }
    // The handler whose dialogue is open (one dialogue at a time, as ActiveDialogue is shared).
    static DialogueHandler speaking;

    public Il2CppSystem.Collections.Generic.List<Conversation> dialogueContainers = new();
    public DialogueController controller;
    public DialogueNodeData CurrentNode { get; private set; }

    public bool IsDialogueInProgress => speaking == this && ActiveDialogue != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDialogue(Conversation conversation, bool enableDialogueBehaviour, string entryNodeLabel)
    {
        if (conversation == null) return;
        if (speaking != null && speaking != this) speaking.EndDialogue();
        ActiveDialogue = conversation;
        speaking = this;
        var entry = conversation.GetDialogueNodeByLabel(entryNodeLabel ?? "ENTRY");
        if (entry == null)
        {
            Output.Print($"[Dialogue] ({conversation.name} has no node '{entryNodeLabel}')");
            EndDialogue();
            return;
        }
        ShowNode(entry);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowNode(DialogueNodeData node)
    {
        if (node == null) { EndDialogue(); return; }
        CurrentNode = node;
        string text = ModifyDialogueText(node.DialogueNodeLabel, node.DialogueText);
        var shown = controller != null ? controller.GetActiveChoices() : new System.Collections.Generic.List<ShownChoice>();
        DialogueUi.Present(controller, text, shown);
        // A node without choices says its line and closes the dialogue.
        if (shown.Count == 0) EndDialogue();
    }

    public void EndDialogue()
    {
        if (speaking != this) return;
        speaking = null;
        ActiveDialogue = null;
        CurrentNode = null;
        DialogueUi.Close(controller);
    }

    public void ShowWorldspaceDialogue(string text, float duration)
    {
        Output.Print($"[{gameObject.name} says] {text}");
    }

    // A shown choice of the current node was picked: the handler's callback, then the links from that choice.
    public void SelectChoice(DialogueChoiceData choice)
    {
        if (!IsDialogueInProgress || CurrentNode == null || choice == null) return;
        string nodeGuid = CurrentNode.Guid;
        ChoiceCallback(choice.ChoiceLabel);
        // The callback may have ended (or replaced) the dialogue.
        if (!IsDialogueInProgress || CurrentNode == null || CurrentNode.Guid != nodeGuid) return;
        FollowLink(ActiveDialogue.GetLink(nodeGuid, choice.Guid));
    }

    void FollowLink(NodeLinkData link)
    {
        for (int hops = 0; hops < 64; hops++)
        {
            var conversation = ActiveDialogue;
            if (link == null || conversation == null) { EndDialogue(); return; }
            var node = conversation.GetDialogueNodeByGUID(link.TargetNodeGuid);
            if (node != null) { ShowNode(node); return; }
            var branch = conversation.GetBranchNodeByGUID(link.TargetNodeGuid);
            if (branch == null || branch.options == null) { EndDialogue(); return; }
            int option = CheckBranch(branch.BranchLabel);
            if (option < 0 || option >= branch.options.Length || branch.options[option] == null) { EndDialogue(); return; }
            link = conversation.GetLink(branch.Guid, branch.options[option].Guid);
        }
        EndDialogue();
    }

    // The engine's hooks; a plain handler allows everything and changes nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool CheckChoice(string choiceLabel, out string invalidReason)
    {
        invalidReason = "";
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ChoiceCallback(string choiceLabel) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string ModifyChoiceText(string choiceLabel, string choiceText) => choiceText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string ModifyDialogueText(string dialogueLabel, string dialogueText) => dialogueText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual int CheckBranch(string branchLabel) => 0;
}

public class DialogueController : MonoBehaviour
{
    // A choice offered when talking to the NPC: it starts its conversation at ENTRY.
    public class DialogueChoice : Il2CppSystem.Object
    {
        public string ChoiceText;
        public Conversation Conversation;
        public bool Enabled = true;
    }

    public DialogueHandler handler;
    public Conversation OverrideContainer;
    public Il2CppSystem.Collections.Generic.List<DialogueChoice> Choices = new();

    // The current node's choices (checked and worded by the handler) while a dialogue is in progress;
    // otherwise the talk choices of this controller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public System.Collections.Generic.List<ShownChoice> GetActiveChoices()
    {
        var shown = new System.Collections.Generic.List<ShownChoice>();
        if (handler != null && handler.IsDialogueInProgress)
        {
            var node = handler.CurrentNode;
            if (node == null || node.choices == null) return shown;
            foreach (var choice in node.choices)
            {
                if (choice == null) continue;
                bool ok = handler.CheckChoice(choice.ChoiceLabel, out string reason);
                string text = handler.ModifyChoiceText(choice.ChoiceLabel, choice.ChoiceText);
                shown.Add(new ShownChoice(choice.ChoiceLabel, text, ok, ok ? "" : reason) { Data = choice });
            }
            return shown;
        }
        if (Choices == null) return shown;
        var talk = Choices.GetEnumerator();
        while (talk.MoveNext())
        {
            var choice = talk.Current;
            if (choice == null || !choice.Enabled || choice.Conversation == null) continue;
            shown.Add(new ShownChoice(null, choice.ChoiceText, true, "") { Talk = choice });
        }
        return shown;
    }

    // The player talks to this NPC.
    public void StartTalking()
    {
        if (handler == null) return;
        if (handler.IsDialogueInProgress) { DialogueUi.Reprint(); return; }
        if (OverrideContainer != null) { handler.StartDialogue(OverrideContainer, false, "ENTRY"); return; }
        var shown = GetActiveChoices();
        if (shown.Count == 0)
        {
            if (handler.dialogueContainers != null && handler.dialogueContainers.Count > 0)
                handler.StartDialogue(handler.dialogueContainers[0], false, "ENTRY");
            return;
        }
        DialogueUi.Present(this, "What can I do for you?", shown);
    }

    internal void Pick(ShownChoice choice)
    {
        if (choice.Talk != null)
        {
            DialogueUi.Close(this);
            handler.StartDialogue(choice.Talk.Conversation, false, "ENTRY");
        }
        else handler.SelectChoice(choice.Data);
    }
}
