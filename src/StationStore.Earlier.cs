using UnityEngine;

namespace JALVATOR.SmelterChests;

// The smelter's output for a station under the Chests builder: the finished product goes
// chest first; when the chests cannot take it and the station keeps bars, what the bar keeps
// stays inside and the rest is dropped at the output point.
internal static class StationStore
{
    // Unfinished smelt time, kept per ore on the one smelter.
    private const string SavedPrefix = "jalvator.smelterwindow.saved.";

    /// <summary>
    /// Disposes of one smelted stack that has finished: it goes to the station's chests first.
    /// When the chests cannot take it and the bar is meant to keep bars, the bar keeps what it can
    /// and the rest is dropped at the output point.
    /// </summary>
    internal static bool KeepProduct(Smelter smelter, string ore, int stack)
    {
        ZDO zdo = SmelterState.Zdo(smelter);
        // A non-owner, an empty stack or a smelter without chests leaves the product to the game;
        // every false return first calls ForgetSmelted.
        if (zdo == null || stack <= 0 || !smelter.m_nview.IsOwner() || !SmelterState.TakesChests(smelter))
        {
            StationCells.ForgetSmelted();
            return false;
        }
        Smelter.ItemConversion conv = smelter.GetItemConversion(ore);
        if (conv == null || conv.m_to == null) { StationCells.ForgetSmelted(); return false; }
        string product = conv.m_to.gameObject.name;

        // Counts what is still to be dropped; it is zero once the chests take the whole stack.
        int left = stack;
        if (StationChests.StoreProduct(smelter, product, stack))
        {
            left = 0;
            StationCells.ForgetSmelted();
        }
        else if (SmelterState.IsHandled(smelter) && SmelterState.Keep(zdo))
        {
            // The chests could not take it: the bar keeps what it can, the rest is dropped.
            left -= StationCells.KeepBar(zdo, product, stack);
        }
        else { StationCells.ForgetSmelted(); return false; }
        // The produce effect plays once per finished stack, wherever the bars end up.
        smelter.m_produceEffects.Create(
            smelter.transform.position, smelter.transform.rotation, null, 1f);
        // Example: for a stack of 5 where the bar keeps 3, 2 are dropped. With no output point,
        // the smelter's own position is used.
        if (left > 0)
            DropAt((smelter.m_outputPoint != null ? smelter.m_outputPoint : smelter.transform).position, product, left);
        return true;
    }

    /// <summary>
    /// For a smelter that spawns stacks: stores one product in the station's chests instead.
    /// Returns false when the chests cannot take it.
    /// </summary>
    internal static bool StoreStacked(Smelter smelter, string ore)
    {
        if (!smelter.m_spawnStack || smelter.m_nview == null || !smelter.m_nview.IsValid()
            || !smelter.m_nview.IsOwner() || !SmelterState.TakesChests(smelter)) return false;
        Smelter.ItemConversion conv = smelter.GetItemConversion(ore);
        if (conv == null || conv.m_to == null
            || !StationChests.StoreProduct(smelter, conv.m_to.gameObject.name, 1)) return false;
        smelter.m_produceEffects.Create(smelter.transform.position, smelter.transform.rotation, null, 1f);
        return true;
    }

    internal static void DropAt(Vector3 at, string prefab, int count = 1)
    {
        GameObject obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            Plugin.Log.LogWarning($"{prefab} x{count} has no item prefab - not dropped.");
            return;
        }
        // At least 1, so a zero max stack cannot loop forever. Example: 120 bars with a max of 50
        // spawn stacks of 50, 50 and 20.
        int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        for (int left = count; left > 0; )
        {
            // Each stack lands within 0.3 of the point with a random turn, so the stacks spread
            // out.
            GameObject spawn = Object.Instantiate(obj, at + Random.insideUnitSphere * 0.3f,
                                                  Quaternion.Euler(0f, Random.Range(0, 360), 0f));
            ItemDrop spawnedDrop = spawn.GetComponent<ItemDrop>();
            ItemDrop.OnCreateNew(spawnedDrop, false);
            spawnedDrop.SetStack(Mathf.Min(left, maxStack));
            left -= maxStack;
        }
    }

    /// <summary>The saved time is kept under this ore's name.</summary>
    private static int SavedKey(string prefab) => StringExtensionMethods.GetStableHashCode(SavedPrefix + prefab);

    /// <summary>Banks `seconds` of unfinished smelt time against the ore being displaced.</summary>
    internal static void SaveProgress(ZDO zdo, string prefab, float seconds)
    {
        // Repeated calls for the same ore add up.
        if (string.IsNullOrEmpty(prefab) || seconds <= 0f) return;
        int key = SavedKey(prefab);
        zdo.Set(key, zdo.GetFloat(key, 0f) + seconds);
    }

    /// <summary>The smelt time banked for this ore, without taking it.</summary>
    internal static float SavedProgress(ZDO zdo, string prefab) =>
        string.IsNullOrEmpty(prefab) ? 0f : zdo.GetFloat(SavedKey(prefab), 0f);

    /// <summary>
    /// Puts the banked time back on the ore at the head of the queue. The restored time stays just
    /// under what a full smelt needs, so the ore finishes promptly rather than instantly; the rest
    /// stays banked.
    /// </summary>
    internal static void ApplySaved(Smelter smelter, ZDO zdo)
    {
        // Only a piece just put on, with the timer free — never one mid-bake.
        if (smelter.GetQueueSize() <= 0 || smelter.GetBakeTimer() > 0f || smelter.m_secPerProduct <= 0f)
            return;
        string prefab = SmelterState.QueuedAt(zdo, 0);
        float banked = SavedProgress(zdo, prefab);
        if (banked <= 0f) return;

        // Example: with 30 s per product and 50 s banked, the timer is set to 29.7 s and 20.3 s
        // stays banked for the next ore of that name.
        float head = Mathf.Min(banked, smelter.m_secPerProduct * 0.99f);
        smelter.SetBakeTimer(head);
        zdo.Set(SavedKey(prefab), banked - head);
    }
}
