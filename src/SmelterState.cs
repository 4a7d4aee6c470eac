using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace JALVATOR.SmelterChests
{
  // Smelter window state, plus the cross-client control that rides it. A station is worked
  // remotely: the window reaches the owner through RPCs, the owner does the work, and the result
  // comes back through the ZDO or a Give to the requester.
  internal static class SmelterState
  {
    // RPCs run on the station's owner. Items taken out come back to the requester through Give.
    private const string RpcSetAuto = "JALVATOR_SmelterWindow_SetAuto";
    private const string RpcStart = "JALVATOR_SmelterWindow_Start";
    private const string RpcSetKeep = "JALVATOR_SmelterWindow_SetKeep";
    private const string RpcTake = "JALVATOR_SmelterWindow_Take";
    private const string RpcTakeAll = "JALVATOR_SmelterWindow_TakeAll";
    private const string RpcPutOre = "JALVATOR_SmelterWindow_PutOre";
    private const string RpcMove = "JALVATOR_SmelterWindow_Move";
    private const string RpcTakeFuel = "JALVATOR_SmelterWindow_TakeFuel";
    private const string RpcReplace = "JALVATOR_SmelterWindow_Replace";
    private const string RpcAck = "JALVATOR_SmelterWindow_Ack";
    private const string RpcTakeIn = "JALVATOR_SmelterWindow_TakeIn";
    private const string RpcTakeOut = "JALVATOR_SmelterWindow_TakeOut";
    internal const string RpcGive = "JALVATOR_SmelterWindow_Give";
    private static readonly int SetAutoHash = RpcSetAuto.GetStableHashCode();
    private static readonly int AutoKey = "jalvator.smelterwindow.autostart".GetStableHashCode();
    private static readonly int RunKey = "jalvator.smelterwindow.running".GetStableHashCode();
    private static readonly int KeepKey = "jalvator.smelterwindow.keep".GetStableHashCode();

    private static readonly string[] AllRpcs = {
      RpcSetAuto,
      RpcStart,
      RpcSetKeep,
      RpcTake,
      RpcTakeAll,
      RpcPutOre,
      RpcMove,
      RpcTakeFuel,
      RpcReplace,
      RpcGive,
      RpcAck,
      RpcTakeIn,
      RpcTakeOut
    };

    private static HashSet<int> _stations; // hashed prefab names of the stations we handle
    private static HashSet<int> _chestStations; // stations that only take chests

    internal static void ResetStations()
    {
      _stations = null;
      _chestStations = null;
    }

    private static HashSet<int> Parse(string list)
    {
      var hashes = new HashSet<int>();
      foreach (var name in (list ?? "").Split(new[] {',', ';', ' '},
                 StringSplitOptions.RemoveEmptyEntries)) hashes.Add(name.Trim().GetStableHashCode());
      return hashes;
    }

    // Chest-only stations: listed in the chest-only config, with no cells and no queue handling.
    internal static bool IsChestOnly(Smelter smelter)
    {
      var zdo = Zdo(smelter);
      if (zdo == null) return false;
      if (_chestStations == null) _chestStations = Parse(ModConfig.ChestStations.Value);
      return _chestStations.Contains(zdo.GetPrefab());
    }

    // Chests may be attached to this station: a real cell station or a chest-only one.
    // Cells and the queue follow HasCells, never this.
    internal static bool TakesChests(Smelter smelter)
    {
      return IsHandled(smelter) || IsChestOnly(smelter);
    }

    // The slot cells: a handled station that is not chest-only.
    internal static bool HasCells(Smelter smelter)
    {
      return IsHandled(smelter) && !IsChestOnly(smelter);
    }

    internal static bool IsHandledPrefab(int prefab)
    {
      return Stations().Contains(prefab) || IsChestOnlyPrefab(prefab);
    }

    internal static bool IsChestOnlyPrefab(int prefab)
    {
      if (_chestStations == null) _chestStations = Parse(ModConfig.ChestStations.Value);
      return _chestStations.Contains(prefab);
    }

    private static HashSet<int> Stations()
    {
      if (_stations != null) return _stations;
      _stations = Parse(ModConfig.Stations.Value);
      return _stations;
    }

    internal static ZDO Zdo(Smelter smelter)
    {
      var nview = smelter != null ? smelter.m_nview : null;
      return nview != null && nview.IsValid() ? nview.GetZDO() : null;
    }

    // Any station this mod handles: a listed station with an ore bar, or a chest-only one.
    internal static bool IsHandled(Smelter smelter)
    {
      var zdo = Zdo(smelter);
      return zdo != null && ((smelter.m_maxOre > 0 && Stations().Contains(zdo.GetPrefab())) ||
                              IsChestOnly(smelter));
    }

    // Only a handled station with an ore bar wears the window.
    internal static bool HasWindow(Smelter smelter)
    {
      return smelter.m_maxOre > 0 && IsHandled(smelter);
    }

    internal static bool AutoStart(ZDO zdo)
    {
      return zdo.GetBool(AutoKey, true);
    }

    internal static bool Running(ZDO zdo)
    {
      return zdo.GetBool(RunKey, false);
    }

    internal static bool Keep(ZDO zdo)
    {
      return zdo.GetBool(KeepKey, false);
    }

    // True while queued ore waits for a manual start.
    internal static bool IsHeld(Smelter smelter)
    {
      var zdo = Zdo(smelter);
      return zdo != null && IsHandled(smelter) && smelter.GetQueueSize() > 0 &&
             !AutoStart(zdo) && !Running(zdo);
    }

    internal static string QueuedAt(ZDO zdo, int index)
    {
      return zdo.GetString("item" + index, "");
    }

    // Per-tick upkeep of a station. True while the queue is held waiting for a start.
    internal static bool HoldTick(Smelter smelter)
    {
      var zdo = Zdo(smelter);
      var owner = smelter.m_nview.IsOwner();
      StationChests.Remember(smelter);
      if (owner)
      {
        if (HasCells(smelter)) StationCells.Reconcile(smelter, zdo);
        if (!ModConfig.Window.Value) WithoutWindow(smelter, zdo);
        StationChests.Tick(smelter, zdo);
        StationStore.ApplySaved(smelter, zdo);
      }

      if (smelter.GetQueueSize() <= 0)
      {
        if (owner && Running(zdo)) zdo.Set(RunKey, false);
        return false;
      }

      if (AutoStart(zdo) || Running(zdo)) return false;

      // Held: keep the roof, smoke and state visuals up while ore waits.
      smelter.UpdateRoof();
      smelter.UpdateSmoke();
      smelter.UpdateState();
      if (owner)
      {
        smelter.GetDeltaTime(); // consume the elapsed time while held
        if (smelter.m_maxFuel > 0 && smelter.GetFuel() <= 0f) smelter.SpawnProcessed();
      }

      return true;
    }

    // With the window off, the station starts automatically and keeps nothing; without a bar
    // chest, finished output is dropped.
    private static void WithoutWindow(Smelter smelter, ZDO zdo)
    {
      if (!AutoStart(zdo)) zdo.Set(AutoKey, true);
      if (Running(zdo)) zdo.Set(RunKey, false);
      if (Keep(zdo)) zdo.Set(KeepKey, false);
      if (StationChests.Attached(smelter, StationChests.Side.Bars) == null)
      {
        if (HasCells(smelter) && StationCells.Bars(zdo) > 0) StationCells.DropBars(smelter, zdo);
        else if (!HasCells(smelter)) StationOutput.Drop(smelter, zdo);
      }
    }

    // Requests reach the owner through InvokeRPC.
    internal static void RequestAutoStart(Smelter smelter, bool on)
    {
      Send(smelter, RpcSetAuto, on);
    }

    internal static void RequestStart(Smelter smelter)
    {
      Send(smelter, RpcStart);
    }

    internal static void RequestKeep(Smelter smelter, bool on)
    {
      Send(smelter, RpcSetKeep, on);
    }

    internal static void RequestTake(Smelter smelter, int cell, string key, int amount)
    {
      Send(smelter, RpcTake, cell, key, amount);
    }

    internal static void RequestTakeAll(Smelter smelter, string key, int max)
    {
      Send(smelter, RpcTakeAll, key, max);
    }

    internal static void RequestPutOre(Smelter smelter, int cell, string prefab, int token)
    {
      Send(smelter, RpcPutOre, cell, prefab, token);
    }

    internal static void RequestMove(Smelter smelter, int from, string key, int to, int amount)
    {
      Send(smelter, RpcMove, from, key, to * 10000 + Mathf.Clamp(amount, 0, 9999));
    }

    internal static void RequestTakeFuel(Smelter smelter, int amount)
    {
      Send(smelter, RpcTakeFuel, amount);
    }

    internal static void RequestTakeIn(Smelter smelter, string prefab, int amount)
    {
      Send(smelter, RpcTakeIn, prefab, amount);
    }

    internal static void RequestTakeOut(Smelter smelter, int amount)
    {
      Send(smelter, RpcTakeOut, amount);
    }

    internal static void RequestReplace(Smelter smelter, int cell, string old, string prefab)
    {
      Send(smelter, RpcReplace, cell, old, prefab);
    }

    private static void Send(Smelter smelter, string rpc, params object[] args)
    {
      if (Zdo(smelter) == null) return;
      EnsureRegistered(smelter);
      smelter.m_nview.InvokeRPC(rpc, args);
    }

    internal static void EnsureRegistered(Smelter smelter)
    {
      var nview = smelter.m_nview;
      if (nview == null || nview.m_functions.ContainsKey(SetAutoHash)) return;
      nview.Register<bool>(RpcSetAuto,
        (sender, on) => OnSetAuto(smelter, on));
      nview.Register(RpcStart,
        sender => OnStart(smelter));
      nview.Register<bool>(RpcSetKeep,
        (sender, on) => OnSetKeep(smelter, on));
      nview.Register<int, string, int>(RpcTake,
        (sender, cell, key, amount) => OnTake(smelter, sender, cell, key, amount));
      nview.Register<string, int>(RpcTakeAll,
        (sender, key, max) => OnTakeAll(smelter, sender, key, max));
      nview.Register<int, string, int>(RpcPutOre,
        (sender, cell, prefab, token) => OnPutOre(smelter, sender, cell, prefab, token));
      nview.Register<int, string, int>(RpcMove,
        (sender, from, key, toAndAmount) => OnMove(smelter, from, key, toAndAmount));
      nview.Register<int>(RpcTakeFuel,
        (sender, amount) => OnTakeFuel(smelter, sender, amount));
      nview.Register<int, string, string>(RpcReplace,
        (sender, cell, old, prefab) => OnReplace(smelter, sender, cell, old, prefab));
      nview.Register<string, int>(RpcGive,
        (sender, prefab, amount) => Feeder.OnGive(smelter, prefab, amount));
      nview.Register<int>(RpcAck, (sender, token) => Feeder.OnAck(token));
      nview.Register<string, int>(RpcTakeIn,
        (sender, prefab, amount) => OnTakeIn(smelter, sender, prefab, amount));
      nview.Register<int>(RpcTakeOut,
        (sender, amount) => OnTakeOut(smelter, sender, amount));
    }

    // Drops the handlers this mod registered on every station.
    internal static void UnregisterAll()
    {
      foreach (var smelter in Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None))
      {
        var nview = smelter.m_nview;
        if (nview == null || !nview.m_functions.ContainsKey(SetAutoHash)) continue;
        foreach (var rpc in AllRpcs) nview.Unregister(rpc);
      }
    }

    // The station's ZDO, and whether this machine owns a handled station.
    private static bool OwnerZdo(Smelter smelter, out ZDO zdo)
    {
      zdo = smelter != null ? Zdo(smelter) : null;
      return zdo != null && smelter.m_nview.IsOwner() && IsHandled(smelter);
    }

    private static void OnSetAuto(Smelter smelter, bool on)
    {
      ZDO zdo;
      if (!OwnerZdo(smelter, out zdo)) return;
      if (!on) zdo.Set(RunKey, false);
      zdo.Set(AutoKey, on);
    }

    private static void OnStart(Smelter smelter)
    {
      ZDO zdo;
      if (OwnerZdo(smelter, out zdo) && smelter.GetQueueSize() > 0) zdo.Set(RunKey, true);
    }

    private static void OnSetKeep(Smelter smelter, bool on)
    {
      ZDO zdo;
      if (OwnerZdo(smelter, out zdo)) zdo.Set(KeepKey, on);
    }

    private static void OnTake(Smelter smelter, long sender, int cell, string key, int amount)
    {
      ZDO zdo;
      if (!OwnerZdo(smelter, out zdo) || string.IsNullOrEmpty(key)) return;
      var taken = StationCells.Take(smelter, zdo, cell, key, amount);
      if (taken > 0) smelter.m_nview.InvokeRPC(sender, RpcGive, StationCells.PrefabOf(key), taken);
    }

    private static void OnTakeAll(Smelter smelter, long sender, string key, int max)
    {
      ZDO zdo;
      if (!OwnerZdo(smelter, out zdo) || string.IsNullOrEmpty(key)) return;
      var taken = StationCells.TakeAll(smelter, zdo, key, max);
      if (taken > 0) smelter.m_nview.InvokeRPC(sender, RpcGive, StationCells.PrefabOf(key), taken);
    }

    private static void OnPutOre(Smelter smelter, long sender, int cell, string prefab, int token)
    {
      ZDO zdo;
      if (!OwnerZdo(smelter, out zdo) || string.IsNullOrEmpty(prefab)) return;
      StationCells.Reconcile(smelter, zdo);
      if (!smelter.IsItemAllowed(prefab))
        smelter.m_nview.InvokeRPC(sender, RpcGive, prefab, 1);
      else
      {
        StationCells.TargetCell = cell;
        try
        {
          smelter.RPC_AddOre(sender, prefab, false);
        }
        finally
        {
          StationCells.TargetCell = -1;
        }
      }

      smelter.m_nview.InvokeRPC(sender, RpcAck, token); // always acknowledge
    }

    private static void OnMove(Smelter smelter, int from, string key, int toAndAmount)
    {
      ZDO zdo;
      if (OwnerZdo(smelter, out zdo))
        StationCells.Move(smelter, zdo, from, key, toAndAmount / 10000, toAndAmount % 10000);
    }

    // Swaps one queued item in a slot; the requester gets back the old item on success and the
    // new one otherwise.
    private static void OnReplace(Smelter smelter, long sender, int cell, string old, string prefab)
    {
      ZDO zdo;
      if (!OwnerZdo(smelter, out zdo) || string.IsNullOrEmpty(prefab)) return;
      var done = smelter.IsItemAllowed(prefab) &&
                 StationCells.Replace(smelter, zdo, cell, old, prefab);
      smelter.m_nview.InvokeRPC(sender, RpcGive, done ? old : prefab, 1);
    }

    // Drops the ore at the output when the station has no room left for it.
    // True when the prefab was refused.
    internal static bool RefuseOverflow(Smelter smelter, string prefab)
    {
      ZDO zdo;
      if (!OwnerZdo(smelter, out zdo)) return false;
      if (!HasCells(smelter)) return false;
      StationCells.Reconcile(smelter, zdo);
      // Room left: let it in.
      if (StationCells.HasEmpty(zdo) && smelter.GetQueueSize() < smelter.m_maxOre) return false;
      var dropAt = smelter.m_outputPoint != null
        ? smelter.m_outputPoint
        : smelter.transform;
      StationStore.DropAt(dropAt.position, prefab, 1);
      return true;
    }

    // Takes input items out of the connected chests for the requester.
    private static void OnTakeIn(Smelter smelter, long sender, string prefab, int amount)
    {
      ZDO zdo;
      if (!OwnerZdo(smelter, out zdo) || string.IsNullOrEmpty(prefab) || amount <= 0) return;
      var taken = StationOutput.TakeInput(smelter, zdo, prefab, amount);
      if (taken > 0) smelter.m_nview.InvokeRPC(sender, RpcGive, prefab, taken);
    }

    // Takes finished output for the requester.
    private static void OnTakeOut(Smelter smelter, long sender, int amount)
    {
      ZDO zdo;
      string by;
      if (!OwnerZdo(smelter, out zdo) || amount <= 0) return;
      var taken = StationOutput.Take(smelter, zdo, amount, out by);
      if (taken > 0) smelter.m_nview.InvokeRPC(sender, RpcGive, by, taken);
    }

    // Takes whole fuel units back out of the station for the requester.
    private static void OnTakeFuel(Smelter smelter, long sender, int amount)
    {
      ZDO zdo;
      if (!OwnerZdo(smelter, out zdo) || smelter.m_fuelItem == null || amount <= 0) return;
      var fuel = smelter.GetFuel();
      var taken = Mathf.Min(amount, Mathf.FloorToInt(fuel));
      if (taken <= 0) return;
      smelter.SetFuel(fuel - taken);
      smelter.m_nview.InvokeRPC(sender, RpcGive, smelter.m_fuelItem.gameObject.name, taken);
    }

  }
}
