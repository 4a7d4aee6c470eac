/*
 * Stores a station's ten ore and bar cells as one comma-joined ZDO string. A cell holds "o:" plus
 * a prefab for ore, "b:" plus a prefab and a count for bars, or "" when empty. Walking the ring
 * from the head index, the ore cells mirror the smelter's item queue. Reconcile rebuilds the cells
 * when they drift from that queue. Each edit ends in Commit, which rewrites the queue from the
 * cells and saves progress when the front ore changes. TargetCell and _smeltedCell pass a cell
 * choice between separate calls, around RPC_AddOre and from BeforeRemoveFront to KeepBar.
 */
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.SmelterChests;

internal static class StationCells
{
    /// <summary>
    /// Equals SmelterState.OreCells.
    /// </summary>
    internal const int Count = 10;
    private static readonly int CellsKey = "jalvator.smelterwindow.cells".GetStableHashCode();
    private static readonly int HeadKey = "jalvator.smelterwindow.head".GetStableHashCode();
    private static readonly int OldBarsKey = "jalvator.smelterwindow.bars".GetStableHashCode();
    private static readonly int OldOutputKey = "jalvator.smelterwindow.output".GetStableHashCode();
    /// <summary>
    /// One buffer is shared by every method. A nested call such as Reconcile overwrites it, which
    /// is why callers Read again after it.
    /// </summary>
    private static readonly string[] Scratch = new string[Count];
    /// <summary>
    /// -1 means no preferred cell. OnPutOre sets it only around one add.
    /// </summary>
    internal static int TargetCell = -1;
    /// <summary>
    /// The cell freed by the last smelted ore. BeforeRemoveFront sets it, and KeepBar or
    /// ForgetSmelted clears it.
    /// </summary>
    private static int _smeltedCell = -1;

    internal static bool IsOre(string cell) { return cell != null && cell.StartsWith("o:"); }
    internal static bool IsBar(string cell) { return cell != null && cell.StartsWith("b:"); }

    internal static string Key(string cell)
    {
        // Ore cells are their own key. A bar key drops the count, so "b:Copper:3" gives
        // "b:Copper", and any other cell gives "".
        if (IsOre(cell)) return cell;
        if (!IsBar(cell)) return "";
        int sep = cell.LastIndexOf(':');
        return sep > 1 ? cell.Substring(0, sep) : cell;
    }

    internal static string PrefabOf(string cell)
    {
        string key = Key(cell);
        // Strips the two-character tag: "o:Tin" gives "Tin", while an empty cell gives null.
        return key.Length > 2 ? key.Substring(2) : null;
    }

    internal static int CountOf(string cell)
    {
        if (IsOre(cell)) return 1;
        if (!IsBar(cell)) return 0;
        int sep = cell.LastIndexOf(':');
        int n;
        // A bar with a missing or unreadable count counts as 1.
        return sep > 1 && int.TryParse(cell.Substring(sep + 1), out n) ? n : 1;
    }

    /// <summary>
    /// A zero or negative count gives "", so emptying a stack frees its cell.
    /// </summary>
    private static string Bar(string prefab, int count) { return count > 0 ? "b:" + prefab + ":" + count : ""; }

    internal static void Read(ZDO zdo, string[] into)
    {
        // All ten cells are always filled: missing entries become "" and extra entries are
        // ignored.
        for (int i = 0; i < Count; i++) into[i] = "";
        string raw = zdo.GetString(CellsKey, "");
        if (string.IsNullOrEmpty(raw)) return;
        string[] parts = raw.Split(',');
        for (int i = 0; i < Count && i < parts.Length; i++) into[i] = parts[i];
    }

    private static void Write(ZDO zdo, string[] cells) { zdo.Set(CellsKey, string.Join(",", cells)); }

    internal static int Bars(ZDO zdo)
    {
        Read(zdo, Scratch);
        int n = 0;
        foreach (string c in Scratch) if (IsBar(c)) n++;
        return n;
    }

