using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.SmelterChests
{
  // Hover and interaction on the station's add-ore switch. While active it forwards to the
  // switch; with the window off, a handled station keeps only its hover text.
  internal sealed class StationBody : MonoBehaviour, Hoverable, Interactable
  {
    private static readonly List<StationBody> All = new List<StationBody>();
    private Smelter _smelter;

    internal static void Ensure(Smelter smelter)
    {
      if (smelter.m_addOreSwitch == null || smelter.GetComponent<StationBody>() != null) return;
      var body = smelter.gameObject.AddComponent<StationBody>();
      body._smelter = smelter;
      All.Add(body);
    }

    internal static void DestroyAll()
    {
      foreach (var body in All)
        if (body != null) Destroy(body);
      All.Clear();
    }

    private void OnDestroy()
    {
      All.Remove(this);
    }

    private bool Active
    {
      get
      {
        return _smelter != null && _smelter.m_addOreSwitch != null &&
               (ModConfig.Window.Value || SmelterState.IsChestOnly(_smelter));
      }
    }

    // With the window off, a handled station still shows its hover text, without key hints.
    private bool InfoOnly
    {
      get
      {
        return _smelter != null && _smelter.m_addOreSwitch != null && !Active &&
               SmelterState.IsHandled(_smelter);
      }
    }

    public string GetHoverText()
    {
      if (Active) return _smelter.OnHoverAddOre();
      if (!InfoOnly) return "";
      return WithoutKeyLines(_smelter.OnHoverAddOre());
    }

    public string GetHoverName()
    {
      return Active || InfoOnly ? _smelter.m_name : "";
    }

    // Drops the lines the base hover text marks with a "<color=yellow><b>" span: its key hints.
    private static string WithoutKeyLines(string text)
    {
      if (string.IsNullOrEmpty(text)) return text;
      var lines = text.Split('\n');
      var sb = new System.Text.StringBuilder(text.Length);
      foreach (var line in lines)
      {
        if (line.IndexOf("<color=yellow><b>", System.StringComparison.OrdinalIgnoreCase) >= 0)
          continue;
        if (sb.Length > 0) sb.Append('\n');
        sb.Append(line);
      }

      return sb.ToString();
    }

    public float GetHoverOffset()
    {
      return _smelter != null && _smelter.m_addOreSwitch != null
        ? _smelter.m_addOreSwitch.GetHoverOffset()
        : 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
      if (!Active) return false;
      return _smelter.m_addOreSwitch.Interact(user, hold, alt);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
      return Active && _smelter.m_addOreSwitch.UseItem(user, item);
    }
  }
}
