/*
 * Delivers a station's finished product and keeps baking progress per prefab. KeepProduct tries,
 * in order, the chests, per-cell keeping through StationCells, and the kept-bars store in
 * StationOutput, then drops any remainder at the output point; it returns false when it did not
 * take the stack. StoreStacked tries only the chests, for one product of a stacking station.
 * DropAt spawns ground drops split by the item's max stack size. SaveProgress adds baked seconds
 * under a per-prefab key, and ApplySaved moves them back into the bake timer when that prefab is
 * at the front of the queue.
 */
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.SmelterChests
{
    // Delivery of a station's product into its chests, its kept bars or onto the ground, and the saved
    // baking progress per prefab.
    internal static class StationStore
    {
        // Stores a finished stack in the chests, or keeps it inside while the keep-bars toggle is on; what
        // cannot be kept is dropped at the output point.
        internal static bool KeepProduct(global::Smelter smelter, string ore, int stack)
        {
            var zdo = SmelterState.Zdo(smelter);
            // Only the owner of a chest-taking station with synced data handles a positive stack;
            // every path that returns false calls ForgetSmelted first.
            if (zdo == null || stack <= 0 || !smelter.m_nview.IsOwner() || !SmelterState.TakesChests(smelter))
            {
                StationCells.ForgetSmelted();
                return false;
            }

            // The ore name is converted to the product prefab; an ore with no conversion is not
            // handled.
            var item = smelter.GetItemConversion(ore);
            if (item == null || item.m_to == null)
            {
                StationCells.ForgetSmelted();
                return false;
            }

            string prefab = item.m_to.gameObject.name;
            int remaining = stack;

            if (StationChests.StoreProduct(smelter, prefab, stack))
            {
                remaining = 0;
                StationCells.ForgetSmelted();
            }
            else if (SmelterState.HasCells(smelter) && SmelterState.Keep(zdo))
            {
                // KeepBar returns how many it kept, and the rest is dropped below; example: a
                // stack of 5 with 3 kept drops 2.
                remaining -= StationCells.KeepBar(zdo, prefab, stack);
            }
            else if (SmelterState.IsHandled(smelter) && SmelterState.Keep(zdo) && StationOutput.Add(zdo, prefab, stack) > 0)
            {
                // Add returns either the whole count or 0, so success here means the full stack is
                // kept.
                StationCells.ForgetSmelted();
                remaining = 0;
            }
            else
            {
                StationCells.ForgetSmelted();
                return false;
            }

            // Produce effects play on every handled path, including a partial keep.
            smelter.m_produceEffects.Create(smelter.transform.position, smelter.transform.rotation);
            if (remaining > 0)
            {
                Transform at = smelter.m_outputPoint != null ? smelter.m_outputPoint : smelter.transform;
                DropAt(at.position, prefab, remaining);
            }

            return true;
        }

        // Stores a single product of a stacking station in its chests.
        internal static bool StoreStacked(global::Smelter smelter, string ore)
        {
            // Handles only the owner of a valid network view on a stacking station that takes
            // chests.
            if (!smelter.m_spawnStack || smelter.m_nview == null || !smelter.m_nview.IsValid() ||
                !smelter.m_nview.IsOwner() || !SmelterState.TakesChests(smelter))
            {
                return false;
            }

            var item = smelter.GetItemConversion(ore);
            if (item == null || item.m_to == null ||
                !StationChests.StoreProduct(smelter, item.m_to.gameObject.name, 1))
            {
                return false;
            }

            smelter.m_produceEffects.Create(smelter.transform.position, smelter.transform.rotation);
            return true;
        }

        internal static void DropAt(Vector3 at, string prefab, int count = 1)
        {
            // When the prefab or its ItemDrop is missing, a warning is logged and nothing is
            // dropped.
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null) { Plugin.Log.LogWarning($"{prefab} x{count} has no item prefab - not dropped."); return; }

            // At least 1, so the loop ends even if the item reports a max stack of 0.
            int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            // Splits the count into full stacks; example: 25 with a max stack of 10 drops 10, 10
            // and 5.
            for (int remaining = count; remaining > 0;)
            {
                // Each drop is scattered within 0.3 units of the point and given a random yaw.
                var created = Object.Instantiate(item, at + Random.insideUnitSphere * 0.3f,
                    Quaternion.Euler(0f, Random.Range(0, 360), 0f)).GetComponent<ItemDrop>();
                ItemDrop.OnCreateNew(created);
                created.SetStack(Mathf.Min(remaining, stack));
                remaining -= stack;
            }
        }

        /// <summary>
        /// Each prefab gets its own synced float key: the prefix followed by the prefab name.
        /// </summary>
        private static int SavedKey(string prefab) => (SavedPrefix + prefab).GetStableHashCode();

        // Seconds of baking saved per prefab, resumed when that prefab is baked again.
        internal static void SaveProgress(ZDO zdo, string prefab, float seconds)
        {
            // Empty prefabs and non-positive seconds are ignored.
            if (string.IsNullOrEmpty(prefab) || seconds <= 0f) return;
            int key = SavedKey(prefab);
            // Adds to any time already saved for this prefab instead of replacing it.
            zdo.Set(key, zdo.GetFloat(key) + seconds);
        }

        internal static float SavedProgress(ZDO zdo, string prefab) =>
            string.IsNullOrEmpty(prefab) ? 0f : zdo.GetFloat(SavedKey(prefab));

        internal static void ApplySaved(global::Smelter smelter, ZDO zdo)
        {
            // Applies only to a non-empty queue whose timer is still at zero, on a station with a
            // positive time per product.
            if (smelter.GetQueueSize() <= 0 || smelter.GetBakeTimer() > 0f || smelter.m_secPerProduct <= 0f) return;

            string prefab = SmelterState.QueuedAt(zdo, 0);
            float saved = SavedProgress(zdo, prefab);
            if (saved <= 0f) return;

            // The resumed time is capped at 99% so it stays below a full product; example: 30 s
            // per product and 50 saved resumes at 29.7, leaving 20.3 saved.
            float resume = Mathf.Min(saved, smelter.m_secPerProduct * 0.99f);
            smelter.SetBakeTimer(resume);
            zdo.Set(SavedKey(prefab), saved - resume);
        }

        private const string SavedPrefix = "jalvator.smelterwindow.saved.";
    }
}
