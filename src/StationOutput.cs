/*
 * Keeps finished bars inside a station as a prefab name plus a count in two synced keys, and reads
 * or edits the station's input queue, which is stored as numbered "item" entries plus a queued
 * count. Add refuses a second prefab while any bars are kept, so only one kind is kept at a time.
 * Take, MoveInto and Drop reduce the kept bars through Set, which clears the prefab once the count
 * reaches zero. Shown and Take fall back to the game's waiting spawn amount and ore when nothing
 * is kept. TakeInput removes entries and then rewrites the whole queue.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.SmelterChests
{
    // Bars a station keeps inside while the keep-bars toggle is on, stored in the station's synced data,
    // and the station's input queue.
    internal static class StationOutput
    {
        internal static bool Compact(global::Smelter smelter) => SmelterState.IsChestOnly(smelter);

        // How many bars are kept, and of which prefab.
        internal static int Kept(ZDO zdo, out string prefab)
        {
            // The prefab is read only when the count is positive, and an empty prefab forces 0, so
            // a stray count without a prefab reads as nothing kept.
            var count = zdo.GetInt(CountKey, 0);
            prefab = count > 0 ? zdo.GetString(PrefabKey) : "";
            return string.IsNullOrEmpty(prefab) ? 0 : count;
        }

        // What the row shows: the kept bars, or else what is waiting at the output.
        internal static int Shown(global::Smelter smelter, ZDO zdo, out string prefab)
        {
            var kept = Kept(zdo, out prefab);
            if (kept > 0) return kept;

            // The game's waiting output is an ore name plus an amount; the ore is converted to its
            // product prefab, so an ore with no conversion shows 0 and "".
            var count = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
            var ore = zdo.GetString(ZDOVars.s_spawnOre);
            var item = count > 0 && ore.Length > 0 ? smelter.GetItemConversion(ore) : null;
            prefab = item != null && item.m_to != null ? item.m_to.gameObject.name : "";
            return prefab.Length > 0 ? count : 0;
        }

        /// <summary>
        /// Returns the count added, or 0 when a different prefab is already kept, which lets the
        /// caller fall back to another delivery.
        /// </summary>
        internal static int Add(ZDO zdo, string prefab, int count)
        {
            int old = Kept(zdo, out var current);
            // Example: with 5 bars of one prefab kept, adding a different prefab returns 0 and
            // leaves the data unchanged.
            if (old > 0 && current != prefab) return 0;

            zdo.Set(PrefabKey, prefab);
            zdo.Set(CountKey, old + count);
            return count;
        }

        internal static int Take(global::Smelter smelter, ZDO zdo, int amount, out string prefab)
        {
            int kept = Kept(zdo, out prefab);
            if (kept > 0)
            {
                // Example: with 7 kept and 10 asked for, 7 are taken, and Set writes 0 and clears
                // the prefab.
                int taken = Mathf.Min(kept, amount);
                Set(zdo, prefab, kept - taken);
                return taken;
            }

            // Kept is 0 here, so Shown reports the waiting output and sets prefab to its product.
            int shown = Shown(smelter, zdo, out prefab);
            if (shown <= 0 || prefab.Length == 0) return 0;

            // Otherwise take from what is waiting to be spawned at the output.
            int pulled = Mathf.Min(shown, amount);
            zdo.Set(ZDOVars.s_spawnAmount, shown - pulled);
            // Clearing the ore once the amount reaches zero makes Shown report nothing afterwards.
            if (shown - pulled <= 0) zdo.Set(ZDOVars.s_spawnOre, "");
            return pulled;
        }

        private static void Set(ZDO zdo, string prefab, int count)
        {
            // The count is clamped at zero, and the prefab is blanked at zero so that Kept reads
            // empty and Add accepts any prefab again.
            zdo.Set(CountKey, Mathf.Max(0, count));
            zdo.Set(PrefabKey, count > 0 ? prefab : "");
        }

        internal static void MoveInto(ZDO zdo, Inventory inventory)
        {
            int count = Kept(zdo, out var prefab);
            // Nothing moves when the prefab is unknown to ObjectDB or ObjectDB does not exist yet.
            var item = count > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (item == null || inventory == null) return;

            // Bars are added one at a time until all have moved or the inventory refuses; example:
            // 30 kept with room for 20 leaves 10 kept.
            int moved = 0;
            while (moved < count && inventory.CanAddItem(item, 1) && inventory.AddItem(item, 1)) moved++;
            if (moved > 0) Set(zdo, prefab, count - moved);
        }

        // Drops the kept bars at the station's output point.
        internal static void Drop(global::Smelter smelter, ZDO zdo)
        {
            int count = Kept(zdo, out var prefab);
            if (count <= 0) return;

            // Falls back to the station's own position when no output point is set.
            Transform at = smelter.m_outputPoint != null ? smelter.m_outputPoint : smelter.transform;
            StationStore.DropAt(at.position, prefab, count);
            Set(zdo, prefab, 0);
        }

        // The prefab at the front of the station's queue, or null when it is empty.
        internal static string Loaded(ZDO zdo)
        {
            // Index 0 is the front of the queue; an empty name there also yields null.
            int queued = zdo.GetInt(ZDOVars.s_queued, 0);
            string prefab = queued > 0 ? SmelterState.QueuedAt(zdo, 0) : "";
            return string.IsNullOrEmpty(prefab) ? null : prefab;
        }

        internal static int Queued(ZDO zdo, string prefab)
        {
            int count = zdo.GetInt(ZDOVars.s_queued, 0);
            int amount = 0;
            // Counts every matching entry in the whole queue, not only the front one.
            for (int i = 0; i < count; i++) if (SmelterState.QueuedAt(zdo, i) == prefab) amount++;
            return amount;
        }

        private static readonly int PrefabKey = "jalvator.smelterwindow.outprefab".GetStableHashCode();
        private static readonly int CountKey = "jalvator.smelterwindow.outcount".GetStableHashCode();

        // Takes queued items of one prefab back out of the station's queue.
        internal static int TakeInput(global::Smelter smelter, ZDO zdo, string prefab, int amount)
        {
            int count = zdo.GetInt(ZDOVars.s_queued, 0);
            var queue = new List<string>(count);
            // Copies the synced entries into a list so that removals can shift the later items
            // down.
            for (int i = 0; i < count; i++) queue.Add(SmelterState.QueuedAt(zdo, i));

            int taken = 0;
            // Newest first: the slot being baked (index 0) only goes once nothing else of the prefab is left,
            // and taking it resets the bake timer.
            for (int i = queue.Count - 1; i >= 0 && taken < amount; i--)
            {
                if (queue[i] != prefab) continue;
                if (i == 0) smelter.SetBakeTimer(0f);
                queue.RemoveAt(i);
                taken++;
            }
            // Nothing is written back when no entry matched.
            if (taken == 0) return 0;

            // Removed slots close up into consecutive entries, and freed tail slots are blanked;
            // example: queue A,B,A taking one A removes index 2, leaving item0=A, item1=B,
            // item2="" and queued=2.
            for (int i = 0; i < queue.Count; i++) zdo.Set("item" + i, queue[i]);
            for (int i = queue.Count; i < count; i++) zdo.Set("item" + i, "");
            zdo.Set(ZDOVars.s_queued, queue.Count);
            return taken;
        }
    }
}
