/*
 * Keeps a client-side picture of a smelting station that runs ahead of the station's owner, and
 * tracks take-out requests until they are answered. AddOre and AddFuel take items from the
 * inventory, send one RPC per item, and count them in a single SentAdds for one station.
 * QueueSize, Fuel, Cells and the room checks read the owner's values raised to that prediction,
 * and Settle drops it once the owner catches up or time runs out. Cell puts, swaps and takes
 * register a Request plus an Overlay entry that paints the expected cell over the real one for a
 * short while. OnGive matches the owner's answers against Requests newest first and delivers them,
 * OnAck ends a request by token, Tick refunds expired ones, and Clear resets all three pieces of
 * state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.SmelterChests
{
    /// <summary>
    /// Moves items between the player and a station. Additions to the queue are sent to the
    /// owner at once and shown ahead of its answer; taking something out is a request that the
    /// owner answers with what it gave.
    /// </summary>
    internal static class Feeder
    {
        /// <summary>
        /// Seconds after which a changed DataRevision ends the prediction: Settle drops it once the
        /// revision differs from the one recorded at the latest send and the prediction is older
        /// than this.
        /// </summary>
        private const float SettleAfterRevision = 2f;
        /// <summary>
        /// Seconds after the latest send at which Settle drops the prediction whatever the counts
        /// say, so a prediction the owner's counts never reach still ends.
        /// </summary>
        private const float GiveUpAfter = 6f;
        /// <summary>
        /// Tick drops requests older than this many seconds and gives back whatever each had taken
        /// from the player.
        /// </summary>
        private const float RequestExpiry = 15f;
        /// <summary>
        /// Cells drops overlay entries older than this many seconds, even if the owner never showed
        /// the expected content.
        /// </summary>
        private const float OverlayFor = 2.5f;

        /// <summary>
        /// Bag goes through GiveToPlayer, which drops items on the ground when there is no room;
        /// Cell tries the grid position in Request.Pos first and falls back to the bag; Ground
        /// always drops in front of the player.
        /// </summary>
        internal enum Destination { Bag, Cell, Ground }
        /// <summary>
        /// Additions not yet caught up with the owner's queue: the readings they were made
        /// over, the amounts added, and the time they were sent.
        /// </summary>
        private sealed class SentAdds
        {
            internal ZDOID Id;
            /// <summary>
            /// Owner's queue size when the prediction began; adding Ore.Count gives the expected
            /// size. For example, a base of 3 with 2 ore sent predicts 5.
            /// </summary>
            internal int OreBase;
            internal float FuelBase;
            /// <summary>
            /// Prefab names in the order they were sent; Cells places the ones not yet queued, and
            /// LoadedKind reads the first.
            /// </summary>
            internal readonly List<string> Ore = new List<string>();
            internal int Fuel;
            /// <summary>
            /// Refreshed by Begin on every batch, so Settle compares against the revision at the
            /// latest send, not the first.
            /// </summary>
            internal uint Revision;
            /// <summary>
            /// Time of the latest send, so each new batch restarts both of Settle's time windows.
            /// </summary>
            internal float Time;
        }
        /// <summary>
        /// Only one station's prediction is kept; for any other station this returns null, and
        /// readers fall back to the owner's values alone.
        /// </summary>
        private static SentAdds Sent(ZDO zdo)
        {
            return _sent != null && _sent.Id == zdo.m_uid ? _sent : null;
        }
        private static SentAdds _sent;

        /// <summary>
        /// Drops the prediction, every request and every overlay entry; nothing is refunded for the
        /// dropped requests.
        /// </summary>
        internal static void Clear()
        {
            _sent = null;
            Requests.Clear();
            Overlay.Clear();
        }
        // ------------------------------------------------------------------ requests
        //
        // A request lasts until the owner reports what it gave or acknowledges it, and runs
        // out after a while.

        private sealed class Request
        {
            internal ZDOID Id;
            /// <summary>
            /// Prefab names an answer in OnGive can match. PutOre leaves this empty, so only OnAck
            /// or expiry ends its request.
            /// </summary>
            internal string[] Prefabs;
            internal int Amount;
            internal float Time;
            /// <summary>
            /// Set only by PutOre; every other request keeps the default 0.
            /// </summary>
            internal int Token;
            internal Destination To;
            internal Vector2i Pos;
            /// <summary>
            /// Item already taken from the player. Tick gives it back on expiry, and OnGive ends
            /// the request at its first delivery so it is not paid twice.
            /// </summary>
            internal string Refund;
            internal int RefundAmount;
        }
        /// <summary>
        /// An expected change to one cell. It is painted only while the cell still reads Before,
        /// and it ends when the cell reads After or OverlayFor passes.
        /// </summary>
        private sealed class Pending
        {
            internal ZDOID Id;
            internal int Cell;
            internal string Before;
            internal string After;
            internal float Time;
        }
        private static readonly List<Request> Requests = new List<Request>();
        private static readonly List<Pending> Overlay = new List<Pending>();
        /// <summary>
        /// A request nobody answered. What was taken from the player for it is given back;
        /// a request with nothing to give back only runs out.
        /// </summary>
        internal static void Tick()
        {
            // Walks backwards so RemoveAt does not shift entries that are still to be checked.
            for (int i = Requests.Count - 1; i >= 0; i--)
            {
                Request r = Requests[i];
                if (Time.time - r.Time <= RequestExpiry) continue;
                Requests.RemoveAt(i);
                // A request with no Refund, such as a take, is simply dropped, because nothing was
                // removed from the player for it.
                if (r.Refund != null && Player.m_localPlayer != null)
                {
                    Plugin.Log.LogWarning("No answer from the station's owner (mod missing there?) - "
                        + r.Refund + " given back.");
                    GiveToPlayer(Player.m_localPlayer, r.Refund, r.RefundAmount);
                }
            }
        }
        /// <summary>
        /// One of the station's own RPCs just ran. If the owner's queue has caught up with what
        /// was sent, or the prediction is only being kept alive by time, it is over now.
        /// </summary>
        internal static void Settle(Smelter smelter, ZDO zdo)
        {
            if (_sent == null) return;
            // A prediction for a different station is discarded here rather than kept alongside
            // this one.
            if (_sent.Id != zdo.m_uid) { _sent = null; return; }
            float age = Time.time - _sent.Time;
            // Example: base queue 3 with 2 ore sent needs a queue of at least 5. Base fuel 4 with
            // 3 sent needs at least 6.5, because of the 0.5 slack, so a reading of 6.6 counts as
            // caught up.
            bool caughtUp = smelter.GetQueueSize() >= _sent.OreBase + _sent.Ore.Count
                         && smelter.GetFuel()      >= _sent.FuelBase + _sent.Fuel - 0.5f;
            if (caughtUp || age > GiveUpAfter || (zdo.DataRevision != _sent.Revision && age > SettleAfterRevision))
                _sent = null;
        }

        // ------------------------------------------------------------------ observed

        internal static int QueueSize(Smelter smelter, ZDO zdo)
        {
            int actual = smelter.GetQueueSize();
            SentAdds s = Sent(zdo);
            // The higher value wins. A lagging owner reading still shows the added ore, and once
            // the owner's count exceeds the prediction, its count is used.
            return s != null ? Mathf.Max(actual, s.OreBase + s.Ore.Count) : actual;
        }
        internal static float Fuel(Smelter smelter, ZDO zdo)
        {
            float actual = smelter.GetFuel();
            SentAdds s = Sent(zdo);
            return s != null ? Mathf.Max(actual, s.FuelBase + s.Fuel) : actual;
        }

        // ------------------------------------------------------------------ cells

        private static readonly string[] Real = new string[StationCells.MaxCount];
        /// <summary>
        /// Scratch arrays that each OreRoom call overwrites. Cell indexes up to CountFor(zdo) - 1
        /// must fit within their StationCells.MaxCount entries.
        /// </summary>
        private static readonly string[] Shown = new string[StationCells.MaxCount];
        private static readonly bool[] ShownInFlight = new bool[StationCells.MaxCount];

        /// <summary>
        /// The stored cells, brought in line with the owner's queue: when the ore cells do not
        /// match the queue size, they are refilled from the head in queue order, and any loads
        /// left over go into the next empty cells.
        /// </summary>
        private static void RealCells(Smelter smelter, ZDO zdo, string[] into)
        {
            StationCells.Read(zdo, into);
            int queued = smelter.GetQueueSize();
            int ores = 0;
            // Counts ore cells across the whole array, not only up to CountFor.
            foreach (string k in into) if (StationCells.IsOre(k)) ores++;
            // Example: four ore cells but a queue of 3. Walking from the head, the first three ore
            // cells get queue entries 0, 1 and 2, and the fourth is cleared. With four ore cells
            // and a queue of 5, all four are rewritten, and entry 4 goes into the next empty cell.
            if (ores != queued)
            {
                int pos = StationCells.Head(zdo);
                int cap = StationCells.CountFor(zdo);
                int placed = 0;
                for (int k = 0; k < cap; k++)
                {
                    // The modulo wraps the walk so it starts at the head and visits each of the
                    // cap cells once. Cells that hold no ore are left as they are.
                    int slot = (pos + k) % cap;
                    if (StationCells.IsOre(into[slot]))
                        into[slot] = placed < queued ? "o:" + SmelterState.QueuedAt(zdo, placed++) : "";
                }
                while (placed < queued)
                {
                    int empty = StationCells.NextEmpty(into, pos, -1);
                    // When no empty cell is left, the remaining queue entries are not shown.
                    if (empty < 0) break;
                    into[empty] = "o:" + SmelterState.QueuedAt(zdo, placed++);
                }
            }
        }
        /// <summary>
        /// The line as the player is shown it: what the owner has, with this client's pending
        /// changes over it, and with sent additions the owner's queue has not caught up to yet.
        /// </summary>
        internal static void Cells(Smelter smelter, ZDO zdo, string[] into, bool[] inFlight)
        {
            RealCells(smelter, zdo, into);
            // Flags are reset first, so only this call's overlays and predicted ore are marked as
            // in flight.
            for (int i = 0; i < into.Length; i++) inFlight[i] = false;
            for (int i = Overlay.Count - 1; i >= 0; i--)
            {
                Pending p = Overlay[i];
                if (p.Id != zdo.m_uid) continue;
                // An entry ends once the owner's cell already shows its result, or once it has
                // aged past OverlayFor.
                if (into[p.Cell] == p.After || Time.time - p.Time > OverlayFor) { Overlay.RemoveAt(i); continue; }
                // When the cell no longer reads Before, the entry is left in the list but not
                // applied until it matches or expires.
                if (into[p.Cell] != p.Before) continue;
                into[p.Cell] = p.After;
                // Clearing a cell to empty is shown but not marked as in flight.
                inFlight[p.Cell] = p.After != "";
            }
            SentAdds s = Sent(zdo);
            if (s == null) return;
            // Counts predicted ore the owner's queue has not absorbed yet. Example: base 2 with 3
            // sent and a queue of 3 gives 2, so the loop below places Ore[1] and Ore[2], the last
            // two sent. A queue of 5 or more gives 0 or less, and nothing is placed.
            int doneOre = s.OreBase + s.Ore.Count - smelter.GetQueueSize();
            int cell = StationCells.Head(zdo);
            for (int i = Mathf.Max(0, s.Ore.Count - doneOre); i < s.Ore.Count; i++)
            {
                // Each predicted ore takes the next empty cell from the head, after the overlays
                // have been applied. The loop stops when the line is full.
                int n = StationCells.NextEmpty(into, cell, -1);
                if (n < 0) break;
                into[n] = "o:" + s.Ore[i];
                inFlight[n] = true;
            }
        }
        internal static int OreRoom(Smelter smelter, ZDO zdo)
        {
            // A station without cells has only the queue limit: m_maxOre minus the predicted
            // queue, never below zero.
            if (!SmelterState.HasCells(smelter)) return Mathf.Max(0, smelter.m_maxOre - QueueSize(smelter, zdo));
            Cells(smelter, zdo, Shown, ShownInFlight);
            int empty = 0;
            // Counts empty cells in the shown view, with overlays and predicted ore included, over
            // the station's cell count.
            for (int count = StationCells.CountFor(zdo), k = 0; k < count; k++) if (Shown[k] == "") empty++;
            // The smaller of the empty shown cells and the queue room. Example: 2 empty cells with
            // m_maxOre 10 and a predicted queue of 9 gives 1.
            return Mathf.Min(empty, Mathf.Max(0, smelter.m_maxOre - QueueSize(smelter, zdo)));
        }
        internal static int FuelRoom(Smelter smelter, ZDO zdo)
        {
            float fuel = Fuel(smelter, zdo);
            float cap = smelter.m_maxFuel - 1;
            // Counts whole units that can go in while the fuel before each one is at most
            // m_maxFuel - 1. Example: max 10 and fuel 7.3 give cap 9 and room floor(1.7) + 1 = 2.
            // Fuel 9.5 gives 0.
            return fuel > cap ? 0 : Mathf.FloorToInt(cap - fuel) + 1;
        }

        /// <summary>
        /// Reuses the prediction for the same station, so batches pile up on the first base.
        /// Otherwise the bases are read from the owner now, before this batch's RPCs are sent.
        /// </summary>
        private static SentAdds Begin(Smelter smelter, ZDO zdo)
        {
            SentAdds s = Sent(zdo);
            if (s == null)
            {
                s = new SentAdds { Id = zdo.m_uid, OreBase = smelter.GetQueueSize(), FuelBase = smelter.GetFuel() };
                _sent = s;
            }
            s.Revision = zdo.DataRevision;
            s.Time = Time.time;
            return s;
        }
        private static void Show(ZDO zdo, int cell, string before, string after)
        {
            Overlay.Add(new Pending { Id = zdo.m_uid, Cell = cell, Before = before, After = after, Time = Time.time });
        }

        internal static bool IsOre(Smelter smelter, ItemDrop.ItemData item)
        {
            // Whether something counts as ore rests on the station's IsItemAllowed for the drop
            // prefab name. Items without a drop prefab never count.
            return item != null && item.m_dropPrefab != null && smelter.IsItemAllowed(item.m_dropPrefab.name);
        }
        internal static bool IsFuel(Smelter smelter, ItemDrop.ItemData item)
        {
            // Fuel is matched by shared item name, not by prefab, and a station whose m_maxFuel is
            // 0 or less accepts none.
            return item != null && smelter.m_fuelItem != null && smelter.m_maxFuel > 0
                && item.m_shared.m_name == smelter.m_fuelItem.m_itemData.m_shared.m_name;
        }
        internal static bool IsBar(Smelter smelter, ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return false;
            // An item is a bar when it is the output of any of the station's conversions.
            foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                if (conversion.m_to != null && conversion.m_to.gameObject.name == item.m_dropPrefab.name) return true;
            return false;
        }
        private static string PrefabOf(ItemDrop.ItemData item)
        {
            // Expects a non-null m_dropPrefab. Callers check IsOre first, which requires one.
            return item.m_dropPrefab.name;
        }

        // ------------------------------------------------------------------ taking

        private static int _nextToken = 1;
        /// <summary>
        /// A held item going into the queue: as much as there is room for, each one sent to the
        /// owner and counted as a sent addition.
        /// </summary>
        internal static int AddOre(Smelter smelter, Player player, Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            ZDO zdo = SmelterState.Zdo(smelter);
            if (zdo == null || !IsOre(smelter, item)) return 0;
            // A station without cells takes only one kind of ore, read from the owner's loaded
            // stack or from the first ore already sent.
            string loaded = SmelterState.HasCells(smelter) ? null : LoadedKind(smelter, zdo);
            if (loaded != null && loaded != PrefabOf(item))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                return 0;
            }
            // Grants the least of the amount asked for, the held stack and the shown room.
            int granted = Mathf.Min(new[] { amount, item.m_stack, OreRoom(smelter, zdo) });
            if (granted <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                return 0;
            }
            string prefab = PrefabOf(item);
            string name = item.m_shared.m_name;
            Sprite icon = item.GetIcon();
            bool cheated = item.m_cheated;
            // The items leave the inventory first. Begin then reads the base, and each unit is
            // recorded in s.Ore as its RPC is sent, so the prediction counts exactly the RPCs
            // sent.
            inventory.RemoveItem(item, granted);
            SentAdds s = Begin(smelter, zdo);
            for (int i = 0; i < granted; i++) { s.Ore.Add(prefab); smelter.m_nview.InvokeRPC("RPC_AddOre", prefab, cheated); }
            player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + name, granted, icon);
            AddAnimation(smelter);
            return granted;
        }
        private static void AddAnimation(Smelter smelter)
        {
            // The added-ore time is always set, but the animation is only switched on when the
            // station has a positive animation duration.
            smelter.m_addedOreTime = Time.time;
            if (smelter.m_addOreAnimationDuration > 0.0)
                smelter.SetAnimation(true);
        }
        internal static int AddFuel(Smelter smelter, Player player, Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            ZDO zdo = SmelterState.Zdo(smelter);
            if (zdo == null || !IsFuel(smelter, item)) return 0;
            // Room comes from FuelRoom, which already includes fuel sent but not yet seen by the
            // owner.
            int granted = Mathf.Min(new[] { amount, item.m_stack, FuelRoom(smelter, zdo) });
            if (granted <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                return 0;
            }
            string name = item.m_shared.m_name;
            Sprite icon = item.GetIcon();
            inventory.RemoveItem(item, granted);
            SentAdds s = Begin(smelter, zdo);
            // One RPC_AddFuel per unit, each one counted in the prediction.
            for (int i = 0; i < granted; i++) { s.Fuel++; smelter.m_nview.InvokeRPC("RPC_AddFuel"); }
            player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + name, granted, icon);
            return granted;
        }

        /// <summary>
        /// One ore moves from the hand to a named cell. It is given back if the owner never
        /// acknowledges it.
        /// </summary>
        internal static bool PutOre(Smelter smelter, Player player, Inventory inventory, ItemDrop.ItemData item, int cell)
        {
            ZDO zdo = SmelterState.Zdo(smelter);
            // Needs at least one free spot by OreRoom. The target cell is not checked here; its
            // emptiness is only assumed by the overlay's Before value.
            if (zdo == null || !IsOre(smelter, item) || OreRoom(smelter, zdo) <= 0) return false;
            string prefab = PrefabOf(item);
            inventory.RemoveItem(item, 1);
            int token = _nextToken++;
            // With no prefabs to match, OnGive never touches this request. OnAck with its token
            // ends it, or Tick gives the ore back after RequestExpiry.
            Requests.Add(new Request { Id = zdo.m_uid, Prefabs = new string[0], Amount = 1,
                Time = Time.time, Token = token, Refund = prefab, RefundAmount = 1 });
            // The overlay shows the ore in the cell only while that cell still reads empty.
            Show(zdo, cell, "", "o:" + prefab);
            SmelterState.RequestPutOre(smelter, cell, prefab, token);
            AddAnimation(smelter);
            return true;
        }
        /// <summary>
        /// One ore swapped straight across: the old ore comes back to the player and the new one
        /// goes into its cell. When the held stack was a single item in the player's own bag, the
        /// old ore is put back where it was.
        /// </summary>
        internal static bool Replace(Smelter smelter, Player player, Inventory inventory, ItemDrop.ItemData item, int cell, string old)
        {
            ZDO zdo = SmelterState.Zdo(smelter);
            GameObject oldPrefab = ObjectDB.instance != null && !string.IsNullOrEmpty(old) ? ObjectDB.instance.GetItemPrefab(old) : null;
            // Fails for an unknown old prefab, an item that is not ore, or a swap of one kind for
            // the same kind.
            if (zdo == null || oldPrefab == null || !IsOre(smelter, item) || PrefabOf(item) == old) return false;
            string prefab = PrefabOf(item);
            // A lone item in the player's own bag frees its grid slot when removed, so the old ore
            // can go back to that position and needs no room check. Example: a single ore at (2,1)
            // is swapped, and the returned ore is placed at (2,1).
            bool lone = item.m_stack == 1 && inventory == player.GetInventory();
            Vector2i pos = item.m_gridPos;
            if (!lone && !player.GetInventory().CanAddItem(oldPrefab, 1))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noroom");
                return false;
            }
            inventory.RemoveItem(item, 1);
            // Both names can match the owner's answer. Refund makes the first delivery end the
            // request; if no answer comes in time, Tick gives back the new ore that was taken.
            Requests.Add(new Request { Id = zdo.m_uid, Prefabs = new[] { old, prefab }, Amount = 1,
                Time = Time.time, Refund = prefab, RefundAmount = 1, To = lone ? Destination.Cell : Destination.Bag, Pos = pos });
            // Shown only while the cell still holds the old ore.
            Show(zdo, cell, "o:" + old, "o:" + prefab);
            SmelterState.RequestReplace(smelter, cell, old, prefab);
            AddAnimation(smelter);
            return true;
        }
        internal static void Take(Smelter smelter, Player player, int cell, string content, int amount, Destination to, Vector2i pos)
        {
            string key = StationCells.Key(content);
            string prefab = StationCells.PrefabOf(content);
            ZDO zdo = SmelterState.Zdo(smelter);
            // Ask registers the request before anything is sent, so an answer arriving at once
            // finds it.
            if (zdo == null || prefab == null || !Ask(smelter, player, prefab, amount, to, pos)) return;
            int remaining = StationCells.CountOf(content) - amount;
            // Example: a bar cell holding 5 with 2 taken shows key:3. An ore cell, or a bar cell
            // taken completely, shows empty.
            Show(zdo, cell, content, StationCells.IsBar(content) && remaining > 0 ? key + ":" + remaining.ToString() : "");
            SmelterState.RequestTake(smelter, cell, key, amount);
        }
        internal static void TakeAll(Smelter smelter, Player player, string key, int amount, Destination to, Vector2i pos)
        {
            string prefab = StationCells.PrefabOf(key);
            if (prefab == null || amount <= 0 || !Ask(smelter, player, prefab, amount, to, pos)) return;
            // One request covers the whole amount. No overlay is shown for this take.
            SmelterState.RequestTakeAll(smelter, key, amount);
        }
        /// <summary>
        /// What the kiln's loaded stack reads as - from the owner's count, or from the sent
        /// additions until they have caught up.
        /// </summary>
        internal static string LoadedKind(Smelter smelter, ZDO zdo)
        {
            string loaded = StationOutput.Loaded(zdo);
            SentAdds s = Sent(zdo);
            // The owner's value comes first; the first sent ore is used only while the owner
            // reports nothing loaded.
            return loaded != null ? loaded : (s != null && s.Ore.Count > 0 ? s.Ore[0] : null);
        }
        internal static void TakeIn(Smelter smelter, Player player, string prefab, int amount, Destination to, Vector2i pos)
        {
            if (prefab == null || !Ask(smelter, player, prefab, amount, to, pos)) return;
            SmelterState.RequestTakeIn(smelter, prefab, amount);
        }
        internal static void TakeOut(Smelter smelter, Player player, string prefab, int amount, Destination to, Vector2i pos)
        {
            if (prefab == null || !Ask(smelter, player, prefab, amount, to, pos)) return;
            SmelterState.RequestTakeOut(smelter, amount);
        }
        internal static void TakeFuel(Smelter smelter, Player player, int amount, Destination to, Vector2i pos)
        {
            // The fuel item's game object name is the prefab the owner's answer has to match.
            if (smelter.m_fuelItem == null || !Ask(smelter, player, smelter.m_fuelItem.gameObject.name, amount, to, pos)) return;
            SmelterState.RequestTakeFuel(smelter, amount);
        }

        private static bool Ask(Smelter smelter, Player player, string prefab, int amount, Destination to, Vector2i pos)
        {
            ZDO zdo = SmelterState.Zdo(smelter);
            GameObject prefabGo = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (zdo == null || prefabGo == null || amount <= 0) return false;
            // Nothing is removed from the player for a take. Only room is checked, for the whole
            // amount, even for Cell, because Deliver may fall back to the bag; Ground needs no
            // room.
            if (to != Destination.Ground && !player.GetInventory().CanAddItem(prefabGo, amount))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noroom"); return false;
            }
            Requests.Add(new Request { Id = zdo.m_uid, Prefabs = new[] { prefab }, Amount = amount, Time = Time.time,
                To = to, Pos = pos });
            return true;
        }
        /// <summary>
        /// The owner's answer to a request: what really came out goes to the player now - into
        /// the bag, into the cell it was asked for, or onto the ground.
        /// </summary>
        internal static void OnGive(Smelter smelter, string prefab, int amount)
        {
            ZDO zdo = SmelterState.Zdo(smelter);
            Player player = Player.m_localPlayer;
            if (zdo == null || player == null || amount <= 0) return;
            // Walks newest first, splitting the answer across matching requests. Example: an older
            // request for 3 and a newer one for 2, with an answer of 4. The newer gets 2 and is
            // removed, and the older gets 2 and stays with 1 left. Any amount left after all
            // matches is not delivered here.
            for (int i = Requests.Count - 1, given = 0; i >= 0 && given < amount; i--)
            {
                Request r = Requests[i];
                if (r.Id != zdo.m_uid || System.Array.IndexOf(r.Prefabs, prefab) < 0) continue;
                int part = Mathf.Min(amount - given, r.Amount);
                given += part;
                r.Amount -= part;
                // A refundable request ends at its first delivery, even if part of its amount is
                // left, so Tick cannot also refund it.
                if (r.Amount <= 0 || r.Refund != null) Requests.RemoveAt(i);
                Deliver(player, prefab, part, r.To, r.Pos);
            }
        }
        private static void Deliver(Player player, string prefab, int amount, Destination to, Vector2i pos)
        {
            if (amount <= 0) return;
            if (to == Destination.Ground)
            {
                Transform t = player.transform;
                // Drops one unit in front of the player and one up.
                StationStore.DropAt(t.position + t.forward + Vector3.up, prefab, amount);
                return;
            }
            // When the position cannot take the items, they go to the bag with no message.
            // GiveToPlayer still announces them if they end up on the ground.
            if (to == Destination.Cell && PlaceAt(player.GetInventory(), prefab, amount, pos)) return;
            GiveToPlayer(player, prefab, amount, false);
        }
        private static bool PlaceAt(Inventory inventory, string prefab, int amount, Vector2i pos)
        {
            GameObject prefabGo = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = prefabGo != null ? prefabGo.GetComponent<ItemDrop>() : null;
            // Fails for an unknown prefab or a position outside the inventory grid.
            if (drop == null || pos.x < 0 || pos.y < 0 || pos.x >= inventory.GetWidth() || pos.y >= inventory.GetHeight())
                return false;
            ItemDrop.ItemData existing = inventory.GetItemAt(pos.x, pos.y);
            int max = drop.m_itemData.m_shared.m_maxStackSize;
            // Fails when the slot holds a different item, an item with no drop prefab, or a stack
            // that would overflow. Example: 48 of the same with a maximum of 50 plus 3 is 51, so
            // the items go to the bag.
            if (existing != null && (existing.m_dropPrefab == null
                || existing.m_dropPrefab.name != prefab || existing.m_stack + amount > max))
                return false;
            // A copy of the prefab's item data, with its drop prefab, stack and world level set,
            // added at exactly that position.
            ItemDrop.ItemData added = drop.m_itemData.Clone();
            added.m_dropPrefab = prefabGo;
            added.m_stack = amount;
            added.m_worldLevel = (byte)Game.m_worldLevel;
            return inventory.AddItem(added, amount, pos.x, pos.y, false);
        }

        /// <summary>
        /// The owner acknowledged a request: it is done, and nothing is given back for it.
        /// </summary>
        internal static void OnAck(int token)
        {
            // Removes every request carrying this token; nothing is given back for them.
            for (int i = Requests.Count - 1; i >= 0; i--) if (Requests[i].Token == token) Requests.RemoveAt(i);
        }

        /// <summary>
        /// Gives items to the player, dropping them in front of the player when there is no room.
        /// </summary>
        internal static void GiveToPlayer(Player player, string prefab, int granted, bool message = true)
        {
            GameObject prefabGo = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = prefabGo != null ? prefabGo.GetComponent<ItemDrop>() : null;
            // An unknown prefab or a non-positive amount gives nothing and shows nothing.
            if (drop == null || granted <= 0) return;
            Inventory inv = player.GetInventory();
            // If either the room check or the add fails, the whole amount is dropped in front of
            // the player.
            if (!inv.CanAddItem(prefabGo, granted) || !inv.AddItem(prefabGo, granted))
            {
                // No room: drop what came out.
                Transform t = player.transform;
                StationStore.DropAt(t.position + t.forward + Vector3.up, prefab, granted);
                // Items that were dropped are always announced, even when the caller asked for no
                // message.
                message = true;
            }
            if (message)
                player.Message(MessageHud.MessageType.TopLeft, drop.m_itemData.m_shared.m_name, granted, drop.m_itemData.GetIcon());
        }
    }
}