    /// <summary>
    /// The head is clamped to 0..9.
    /// </summary>
    internal static int Head(ZDO zdo) { return Mathf.Clamp(zdo.GetInt(HeadKey, 0), 0, Count - 1); }
    /// <summary>
    /// Ring index. For example, head 8 with k 3 gives cell 1.
    /// </summary>
    private static int At(int head, int k) { return (head + k) % Count; }

    /// <summary>
    /// Walks the ring from the head, skips bars and empty cells, and returns the first ore cell, or
    /// -1 when there is none.
    /// </summary>
    internal static int FrontCell(string[] cells, int head)
    {
        for (int k = 0; k < Count; k++)
        {
            int index = At(head, k);
            if (IsOre(cells[index])) return index;
        }
        return -1;
    }

    internal static int NextEmpty(string[] cells, int head, int preferred)
    {
        // Uses the preferred cell if it is empty. Otherwise it searches after the last ore in ring
        // order.
        if (preferred >= 0 && preferred < Count && cells[preferred] == "") return preferred;
        int tail = -1;
        // tail is the ring offset of the last ore, or -1 with no ore, so the search then starts at
        // the head. For example, head 2 with ore at offsets 0 and 1 checks cell 4 first.
        for (int k = 0; k < Count; k++) if (IsOre(cells[At(head, k)])) tail = k;
        for (int step = 1; step <= Count; step++)
        {
            int index = At(head, tail + step);
            if (cells[index] == "") return index;
        }
        return -1;
    }

    private static int FirstEmpty(string[] cells, int preferred)
    {
        if (preferred >= 0 && preferred < Count && cells[preferred] == "") return preferred;
        for (int i = 0; i < Count; i++) if (cells[i] == "") return i;
        return -1;
    }

    internal static void Reconcile(Smelter smelter, ZDO zdo)
    {
        Read(zdo, Scratch);
        bool dirty = MigrateOld(zdo, Scratch);
        int head = Head(zdo), queued = smelter.GetQueueSize(), ore = 0; bool unchanged = true;
        for (int i = 0; i < Count; i++)
        {
            int index = At(head, i);
            if (!IsOre(Scratch[index])) continue;
            // Each ore cell, in ring order, must match the queue entry at the same position.
            unchanged &= ore < queued && PrefabOf(Scratch[index]) == SmelterState.QueuedAt(zdo, ore);
            ore++;
        }
        // When nothing differs, a write happens only if old data was migrated.
        if (unchanged && ore == queued) { if (dirty) Write(zdo, Scratch); return; }
        ore = 0;
        for (int i = 0; i < Count; i++)
        {
            int index = At(head, i);
            // Existing ore cells take the queue entries in order, and surplus ore cells are
            // cleared. Remaining entries fill the next free cells and stop when none are left.
            if (IsOre(Scratch[index])) Scratch[index] = ore < queued ? "o:" + SmelterState.QueuedAt(zdo, ore++) : "";
        }
        while (ore < queued)
        {
            int index = NextEmpty(Scratch, head, -1); if (index < 0) break;
            Scratch[index] = "o:" + SmelterState.QueuedAt(zdo, ore++);
        }
        Write(zdo, Scratch);
    }

    // Save compatibility: older saves kept bars in separate ZDO strings.
    private static bool MigrateOld(ZDO zdo, string[] cells)
    {
        bool found = false;
        foreach (int key in new[] { OldBarsKey, OldOutputKey })
        {
            // Entries are "prefab:count" or a bare prefab, which counts as 1. The old key is
            // cleared so migration runs once.
            string raw = zdo.GetString(key, ""); if (string.IsNullOrEmpty(raw)) continue;
            foreach (string entry in raw.Split(new[] { ',', ';' }))
            {
                int sep = entry.LastIndexOf(':'); string prefab = sep > 0 ? entry.Substring(0, sep) : entry;
                int n; int count = sep > 0 && int.TryParse(entry.Substring(sep + 1), out n) ? n : 1;
                // Old bars land one per free cell, and any left over when no cell is free are not
                // kept.
                if (prefab.Length > 0) AddBars(cells, prefab, count, -1);
            }
            zdo.Set(key, ""); found = true;
        }
        return found;
    }

