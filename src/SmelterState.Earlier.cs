/*
 * Keeps each handled station's auto-start, running and keep flags in its ZDO, and carries the
 * machine window's requests from any client to the ZDO owner. A client calls a Request method, and
 * Send registers the RPC set on that view before invoking it. Each owner handler first passes
 * OwnerZdo, then changes the ore and bar cells through StationCells. It answers with a Give of
 * items or an Ack token. HoldTick runs on every update, and its true result means the fed queue is
 * being held back. The station prefab lists are parsed from config on first use and cached until
 * ResetStations.
 */
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.SmelterChests;

/// <summary>
/// Client requests and server execution layer for the machine window.
/// </summary>
internal static class SmelterState
{
    /// Number of ore cells kept per station.
    internal const int OreCells = 10;
    /// <summary>
    /// The view's function table is checked for this hash to tell whether the whole RPC set is
    /// already registered on a station view.
    /// </summary>
    private static readonly int SetAutoHash = "JALVATOR_SmelterWindow_SetAuto".GetStableHashCode();
    /// <summary>
    /// ZDO flag keys. When unset, AutoStart reads as true, while Running and Keep read as false.
    /// </summary>
    private static readonly int AutoKey = "jalvator.smelterwindow.autostart".GetStableHashCode();
    private static readonly int RunKey = "jalvator.smelterwindow.running".GetStableHashCode();
    private static readonly int KeepKey = "jalvator.smelterwindow.keep".GetStableHashCode();
    private const string RpcSetAuto = "JALVATOR_SmelterWindow_SetAuto";
    private const string RpcStart = "JALVATOR_SmelterWindow_Start";
    private const string RpcSetKeep = "JALVATOR_SmelterWindow_SetKeep";
    private const string RpcTake = "JALVATOR_SmelterWindow_Take";
    private const string RpcTakeAll = "JALVATOR_SmelterWindow_TakeAll";
    private const string RpcPutOre = "JALVATOR_SmelterWindow_PutOre";
    private const string RpcMove = "JALVATOR_SmelterWindow_Move";
    private const string RpcTakeFuel = "JALVATOR_SmelterWindow_TakeFuel";
    private const string RpcReplace = "JALVATOR_SmelterWindow_Replace";
    internal const string RpcGive = "JALVATOR_SmelterWindow_Give";
    private const string RpcAck = "JALVATOR_SmelterWindow_Ack";
    /// <summary>
    /// UnregisterAll removes exactly these names, so every RPC registered in EnsureRegistered has
    /// to be listed here.
    /// </summary>
    private static readonly string[] AllRpcs = {
        RpcSetAuto, RpcStart, RpcSetKeep, RpcTake, RpcTakeAll, RpcPutOre, RpcMove,
        RpcTakeFuel, RpcReplace, RpcGive, RpcAck
    };
    /// <summary>
    /// Null means the list has not been parsed yet. ResetStations sets both back to null so the
    /// next lookup reads the config again.
    /// </summary>
    private static System.Collections.Generic.HashSet<int> _stations;
    private static System.Collections.Generic.HashSet<int> _chestStations;
    internal static void ResetStations() { _stations = null; _chestStations = null; }

