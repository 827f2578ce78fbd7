// Plain stand-in for the host (not the game's code): the dialogue graph data, written from the mod's call sites.
using UnityEngine;

namespace Il2CppScheduleOne.Dialogue;

public class Conversation : ScriptableObject
{
    public Il2CppSystem.Collections.Generic.List<DialogueNodeData> DialogueNodeData { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<NodeLinkData> NodeLinks { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<BranchNodeData> BranchNodeData { get; set; } = new();

    public DialogueNodeData GetDialogueNodeByGUID(string guid)
    {
        if (DialogueNodeData == null || guid == null) return null;
        var nodes = DialogueNodeData.GetEnumerator();
        while (nodes.MoveNext())
            if (nodes.Current != null && nodes.Current.Guid == guid) return nodes.Current;
        return null;
    }

    public DialogueNodeData GetDialogueNodeByLabel(string label)
    {
        if (DialogueNodeData == null || label == null) return null;
        var nodes = DialogueNodeData.GetEnumerator();
        while (nodes.MoveNext())
            if (nodes.Current != null && nodes.Current.DialogueNodeLabel == label) return nodes.Current;
        return null;
    }

    public BranchNodeData GetBranchNodeByGUID(string guid)
    {
        if (BranchNodeData == null || guid == null) return null;
        var branches = BranchNodeData.GetEnumerator();
        while (branches.MoveNext())
            if (branches.Current != null && branches.Current.Guid == guid) return branches.Current;
        return null;
    }

    // The link leaving a node (dialogue or branch) through one of its choices/options; null when none.
    public NodeLinkData GetLink(string nodeGuid, string choiceOrOptionGuid)
    {
        if (NodeLinks == null) return null;
        var links = NodeLinks.GetEnumerator();
        while (links.MoveNext())
        {
            var link = links.Current;
            if (link != null && link.BaseDialogueOrBranchNodeGuid == nodeGuid && link.BaseChoiceOrOptionGUID == choiceOrOptionGuid
                && !string.IsNullOrEmpty(link.TargetNodeGuid)) return link;
        }
        return null;
    }
}

public class DialogueNodeData : Il2CppSystem.Object
{
    public string Guid { get; set; }
    public string DialogueNodeLabel { get; set; }
    public string DialogueText { get; set; }
    public Vector2 Position { get; set; }
    public string VoiceLine { get; set; }
    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<DialogueChoiceData> choices { get; set; }
}

public class DialogueChoiceData : Il2CppSystem.Object
{
    public string Guid { get; set; }
    public string ChoiceLabel { get; set; }
    public string ChoiceText { get; set; }
    public bool ShowWorldspaceDialogue { get; set; }

    public DialogueChoiceData GetCopy() => new()
    {
        Guid = Guid,
        ChoiceLabel = ChoiceLabel,
        ChoiceText = ChoiceText,
        ShowWorldspaceDialogue = ShowWorldspaceDialogue
    };
}

public class NodeLinkData : Il2CppSystem.Object
{
    public string BaseDialogueOrBranchNodeGuid { get; set; }
    public string BaseChoiceOrOptionGUID { get; set; }
    public string TargetNodeGuid { get; set; }
}

public class BranchNodeData : Il2CppSystem.Object
{
    public string Guid { get; set; }
    public string BranchLabel { get; set; }
    public Vector2 Position { get; set; }
    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<BranchOptionData> options { get; set; }
}

public class BranchOptionData : Il2CppSystem.Object
{
    public string Guid { get; set; }
}