    private static void Commit(Smelter smelter, ZDO zdo, string[] cells, int frontCellBefore, string frontBefore)
    {
        Write(zdo, cells); int head = Head(zdo), ore = 0;
        // Rebuilds item0 upward and the queued count from the ore cells in ring order.
        for (int i = 0; i < Count; i++) { int index = At(head, i); if (IsOre(cells[index])) zdo.Set("item" + ore++, PrefabOf(cells[index])); }
        zdo.Set(ZDOVars.s_queued, ore, false);
        // The head returns to 0 once no ore remains.
        if (ore == 0 && head != 0) { zdo.Set(HeadKey, 0, false); head = 0; }
        int after = FrontCell(cells, head);
        // When the front cell or its prefab changed, the old front's bake timer is saved and the
        // timer reset.
        if (frontCellBefore >= 0 && (after != frontCellBefore || PrefabOf(cells[after]) != frontBefore))
        {
            StationStore.SaveProgress(zdo, frontBefore, smelter.GetBakeTimer());
            smelter.SetBakeTimer(0f);
        }
    }

    private static int Front(ZDO zdo, string[] cells, out string prefab)
    {
        int index = FrontCell(cells, Head(zdo)); prefab = index >= 0 ? PrefabOf(cells[index]) : null; return index;
    }

    internal static void AfterQueue(Smelter smelter, ZDO zdo, string prefab)
    {
        Read(zdo, Scratch);
        int before = Front(zdo, Scratch, out string front);
        int target = NextEmpty(Scratch, Head(zdo), TargetCell);
        // With no free cell, nothing is written.
        if (target < 0) return;
        Scratch[target] = "o:" + prefab;
        Commit(smelter, zdo, Scratch, before, front);
    }

    internal static void BeforeRemoveFront(Smelter smelter, ZDO zdo)
    {
        Reconcile(smelter, zdo);
        Read(zdo, Scratch); _smeltedCell = FrontCell(Scratch, Head(zdo));
        if (_smeltedCell >= 0)
        {
            // Frees the front ore's cell and remembers it for the bar about to be kept.
            Scratch[_smeltedCell] = "";
            Write(zdo, Scratch);
            // The head moves to the cell after the smelted one, or back to 0 when no ore is left.
            zdo.Set(HeadKey, FrontCell(Scratch, 0) < 0 ? 0 : (_smeltedCell + 1) % Count, false);
        }
    }

    internal static int KeepBar(ZDO zdo, string barPrefab, int stack)
    {
        // The first bar prefers the freed cell. The result is how many bars were not kept; for
        // example, a stack of 3 with two free cells returns 1.
        Read(zdo, Scratch); int kept = AddBars(Scratch, barPrefab, stack, _smeltedCell); _smeltedCell = -1;
        if (kept < stack) Write(zdo, Scratch);
        return stack - kept;
    }
    internal static void ForgetSmelted() { _smeltedCell = -1; }

    private static int AddBars(string[] cells, string prefab, int count, int preferred)
    {
        int remaining = count;
        // Each bar takes its own cell with count 1.
        if (preferred >= 0 && preferred < Count && cells[preferred] == "" && remaining > 0) { cells[preferred] = Bar(prefab, 1); remaining--; }
        for (int i = 0; i < Count && remaining > 0; i++)
            if (cells[i] == "") { cells[i] = Bar(prefab, 1); remaining--; }
        return remaining;
    }

    internal static int Take(Smelter smelter, ZDO zdo, int cell, string key, int amount)
    {
        Reconcile(smelter, zdo);
        Read(zdo, Scratch);
        // The given cell is used if its key matches. Otherwise the highest-numbered matching cell
        // is chosen.
        int index = cell >= 0 && cell < Count && Key(Scratch[cell]) == key ? cell : -1;
        for (int i = Count - 1; i >= 0 && index < 0; i--) if (Key(Scratch[i]) == key) index = i;
        if (index < 0 || amount <= 0) return 0;
        int before = Front(zdo, Scratch, out string front);
        // Ore empties its whole cell, while bars lose only the amount taken.
        int take = Mathf.Min(CountOf(Scratch[index]), amount);
        Scratch[index] = IsBar(Scratch[index]) ? Bar(PrefabOf(Scratch[index]), CountOf(Scratch[index]) - take) : "";
        Commit(smelter, zdo, Scratch, before, front);
        return take;
    }