    private static System.Collections.Generic.HashSet<int> Parse(string list)
    {
        var set = new System.Collections.Generic.HashSet<int>();
        // Names may be separated by commas, semicolons or spaces. Each name is hashed so it
        // compares with ZDO.GetPrefab. A null list gives an empty set, and "A, B;A" gives two
        // hashes.
        foreach (string name in (list ?? "").Split(new[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
            set.Add(name.Trim().GetStableHashCode());
        return set;
    }

    internal static bool IsChestOnly(Smelter smelter)
    {
        ZDO z = Zdo(smelter);
        // A station with no valid ZDO or with no ore capacity is never chest-only.
        if (z == null || smelter.m_maxOre <= 0) return false;
        if (_chestStations == null) _chestStations = Parse(ModConfig.ChestStations.Value);
        // A prefab listed in both config lists counts as handled, not as chest-only.
        return _chestStations.Contains(z.GetPrefab()) && !IsHandled(smelter);
    }

    internal static bool TakesChests(Smelter smelter) { return IsHandled(smelter) || IsChestOnly(smelter); }
    /// <summary>
    /// Prefab-hash forms of the checks. They need no ZDO and skip the m_maxOre test.
    /// </summary>
    internal static bool IsHandledPrefab(int prefab) { return Stations().Contains(prefab); }
    internal static bool IsChestOnlyPrefab(int prefab)
    {
        if (_chestStations == null) _chestStations = Parse(ModConfig.ChestStations.Value);
        return _chestStations.Contains(prefab) && !IsHandledPrefab(prefab);
    }

    private static System.Collections.Generic.HashSet<int> Stations()
    {
        if (_stations != null) return _stations;
        _stations = Parse(ModConfig.Stations.Value);
        return _stations;
    }

    internal static ZDO Zdo(Smelter smelter)
    {
        // Returns null for a null smelter, a missing view or an invalid view.
        ZNetView nview = smelter != null ? smelter.m_nview : null;
        return nview != null && nview.IsValid() ? nview.GetZDO() : null;
    }

    internal static bool IsHandled(Smelter smelter)
    {
        ZDO z = Zdo(smelter);
        return z != null && smelter.m_maxOre > 0 && Stations().Contains(z.GetPrefab());
    }

    // ---- machine state -------------------------------------------------

    internal static bool AutoStart(ZDO zdo) { return zdo.GetBool(AutoKey, true); }
    internal static bool Running(ZDO zdo) { return zdo.GetBool(RunKey, false); }
    internal static bool Keep(ZDO zdo) { return zdo.GetBool(KeepKey, false); }

    /// <summary>True while the machine holds a fed queue back (auto off,
    /// nothing started).</summary>
    internal static bool IsHeld(Smelter smelter)
    {
        ZDO z = Zdo(smelter);
        // The queue is held only when it is non-empty, auto-start is off and no start was
        // requested.
        return z != null && IsHandled(smelter) && smelter.GetQueueSize() > 0 && !AutoStart(z) && !Running(z);
    }

    internal static string QueuedAt(ZDO zdo, int index)
    {
        // Reads the smelter's queue entry stored under "item" plus its index. An index past the
        // end gives an empty string.
        return zdo.GetString("item" + index, "");
    }

    /// <summary>Runs on every smelter update; the ZDO owner also reconciles
    /// the cells and ticks the chests.
    /// Returns true while the queue is being held.</summary>
    internal static bool HoldTick(Smelter smelter)
    {
        ZDO z = Zdo(smelter);
        bool server = smelter.m_nview.IsOwner();
        // Remember runs on every peer. The rest runs only on the owner, and Reconcile comes first
        // so the cells match the queue before the chests and saved progress act on them.
        StationChests.Remember(smelter);
        if (server)
        {
            StationCells.Reconcile(smelter, z);
            if (!ModConfig.Window.Value) WithoutWindow(smelter, z);
            StationChests.Tick(smelter, z);
            StationStore.ApplySaved(smelter, z);
        }
        if (smelter.GetQueueSize() <= 0)
        {
            // An emptied queue clears the running flag, so the next fed queue is held again unless
            // auto-start is on.
            if (server && Running(z)) z.Set(RunKey, false);
            return false;
        }
        // False lets the caller run the normal smelting update.
        if (AutoStart(z) || Running(z)) return false;

        // While held, the roof, smoke and state visuals still update, but no ore is processed.
        smelter.UpdateRoof();
        smelter.UpdateSmoke();
        smelter.UpdateState();
        if (server)
        {
            // GetDeltaTime is called only for its side effect, and its result is discarded.
            smelter.GetDeltaTime();
            if (smelter.m_maxFuel > 0 && smelter.GetFuel() <= 0f) smelter.SpawnProcessed();
        }
        return true;
    }

    /// <summary>With the window off the station runs automatically, holds no
    /// queue and drops its bars unless a bar chest is attached.</summary>
    private static void WithoutWindow(Smelter smelter, ZDO zdo)
    {
        // Each flag is written only when it differs, so a station already in that state causes no
        // ZDO writes.
        if (!AutoStart(zdo)) zdo.Set(AutoKey, true);
        if (Running(zdo)) zdo.Set(RunKey, false);
        if (Keep(zdo)) zdo.Set(KeepKey, false);
        // Kept bars are dropped only when no bar chest is attached to take them.
        if (StationCells.Bars(zdo) > 0 && StationChests.Attached(smelter, StationChests.Side.Bars) == null)
            StationCells.DropBars(smelter, zdo);
    }

    // ---- client side: ask the owner ------------------------------------

    internal static void RequestAutoStart(Smelter smelter, bool on)
    {
        // Requests are fire-and-forget. Only the owner's handler decides whether anything changes.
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
    internal static void RequestPutOre(Smelter smelter, int cell, string prefab, int token) { Send(smelter, RpcPutOre, cell, prefab, token); }
    /// <summary>
    /// Packs the target cell and amount into one int. For example, to 3 and amount 25 give 30025,
    /// which OnMove splits back into 3 and 25. Amounts above 9999 are clamped.
    /// </summary>
    internal static void RequestMove(Smelter smelter, int from, string key, int to, int amount) { Send(smelter, RpcMove, from, key, to * 10000 + Mathf.Clamp(amount, 0, 9999)); }
    internal static void RequestTakeFuel(Smelter smelter, int amount) { Send(smelter, RpcTakeFuel, amount); }
    internal static void RequestReplace(Smelter smelter, int cell, string old, string prefab) { Send(smelter, RpcReplace, cell, old, prefab); }

    private static void Send(Smelter smelter, string rpc, params object[] args)
    {
        // Does nothing without a valid ZDO. Registration comes before the invoke so the handlers
        // exist on this view as well.
        if (Zdo(smelter) == null) return;
        EnsureRegistered(smelter);
        smelter.m_nview.InvokeRPC(rpc, args);
    }

    // ---- server side: RPC handlers -------------------------------------

    /// <summary>Registers the window's RPCs once per station view.</summary>
    internal static void EnsureRegistered(Smelter smelter)
    {
        ZNetView nview = smelter.m_nview;
        // Each lambda captures this smelter, so one view's handlers always act on its own station.
        if (nview == null || nview.m_functions.ContainsKey(SetAutoHash)) return;
        nview.Register<bool>(RpcSetAuto, (sender, on) => OnSetAuto(smelter, on));
        nview.Register(RpcStart, sender => OnStart(smelter));
        nview.Register<bool>(RpcSetKeep, (sender, on) => OnSetKeep(smelter, on));
        nview.Register<int, string, int>(RpcTake, (sender, cell, key, amount) => OnTake(smelter, sender, cell, key, amount));
        nview.Register<string, int>(RpcTakeAll, (sender, key, max) => OnTakeAll(smelter, sender, key, max));
        nview.Register<int, string, int>(RpcPutOre, (sender, cell, prefab, token) => OnPutOre(smelter, sender, cell, prefab, token));
        nview.Register<int, string, int>(RpcMove, (sender, from, key, toAndAmount) => OnMove(smelter, from, key, toAndAmount));
        nview.Register<int>(RpcTakeFuel, (sender, amount) => OnTakeFuel(smelter, sender, amount));
        nview.Register<int, string, string>(RpcReplace, (sender, cell, old, prefab) => OnReplace(smelter, sender, cell, old, prefab));
        // Give and Ack go to Feeder, which is the client side that receives items and ends its
        // wait for a put.
        nview.Register<string, int>(RpcGive, (sender, prefab, amount) => Feeder.OnGive(smelter, prefab, amount));
        nview.Register<int>(RpcAck, (sender, token) => Feeder.OnAck(token));
    }

    internal static void UnregisterAll()
    {
        // Walks every Smelter in the scene and skips views that never got the RPC set.
        foreach (Smelter smelter in UnityEngine.Object.FindObjectsByType<Smelter>(UnityEngine.FindObjectsSortMode.None))
        {
            ZNetView nview = smelter.m_nview;
            if (nview == null || !nview.m_functions.ContainsKey(SetAutoHash)) continue;
            foreach (string rpc in AllRpcs) nview.Unregister(rpc);
        }
    }

    private static bool OwnerZdo(Smelter smelter, out ZDO zdo)
    {
        zdo = smelter != null ? Zdo(smelter) : null;
        // Every handler drops its request silently unless this peer owns a valid ZDO of a handled
        // station.
        return zdo != null && smelter.m_nview.IsOwner() && IsHandled(smelter);
    }

    private static void OnSetAuto(Smelter smelter, bool on)
    {
        if (!OwnerZdo(smelter, out ZDO z)) return;
        // Turning auto-start off also clears a pending start, so the queue is held at once.
        if (!on) z.Set(RunKey, false);
        z.Set(AutoKey, on);
    }

    private static void OnStart(Smelter smelter)
    {
        // A start on an empty queue is ignored, so RunKey is never set with nothing queued.
        if (OwnerZdo(smelter, out ZDO z) && smelter.GetQueueSize() > 0) z.Set(RunKey, true);
    }

    private static void OnSetKeep(Smelter smelter, bool on)
    {
        if (OwnerZdo(smelter, out ZDO z)) z.Set(KeepKey, on);
    }

    private static void OnTake(Smelter smelter, long sender, int cell, string key, int amount)
    {
        if (!OwnerZdo(smelter, out ZDO z) || string.IsNullOrEmpty(key)) return;
        int taken = StationCells.Take(smelter, z, cell, key, amount);
        // Only a take that removed something sends a Give back to the asking peer, named by the
        // prefab part of the key.
        if (taken > 0) smelter.m_nview.InvokeRPC(sender, RpcGive, StationCells.PrefabOf(key), taken);
    }

    private static void OnTakeAll(Smelter smelter, long sender, string key, int max)
    {
        if (!OwnerZdo(smelter, out ZDO z) || string.IsNullOrEmpty(key)) return;
        int taken = StationCells.TakeAll(smelter, z, key, max);
        if (taken > 0) smelter.m_nview.InvokeRPC(sender, RpcGive, StationCells.PrefabOf(key), taken);
    }

    private static void OnPutOre(Smelter smelter, long sender, int cell, string prefab, int token)
    {
        if (!OwnerZdo(smelter, out ZDO z) || string.IsNullOrEmpty(prefab)) return;
        // Reconciles first, so the chosen cell is judged against the current layout.
        StationCells.Reconcile(smelter, z);
        // Ore the station does not accept goes back as one item.
        if (!smelter.IsItemAllowed(prefab)) smelter.m_nview.InvokeRPC(sender, RpcGive, prefab, 1);
        else
        {
            // NextEmpty in AfterQueue reads TargetCell. The finally block resets it even if the
            // add throws, so later adds do not land on this cell.
            StationCells.TargetCell = cell;  // on the cell, not the queued end
            try { smelter.RPC_AddOre(sender, prefab, false); }
            finally { StationCells.TargetCell = -1; }
        }
        // must fire on refusal too, so the Feeder's ack wait ends
        smelter.m_nview.InvokeRPC(sender, RpcAck, token);
    }

    private static void OnMove(Smelter smelter, int from, string key, int toAndAmount)
    {
        // Unpacks the value built by RequestMove: the quotient is the target cell and the
        // remainder is the amount.
        if (OwnerZdo(smelter, out ZDO z)) StationCells.Move(smelter, z, from, key, toAndAmount / 10000, toAndAmount % 10000);
    }

    private static void OnReplace(Smelter smelter, long sender, int cell, string old, string prefab)
    {
        if (!OwnerZdo(smelter, out ZDO z) || string.IsNullOrEmpty(prefab)) return;
        // hand back the old ore when the swap was accepted, otherwise the offered one
        bool accepted = smelter.IsItemAllowed(prefab) && StationCells.Replace(smelter, z, cell, old, prefab);
        smelter.m_nview.InvokeRPC(sender, RpcGive, accepted ? old : prefab, 1);
    }

    /// <summary>With no empty cell or a full queue the ore cannot be kept:
    /// it drops at the outlet instead.</summary>
    internal static bool RefuseOverflow(Smelter smelter, string prefab)
    {
        if (!OwnerZdo(smelter, out ZDO z)) return false;
        StationCells.Reconcile(smelter, z);
        // Returns false, so the ore can be kept, only when a cell is free and the queue is below
        // m_maxOre. Otherwise one item drops at the output point, or at the station itself, and
        // true is returned.
        if (StationCells.HasEmpty(z) && smelter.GetQueueSize() < smelter.m_maxOre) return false;
        Transform outlet = smelter.m_outputPoint != null ? smelter.m_outputPoint : smelter.transform;
        StationStore.DropAt(outlet.position, prefab, 1);
        return true;
    }

    private static void OnTakeFuel(Smelter smelter, long sender, int amount)
    {
        if (!OwnerZdo(smelter, out ZDO z) || smelter.m_fuelItem == null || amount <= 0) return;
        float fuel = smelter.GetFuel();
        // Only whole fuel units are handed out. For example, fuel 3.7 with amount 5 gives 3 items
        // and leaves 0.7.
        int take = Mathf.Min(amount, Mathf.FloorToInt(fuel));
        if (take <= 0) return;
        smelter.SetFuel(fuel - take);
        smelter.m_nview.InvokeRPC(sender, RpcGive, smelter.m_fuelItem.gameObject.name, take);
    }
}
