using HarmonyLib;
using UnityEngine;

// An earlier copy of StationBody.cs; its own namespace lets both files build side by side.
namespace JALVATOR.SmelterChests.Earlier;

/// <summary>
/// One per Smelter: forwards hover, Interact and UseItem on the station body
/// to its Add Ore switch. A handled station with the window disabled shows the
/// hover text only, without its key lines.
/// </summary>
internal sealed class StationBody : MonoBehaviour, Hoverable, Interactable
{
    private static readonly System.Collections.Generic.List<StationBody> All = new System.Collections.Generic.List<StationBody>();
    private Smelter _smelter;

    internal static void Ensure(Smelter smelter)
    {
        if (smelter.m_addOreSwitch == null || smelter.GetComponent<StationBody>() != null) return;
        StationBody c = smelter.gameObject.AddComponent<StationBody>();
        c._smelter = smelter;
        All.Add(c);
    }

    internal static void DestroyAll()
    {
        foreach (StationBody c in All) if (c != null) UnityEngine.Object.Destroy(c);
        All.Clear();
    }

    private void OnDestroy() => All.Remove(this);

    private bool Active => _smelter != null && _smelter.m_addOreSwitch != null
        && (SmelterState.IsHandled(_smelter) ? ModConfig.Window.Value : SmelterState.IsChestOnly(_smelter));

    private bool InfoOnly => _smelter != null && _smelter.m_addOreSwitch != null && !Active
        && SmelterState.IsHandled(_smelter);

    public string GetHoverText() { if (Active) return _smelter.OnHoverAddOre(); if (!InfoOnly) return ""; return WithoutKeyLines(_smelter.OnHoverAddOre()); }
    public string GetHoverName() { return (Active || InfoOnly) ? _smelter.m_name : ""; }

    private static string WithoutKeyLines(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        string[] lines = text.Split('\n');
        var outLines = new System.Text.StringBuilder(text.Length);
        foreach (string line in lines)
        {
            if (line.IndexOf("<color=yellow><b>", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
            if (outLines.Length > 0) outLines.Append('\n');
            outLines.Append(line);
        }
        return outLines.ToString();
    }

    public float GetHoverOffset() { return (_smelter != null && _smelter.m_addOreSwitch != null) ? _smelter.m_addOreSwitch.GetHoverOffset() : 0f; }
    public bool Interact(Humanoid user, bool hold, bool alt) { return Active && _smelter.m_addOreSwitch.Interact(user, hold, alt); }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return Active && _smelter.m_addOreSwitch.UseItem(user, item); }
}