    internal static int TakeAll(Smelter smelter, ZDO zdo, string key, int max)
    {
        Reconcile(smelter, zdo);
        Read(zdo, Scratch);
        int before = Front(zdo, Scratch, out string front), taken = 0;
        // Scans from cell 0 upward until max is reached. Commit runs only when something was
        // taken.
        for (int i = 0; i < Count && taken < max; i++)
        {
            if (Key(Scratch[i]) != key) continue;
            int take = Mathf.Min(CountOf(Scratch[i]), max - taken);
            Scratch[i] = IsBar(Scratch[i]) ? Bar(PrefabOf(Scratch[i]), CountOf(Scratch[i]) - take) : "";
            taken += take;
        }
        if (taken > 0) Commit(smelter, zdo, Scratch, before, front);
        return taken;
    }

    internal static bool Replace(Smelter smelter, ZDO zdo, int cell, string old, string prefab)
    {
        Reconcile(smelter, zdo);
        Read(zdo, Scratch);
        // Fails unless the cell holds exactly the named old ore.
        if (cell < 0 || cell >= Count || Scratch[cell] != "o:" + old) return false;
        int before = Front(zdo, Scratch, out string front);
        Scratch[cell] = "o:" + prefab;
        Commit(smelter, zdo, Scratch, before, front);
        return true;
    }

    internal static void Move(Smelter smelter, ZDO zdo, int from, string key, int to, int amount)
    {
        Reconcile(smelter, zdo);
        Read(zdo, Scratch);
        if (from < 0 || from >= Count || to < 0 || to >= Count || from == to || amount <= 0 || Key(Scratch[from]) != key) return;
        int before = Front(zdo, Scratch, out string front);
        string prefab = PrefabOf(key), target = Scratch[to];
        int fromCount = CountOf(Scratch[from]);
        amount = Mathf.Min(amount, fromCount);
        // Moving into an empty cell can split a bar stack, while ore always moves whole.
        if (target == "")
        {
            Scratch[to] = IsBar(Scratch[from]) ? Bar(prefab, amount) : Scratch[from];
            Scratch[from] = IsBar(Scratch[from]) ? Bar(prefab, fromCount - amount) : "";
        }
        else if (amount == fromCount && Key(target) != key)
        {
            Scratch[to] = Scratch[from]; Scratch[from] = target;
        }
        else return;
        Commit(smelter, zdo, Scratch, before, front);
    }

    internal static bool HasEmpty(ZDO zdo) { Read(zdo, Scratch); return FirstEmpty(Scratch, -1) >= 0; }

    internal static void MoveBarsInto(ZDO zdo, Inventory inventory)
    {
        Read(zdo, Scratch);
        bool changed = false;
        for (int i = 0; i < Count; i++)
        {
            if (!IsBar(Scratch[i])) continue;
            string prefab = PrefabOf(Scratch[i]);
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            int count = CountOf(Scratch[i]), moved = 0;
            while (item != null && moved < count && inventory.CanAddItem(item, 1) && inventory.AddItem(item, 1)) moved++;
            if (moved > 0) { Scratch[i] = Bar(prefab, count - moved); changed = true; }
            if (moved < count) break;
        }
        if (changed) Write(zdo, Scratch);
    }

    internal static void DropBars(Smelter smelter, ZDO zdo)
    {
        Read(zdo, Scratch);
        for (int i = 0; i < Count; i++)
            if (IsBar(Scratch[i]))
            {
                // Every bar stack drops one unit above the station, and all bar cells are cleared.
                StationStore.DropAt(smelter.transform.position + Vector3.up, PrefabOf(Scratch[i]), CountOf(Scratch[i]));
                Scratch[i] = "";
            }
        Write(zdo, Scratch);
    }
}
