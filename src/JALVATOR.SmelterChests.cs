/*
 * Sets up the mod's settings and Harmony patches, and keeps the local client's view of a station
 * running ahead of the station's owner. Ore and fuel go out by RPC and are counted in one SentAdds
 * record, so the shown queue and fuel don't dip before the owner's numbers arrive. Moves into, out
 * of or between cells show at once through a short-lived overlay and are registered as requests.
 * The owner's gives come back through OnGive and its acknowledgements through OnAck, while Tick,
 * run each frame from the plugin, drops unanswered requests and refunds wares already taken from
 * the player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.SmelterChests
{
    internal static class ModConfig
    {
        internal static ConfigEntry<bool> Window;
        internal static ConfigEntry<string> Stations;
        internal static ConfigEntry<string> Chests;
        internal static ConfigEntry<string> ChestStations;

        internal static void Bind(ConfigFile config)
        {
            Window = config.Bind("General", "Window", false,
                "Use on a smelter or blast furnace opens the station's window (ore cells, fuel, Autostart, Keep bars inside). Off: Use adds ore and fuel as in vanilla, the station smelts on its own and drops its bars (or puts them into the front chest), and the attached chests, the snapping and the mirroring work as before.");
            // Each change runs SmelterPanel.CloseIfDisabled, so flipping the setting while a
            // window is open takes effect without reopening it.
            Window.SettingChanged += delegate { SmelterChests.UI.SmelterPanel.CloseIfDisabled(); };

            Stations = config.Bind("General", "Stations", "smelter,blastfurnace",
                "Prefab names of the stations with cells, chests on three sides and (with Window on) the window, comma-separated. With the window, Alt + Use keeps the vanilla add. A station's hold (Autostart off) is honoured by the player who owns it, so keep this the same for everyone.");
            // Stations and ChestStations both call SmelterState.ResetStations, so a change to
            // either rebuilds the same station cache.
            Stations.SettingChanged += delegate { SmelterState.ResetStations(); };

            Chests = config.Bind("General", "Chests", "piece_chest_wood,piece_chest,piece_chest_blackmetal",
                "Prefab names of the chests that work when attached to a station: standing in front of it (where the bars come out), the chest on the left gives ore, the one on the right fuel, the one in front takes the bars. Comma-separated. Worked by the station's owner, so keep this the same for everyone.");
            Chests.SettingChanged += delegate { StationChests.ResetChests(); };

            ChestStations = config.Bind("General", "ChestStations", "charcoal_kiln",
                "Prefab names of stations without the window that still take chests: a chest placed against any side feeds it and receives what it makes (the charcoal kiln: wood in, coal back). Comma-separated. Worked by the station's owner, so keep this the same for everyone.");
            ChestStations.SettingChanged += delegate { SmelterState.ResetStations(); };
        }
    }
    [BepInPlugin("jalvator.smelterchests", "JALVATOR.SmelterChests", "0.1.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private Harmony _harmony;

        /// <summary>
        /// The config is bound before PatchAll, so every ModConfig entry is assigned by the time
        /// the patches are in place.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            ModConfig.Bind(Config);
            _harmony = new Harmony("jalvator.smelterchests");
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
        }

        private void Update()
        {
            // Expired requests are handled before the panel's tick, so the panel sees them already
            // removed or refunded in the same frame.
            Feeder.Tick();
            SmelterChests.UI.SmelterPanel.Tick();
        }

        /// <summary>
        /// Teardown runs from the UI inward: windows, then station bodies, pending feeder state,
        /// registered stations and the chest cache, and the patches last; the null-conditional
        /// covers an Awake that failed before the Harmony instance was made.
        /// </summary>
        private void OnDestroy()
        {
            SmelterChests.UI.SmelterPanel.DestroyAll();
            StationBody.DestroyAll();
            Feeder.Clear();
            SmelterState.UnregisterAll();
            StationChests.Clear();
            _harmony?.UnpatchSelf();
        }
    }

    internal static class Feeder
    {
        /// <summary>
        /// Bag is anywhere in the inventory; Cell is one grid position and falls back to the bag in
        /// Deliver when it no longer fits; Ground drops the ware in front of the player without a
        /// room check.
        /// </summary>
        internal enum Destination { Bag, Cell, Ground }

        /// <summary>
        /// One thing the client waits for from the owner: a give whose prefab appears in Prefabs
        /// answers it, and Token matches an OnAck.
        /// </summary>
        private sealed class Request
        {
            internal ZDOID Id;
            internal string[] Prefabs;
            internal int Amount;
            internal float Time;
            internal int Token;
            internal Destination To;
            internal Vector2i Pos;
            /// <summary>
            /// Non-null only when the ware already left the player's inventory; Tick gives it back
            /// if the request expires, and OnGive removes such a request on its first matching
            /// give.
            /// </summary>
            internal string Refund;

            internal int RefundAmount;
        }

        /// <summary>
        /// Baseline queue and fuel taken when the first add to a station was sent, plus everything
        /// sent since; Settle drops it once the station's own counts cover it.
        /// </summary>
        private sealed class SentAdds
        {
            internal ZDOID Id;
            internal int OreBase;
            internal float FuelBase;
            internal int Fuel;
            internal uint Revision;
            internal float Time;
            internal readonly List<string> Ore = new List<string>();
        }

        /// <summary>
        /// The expected change of one cell: it is applied only while the real cell still shows
        /// Before.
        /// </summary>
        private sealed class Pending
        {
            internal ZDOID Id;
            internal int Cell;
            internal string Before, After;
            internal float Time;
        }

        private static readonly List<Request> Requests = new List<Request>();
        private static readonly List<Pending> Overlay = new List<Pending>();
        /// <summary>
        /// Only one station is tracked at a time: Sent returns null for any other ZDO, and Settle
        /// discards the record when asked about a different station.
        /// </summary>
        private static SentAdds _sent;

        private static readonly string[] Real = new string[10];
        /// <summary>
        /// Starts at 1 while the requests made by Ask and Replace keep Token 0, so a nonzero token
        /// in OnAck only clears requests made by PutOre.
        /// </summary>
        private static int _nextToken = 1;

        internal static void Clear()
        {
            _sent = null;
            Requests.Clear();
            Overlay.Clear();
        }

        internal static void Tick()
        {
            // The loop runs backwards so RemoveAt does not skip the entry that slides into the
            // freed index.
            for (int i = Requests.Count - 1; i >= 0; i--)
            {
                Request request = Requests[i];
                // A request survives RequestExpiry, 15 seconds; take requests simply vanish after
                // that, and only those carrying a Refund give the ware back.
                if (Time.time - request.Time <= RequestExpiry) { continue; }
                Requests.RemoveAt(i);
                if (request.Refund != null && Player.m_localPlayer != null)
                {
                    Plugin.Log.LogWarning("No answer from the station's owner (mod missing there?) - " + request.Refund + " given back.");
                    GiveToPlayer(Player.m_localPlayer, request.Refund, request.RefundAmount, true);
                }
            }
        }

        internal static void Settle(Smelter smelter, ZDO zdo)
        {
            if (_sent == null) { return; }
            if (_sent.Id != zdo.m_uid) { _sent = null; return; }
            float age = Time.time - _sent.Time;
            // Example: OreBase 3 with 2 ore sent needs a queue of at least 5; FuelBase 4.0 with 3
            // fuel sent needs at least 6.5, as the half-unit margin allows for fuel already burnt.
            bool caught = smelter.GetQueueSize() >= _sent.OreBase + _sent.Ore.Count
                && smelter.GetFuel() >= _sent.FuelBase + _sent.Fuel - 0.5f;
            // && binds tighter than ||, so the record is dropped when caught, after 6 seconds, or
            // once the ZDO revision moved and 2 seconds passed.
            if (caught || age > GiveUpAfter || zdo.DataRevision != _sent.Revision && age > SettleAfterRevision) { _sent = null; }
        }

        private static SentAdds Sent(ZDO zdo)
        {
            return _sent != null && _sent.Id == zdo.m_uid ? _sent : null;
        }

        internal static int QueueSize(Smelter smelter, ZDO zdo)
        {
            int known = smelter.GetQueueSize();
            SentAdds sent = Sent(zdo);
            // The larger of the station's count and the expected one, so the count doesn't fall
            // back while the RPCs travel: known 3, base 3 with 2 sent gives 5.
            return sent == null ? known : Mathf.Max(known, sent.OreBase + sent.Ore.Count);
        }

        internal static float Fuel(Smelter smelter, ZDO zdo)
        {
            float known = smelter.GetFuel();
            SentAdds sent = Sent(zdo);
            return sent == null ? known : Mathf.Max(known, sent.FuelBase + sent.Fuel);
        }

        /// <summary>
        /// Fills into from the cell strings, then, if the ore cells disagree with the queue length,
        /// refills them from the queue itself.
        /// </summary>
        private static void RealCells(Smelter smelter, ZDO zdo, string[] into)
        {
            StationCells.Read(zdo, into);
            int queue = smelter.GetQueueSize();
            int ore = 0;
            foreach (string c in into) { if (StationCells.IsOre(c)) { ore++; } }
            if (ore == queue) { return; }
            int head = StationCells.Head(zdo);
            int left = 0;
            // Walks the cells from Head and wraps around, keeping the positions of ore cells but
            // writing queued ore in queue order and emptying the surplus: with 10 cells, head 8,
            // queue 2 and ore at 8, 9 and 0, cell 8 gets QueuedAt(0), cell 9 QueuedAt(1) and cell
            // 0 is cleared.
            for (int x = 0; x < into.Length; x++)
            {
                int index = (head + x) % into.Length;
                if (StationCells.IsOre(into[index])) { into[index] = left < queue ? "o:" + SmelterState.QueuedAt(zdo, left++) : ""; }
            }
            // Queued ore that found no ore cell goes into the next empty cells; a full grid stops
            // the loop and leaves it unshown.
            while (left < queue)
            {
                int index = StationCells.NextEmpty(into, head, -1);
                if (index < 0) { break; }
                into[index] = "o:" + SmelterState.QueuedAt(zdo, left++);
            }
        }

        /// <summary>
        /// into and inFlight must have the same length; inFlight marks cells shown from pending
        /// changes or sent ore that the station hasn't confirmed.
        /// </summary>
        internal static void Cells(Smelter smelter, ZDO zdo, string[] into, bool[] inFlight)
        {
            RealCells(smelter, zdo, into);
            for (int i = 0; i < into.Length; i++) { inFlight[i] = false; }
            for (int i = Overlay.Count - 1; i >= 0; i--)
            {
                Pending pending = Overlay[i];
                if (pending.Id != zdo.m_uid) { continue; }
                // An entry ends once the real cell shows its After value or after OverlayFor, 2.5
                // seconds, whichever comes first.
                if (into[pending.Cell] == pending.After || Time.time - pending.Time > OverlayFor) { Overlay.RemoveAt(i); continue; }
                if (into[pending.Cell] == pending.Before) { into[pending.Cell] = pending.After; inFlight[pending.Cell] = pending.After != ""; }
            }
            SentAdds sent = Sent(zdo);
            if (sent != null)
            {
                // known is the sent ore not yet in the queue: base 3 with 4 sent and a queue of 5
                // gives 2, so the loop starts at index 2 and places the last two prefabs sent.
                int known = sent.OreBase + sent.Ore.Count - smelter.GetQueueSize();
                int head = StationCells.Head(zdo);
                // When the queue has caught up, known is zero or less and the loop starts at
                // Ore.Count, placing nothing; a known above Ore.Count starts it at 0.
                for (int i = Mathf.Max(0, sent.Ore.Count - known); i < sent.Ore.Count; i++)
                {
                    int index = StationCells.NextEmpty(into, head, -1);
                    if (index < 0) { break; }
                    into[index] = "o:" + sent.Ore[i];
                    inFlight[index] = true;
                }
            }
        }

        // How much more ore the station takes now: the free cells, capped by the room left under its maximum.
        internal static int OreRoom(Smelter smelter, ZDO zdo)
        {
            // Fills the shared Shown buffers, so free cells already count overlay changes and ore
            // in flight; the room is then capped: 3 free cells, m_maxOre 10 and queue 8 give 2.
            Cells(smelter, zdo, Shown, ShownInFlight);
            int free = 0;
            foreach (string cell in Shown) { if (cell == "") { free++; } }
            return Mathf.Min(free, Mathf.Max(0, smelter.m_maxOre - QueueSize(smelter, zdo)));
        }

        // How much more fuel it would let in.
        internal static int FuelRoom(Smelter smelter, ZDO zdo)
        {
            float loaded = Fuel(smelter, zdo);
            // Example: m_maxFuel 20 and 17.5 loaded give max 19 and FloorToInt(1.5) + 1 = 2; at 19
            // exactly it gives 1, above 19 it gives 0.
            float max = smelter.m_maxFuel - 1f;
            return loaded > max ? 0 : Mathf.FloorToInt(max - loaded) + 1;
        }

        private static SentAdds Begin(Smelter smelter, ZDO zdo)
        {
            // Reuses the record for the same station, so consecutive adds pile onto the first
            // baseline; a different station replaces it with a fresh baseline.
            SentAdds sent = Sent(zdo) ?? (_sent = new SentAdds { Id = zdo.m_uid, OreBase = smelter.GetQueueSize(), Fuel = 0, FuelBase = smelter.GetFuel() });
            // Revision and Time are renewed on each add, so Settle's time limits count from the
            // latest send.
            sent.Revision = zdo.DataRevision;
            sent.Time = Time.time;
            return sent;
        }

        private static void Show(ZDO zdo, int cell, string before, string after)
        {
            Overlay.Add(new Pending { Id = zdo.m_uid, Cell = cell, Before = before, After = after, Time = Time.time });
        }

        // What the station takes as ore.
        internal static bool IsOre(Smelter smelter, ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && smelter.IsItemAllowed(item.m_dropPrefab.name);
        }

        internal static bool IsFuel(Smelter smelter, ItemDrop.ItemData item)
        {
            // Matches by shared item name, and m_maxFuel > 0 excludes stations that take no fuel
            // at all.
            return item != null && smelter.m_fuelItem != null && smelter.m_maxFuel > 0 && item.m_shared.m_name == smelter.m_fuelItem.m_itemData.m_shared.m_name;
        }

        // What the station makes: the output of one of its conversions.
        internal static bool IsBar(Smelter smelter, ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) { return false; }
            foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
            {
                // Compares the conversion's output object name with the item's drop prefab name.
                if (conversion.m_to != null && conversion.m_to.gameObject.name == item.m_dropPrefab.name) { return true; }
            }
            return false;
        }

        private static string PrefabOf(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab.name;
        }

        // Ore goes in as one RPC_AddOre each; what was sent is remembered until the station's own count shows it.
        internal static int AddOre(Smelter smelter, Player player, Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            ZDO zdo = SmelterState.Zdo(smelter);
            if (zdo == null || !IsOre(smelter, item)) { return 0; }
            // The amount is capped by the request, the stack and the room, in that single Min.
            int moved = Mathf.Min(new[] { amount, item.m_stack, OreRoom(smelter, zdo) });
            if (moved <= 0) { player.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return 0; }
            // Prefab, name, icon and the cheated flag are read before RemoveItem, which may shrink
            // or remove the stack.
            string prefab = PrefabOf(item);
            string name = item.m_shared.m_name;
            Sprite icon = item.GetIcon();
            bool cheated = item.m_cheated;
            inventory.RemoveItem(item, moved);
            SentAdds sent = Begin(smelter, zdo);
            // One RPC per unit, each recorded in Ore so Cells can show it before the owner's queue
            // holds it.
            for (int i = 0; i < moved; i++)
            {
                sent.Ore.Add(prefab);
                smelter.m_nview.InvokeRPC("RPC_AddOre", prefab, cheated);
            }
            player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + name, moved, icon);
            AddAnimation(smelter);
            return moved;
        }

        private static void AddAnimation(Smelter smelter)
        {
            smelter.m_addedOreTime = Time.time;
            // The added-ore time is stamped always; the animation starts only on stations with a
            // positive animation duration.
            if (smelter.m_addOreAnimationDuration > 0f) { smelter.SetAnimation(true); }
        }

        // Fuel goes in as one RPC_AddFuel each, counted like the ore.
        internal static int AddFuel(Smelter smelter, Player player, Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            ZDO zdo = SmelterState.Zdo(smelter);
            if (zdo == null || !IsFuel(smelter, item)) { return 0; }
            int moved = Mathf.Min(new[] { amount, item.m_stack, FuelRoom(smelter, zdo) });
            if (moved <= 0) { player.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return 0; }
            string name = item.m_shared.m_name;
            Sprite icon = item.GetIcon();
            inventory.RemoveItem(item, moved);
            SentAdds sent = Begin(smelter, zdo);
            for (int i = 0; i < moved; i++)
            {
                sent.Fuel++;
                smelter.m_nview.InvokeRPC("RPC_AddFuel");
            }
            player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + name, moved, icon);
            return moved;
        }

        // One ware into a given cell: the overlay shows it there until the owner answers, and an
        // unanswered request gives the ware back.
        internal static bool PutOre(Smelter smelter, Player player, Inventory inventory, ItemDrop.ItemData item, int cell)
        {
            ZDO zdo = SmelterState.Zdo(smelter);
            if (zdo == null || !IsOre(smelter, item) || OreRoom(smelter, zdo) <= 0) { return false; }
            string prefab = PrefabOf(item);
            inventory.RemoveItem(item, 1);
            int token = _nextToken++;
            // Prefabs is empty, so no give ever answers this request; only OnAck with its token or
            // expiry with a refund ends it.
            Requests.Add(new Request { Id = zdo.m_uid, Prefabs = new string[0], Amount = 1, Time = Time.time, Token = token, Refund = prefab, RefundAmount = 1 });
            // The overlay shows the empty cell becoming this ore until the real cell agrees or 2.5
            // seconds pass.
            Show(zdo, cell, "", "o:" + prefab);
            SmelterState.RequestPutOre(smelter, cell, prefab, token);
            AddAnimation(smelter);
            return true;
        }

        // A ware onto a cell that holds another ore: the old ore comes back to the ware's slot or the bag.
        internal static bool Replace(Smelter smelter, Player player, Inventory inventory, ItemDrop.ItemData item, int cell, string old)
        {
            ZDO zdo = SmelterState.Zdo(smelter);
            GameObject oldPrefab = ObjectDB.instance != null && !string.IsNullOrEmpty(old) ? ObjectDB.instance.GetItemPrefab(old) : null;
            // Fails on an unknown old prefab or when the new ore is the same as the old one,
            // before anything leaves the inventory.
            if (zdo == null || oldPrefab == null || !IsOre(smelter, item) || PrefabOf(item) == old) { return false; }
            string prefab = PrefabOf(item);
            // A single item from the player's own inventory frees its slot, so the old ore can
            // return to that cell without a room check; otherwise the bag must take one old ore.
            bool stays = item.m_stack == 1 && inventory == player.GetInventory();
            Vector2i pos = item.m_gridPos;
            if (!stays && !player.GetInventory().CanAddItem(oldPrefab, 1)) { player.Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
            inventory.RemoveItem(item, 1);
            // Prefabs holds both ores, so a give of either answers it, and the Refund means the
            // first matching give removes it whatever the amount.
            Requests.Add(new Request { Id = zdo.m_uid, Prefabs = new[] { old, prefab }, Amount = 1, Time = Time.time, Refund = prefab, RefundAmount = 1, To = stays ? Destination.Cell : Destination.Bag, Pos = pos });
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
            if (zdo == null || prefab == null || !Ask(smelter, player, prefab, amount, to, pos)) { return; }
            int after = StationCells.CountOf(content) - amount;
            // Bar cells keep their key with the count left, 5 taken by 2 showing 3; every other
            // cell, or a bar taken whole, shows empty.
            Show(zdo, cell, content, StationCells.IsBar(content) && after > 0 ? key + ":" + after : "");
            SmelterState.RequestTake(smelter, cell, key, amount);
        }

        internal static void TakeAll(Smelter smelter, Player player, string key, int amount, Destination to, Vector2i pos)
        {
            string prefab = StationCells.PrefabOf(key);
            if (prefab != null && amount > 0 && Ask(smelter, player, prefab, amount, to, pos))
            {
                SmelterState.RequestTakeAll(smelter, key, amount);
            }
        }

        internal static void TakeFuel(Smelter smelter, Player player, int amount, Destination to, Vector2i pos)
        {
            if (smelter.m_fuelItem != null && Ask(smelter, player, smelter.m_fuelItem.gameObject.name, amount, to, pos))
            {
                SmelterState.RequestTakeFuel(smelter, amount);
            }
        }

        // The shared guard of the taking side: a known prefab, the room checked for a bag, then the
        // request with its destination remembered.
        private static bool Ask(Smelter smelter, Player player, string prefab, int amount, Destination to, Vector2i pos)
        {
            ZDO zdo = SmelterState.Zdo(smelter);
            GameObject drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (zdo == null || drop == null || amount <= 0) { return false; }
            // Only deliveries into the inventory need room; Ground ones are dropped however many
            // there are.
            if (to != Destination.Ground && !player.GetInventory().CanAddItem(drop, amount))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noroom");
                return false;
            }
            Requests.Add(new Request { Id = zdo.m_uid, Prefabs = new[] { prefab }, Amount = amount, Time = Time.time, To = to, Pos = pos });
            return true;
        }

        // A give the owner did: matching requests are answered newest first, each delivered where it asked.
        internal static void OnGive(Smelter smelter, string prefab, int amount)
        {
            ZDO zdo = SmelterState.Zdo(smelter);
            Player player = Player.m_localPlayer;
            if (zdo == null || player == null || amount <= 0) { return; }
            int left = amount;
            // Newest requests are answered first and a give is split across several: give 4
            // against an older request of 3 and a newer one of 2 fills the newer and leaves the
            // older with 1 owed; any amount no request matches delivers nothing.
            for (int i = Requests.Count - 1; i >= 0 && left > 0; i--)
            {
                Request request = Requests[i];
                if (request.Id != zdo.m_uid || Array.IndexOf(request.Prefabs, prefab) < 0) { continue; }
                int taken = Mathf.Min(left, request.Amount);
                left -= taken;
                request.Amount -= taken;
                if (request.Amount <= 0 || request.Refund != null) { Requests.RemoveAt(i); }
                Deliver(player, prefab, taken, request.To, request.Pos);
            }
        }

        // Bag, an inventory cell, or the ground.
        private static void Deliver(Player player, string prefab, int amount, Destination to, Vector2i pos)
        {
            if (amount <= 0) { return; }
            if (to == Destination.Ground)
            {
                Transform land = player.transform;
                // Lands one unit in front of the player and one unit up.
                StationStore.DropAt(land.position + land.forward + Vector3.up, prefab, amount);
                return;
            }
            // A Cell delivery that no longer fits its slot falls back to the bag and then the
            // ground through GiveToPlayer.
            if (to == Destination.Cell && PlaceAt(player.GetInventory(), prefab, amount, pos)) { return; }
            GiveToPlayer(player, prefab, amount, false);
        }

        // A stack into a cell of the inventory, when it still fits.
        private static bool PlaceAt(Inventory inventory, string prefab, int amount, Vector2i pos)
        {
            GameObject drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop grid = drop != null ? drop.GetComponent<ItemDrop>() : null;
            if (grid == null || pos.x < 0 || pos.y < 0 || pos.x >= inventory.GetWidth() || pos.y >= inventory.GetHeight()) { return false; }
            ItemDrop.ItemData occupant = inventory.GetItemAt(pos.x, pos.y);
            int maxStack = grid.m_itemData.m_shared.m_maxStackSize;
            // The slot must be empty, or hold the same prefab with room under its maximum stack
            // for the whole amount.
            if (occupant != null && (occupant.m_dropPrefab == null || occupant.m_dropPrefab.name != prefab || occupant.m_stack + amount > maxStack)) { return false; }
            // A clone of the prefab's item data is given the drop prefab, the stack and the
            // current world level before it goes into the slot.
            ItemDrop.ItemData data = grid.m_itemData.Clone();
            data.m_dropPrefab = drop;
            data.m_stack = amount;
            data.m_worldLevel = (byte)Game.m_worldLevel;
            return inventory.AddItem(data, amount, pos.x, pos.y, false);
        }

        internal static void OnAck(int token)
        {
            for (int i = Requests.Count - 1; i >= 0; i--)
            {
                if (Requests[i].Token == token) { Requests.RemoveAt(i); }
            }
        }

        // What does not fit in the inventory drops at the player's feet.
        internal static void GiveToPlayer(Player player, string prefab, int granted, bool message = true)
        {
            GameObject drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop grid = drop != null ? drop.GetComponent<ItemDrop>() : null;
            if (grid == null || granted <= 0) { return; }
            Inventory inventory = player.GetInventory();
            // Room is checked before adding; when either fails, the whole amount drops in front of
            // the player and the message is forced on.
            if (!inventory.CanAddItem(drop, granted) || !inventory.AddItem(drop, granted))
            {
                Transform land = player.transform;
                StationStore.DropAt(land.position + land.forward + Vector3.up, prefab, granted);
                message = true;
            }
            if (message) { player.Message(MessageHud.MessageType.TopLeft, grid.m_itemData.m_shared.m_name, granted, grid.m_itemData.GetIcon()); }
        }

        /// <summary>
        /// Times in seconds against Time.time: overlay life, settling after a revision change, the
        /// hard settle limit, and request expiry.
        /// </summary>
        private const float OverlayFor = 2.5f;
        private const float SettleAfterRevision = 2f;
        private const float GiveUpAfter = 6f;
        private const float RequestExpiry = 15f;

        /// <summary>
        /// Scratch buffers of ten cells shared by OreRoom, so two calls can't use them at the same
        /// time.
        /// </summary>
        private static readonly string[] Shown = new string[10];
        private static readonly bool[] ShownInFlight = new bool[10];
    }
}
