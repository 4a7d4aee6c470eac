/*
 * Keeps a ring of cells for each smelter on its networked object, each cell empty, one queued ore
 * or a bar stack, and keeps the ore cells in the same order as the engine's smelting queue. The
 * menu operations follow one pattern: Reconcile the grid with the queue, Read into the shared
 * scratch array, note the front ore, edit cells, then Commit. Commit writes the grid, rebuilds the
 * engine's queue entries from the ore cells in ring order, keeping behind them the entries that had
 * no cell, and hands the old front's timer to StationStore when the front changed.
 * The static cell count `_cellCount` is set by each Read or Head call
 * from the ZDO's prefab, so every operation reads before it uses the ring helpers. When a smelt
 * finishes, BeforeRemoveFront empties the front cell and remembers it, and KeepBar then puts the
 * finished bar there first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.SmelterChests
{
    // StationCells — the one model of the grid, its ring, and its menu rules.
    //
    // The wheel: each cell holds one ore of the queue, or one bar kind with a
    // running count, and `head` names the ring slot the front work occupies.
    // Fuel and fire sit in the vanilla slots. When the front smelt finishes,
    // that cell is emptied and the head advances one cell, so the next ore is
    // already the front.
    internal static class StationCells
    {
        // The most cells any station has.
        internal const int MaxCount = 60;
        /// <summary>
        /// Cell count of the station read most recently; defaults to 10 and is overwritten by each
        /// Read and Head, so At, FrontCell and NextEmpty work on whichever station was read last.
        /// </summary>
        private static int _cellCount = 10;

        /// <summary>
        /// Prefab hash to cell count, filled lazily by CountFor; once stored, an entry is not
        /// recomputed.
        /// </summary>
        private static readonly Dictionary<int, int> Counts = new Dictionary<int, int>();

        // Cells live on the smelter's ZDO as one comma separated string, with
        // the head in its own entry. A station still holding the old bar and
        // output keys converts once, then drops those keys.
        private static readonly int CellsKey = "jalvator.smelterwindow.cells".GetStableHashCode();
        private static readonly int HeadKey = "jalvator.smelterwindow.head".GetStableHashCode();
        private static readonly int OldBarsKey = "jalvator.smelterwindow.bars".GetStableHashCode();
        private static readonly int OldOutputKey = "jalvator.smelterwindow.output".GetStableHashCode();

        // Reconcile and the helpers share this array. They only rewrite it whole,
        // and nobody keeps a read across calls, so one array serves both.
        private static readonly string[] Scratch = new string[MaxCount];

        // The cell a menu asked a new ore to go into, -1 for none.
        internal static int TargetCell = -1;

        // The cell the last finished smelt emptied, -1 for none.
        private static int _smeltedCell = -1;

        // == How many cells this ZDO has, cached per prefab, read from the
        // smelter on the prefab the ZDO refers to by hash.
        internal static int CountFor(ZDO zdo)
        {
            // A prefab with no Smelter, or a lookup while ZNetScene is not up, gets 10 cells;
            // m_maxOre is clamped, so 0 gives 1 cell and 80 gives 60.
            int prefab = zdo.GetPrefab();
            if (!Counts.TryGetValue(prefab, out int count))
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                Smelter s = go != null ? go.GetComponent<Smelter>() : null;
                count = s != null ? Mathf.Clamp(s.m_maxOre, 1, MaxCount) : 10;
                Counts[prefab] = count;
            }
            return count;
        }

        // == The cell model ==
        // "o:<prefab>" is an ore; "b:<prefab>:<count>" is a bar stack with its
        // count. A bar cell with no count is one bar.

        internal static bool IsOre(string cell) { return cell != null && cell.StartsWith("o:"); }
        internal static bool IsBar(string cell) { return cell != null && cell.StartsWith("b:"); }

        // The cell's identity ignoring a bar's count, so equal bars merge.
        internal static string Key(string cell)
        {
            // An ore's key is the whole string, since it has no count. For a bar the last colon
            // splits off the count: "b:Tin:7" gives "b:Tin", while "b:Tin" has its last colon at
            // index 1, fails cut > 1 and is returned whole. Anything else, empty cells included,
            // maps to "", so all empty cells share one key.
            if (IsOre(cell))
            {
                return cell;
            }
            if (!IsBar(cell))
            {
                return "";
            }
            int cut = cell.LastIndexOf(':');
            return cut > 1 ? cell.Substring(0, cut) : cell;
        }

        internal static string PrefabOf(string cell)
        {
            string key = Key(cell);
            // Strips the two-character tag from the key, so "o:Tin" and "b:Tin:3" both give "Tin";
            // an empty cell, whose key is "", gives null.
            return key.Length > 2 ? key.Substring(2) : null;
        }

        // An ore is one cell; a bar is its stack.
        internal static int CountOf(string cell)
        {
            if (IsOre(cell))
            {
                return 1;
            }
            if (!IsBar(cell))
            {
                return 0;
            }
            int cut = cell.LastIndexOf(':');
            // A bar with no count part, or a count that does not parse, counts as 1; "b:Tin:4"
            // gives 4.
            return cut > 1 && int.TryParse(cell.Substring(cut + 1), out int n) ? n : 1;
        }

        private static string Bar(string prefab, int count)
        {
            // A count of zero or less gives the empty cell, so callers that subtract a whole stack
            // clear the cell with no separate check.
            return count <= 0 ? "" : "b:" + prefab + ":" + count;
        }

        // == Reading and writing ==

        internal static void Read(ZDO zdo, string[] into)
        {
            // Sets the ring size first, then clears the whole target array, not just the first _cellCount
            // slots. Stored parts beyond _cellCount are ignored, and a shorter stored list leaves the
            // remaining cells empty.
            _cellCount = CountFor(zdo);
            for (int i = 0; i < into.Length; i++)
            {
                into[i] = "";
            }
            string raw = zdo.GetString(CellsKey, "");
            if (string.IsNullOrEmpty(raw))
            {
                return;
            }
            string[] parts = raw.Split(',');
            for (int i = 0; i < _cellCount && i < parts.Length; i++)
            {
                into[i] = parts[i];
            }
        }

        private static void Write(ZDO zdo, string[] cells)
        {
            // Joins only the first _cellCount cells, so it relies on a Read or Head of the same station
            // having set _cellCount.
            zdo.Set(CellsKey, string.Join(",", cells, 0, _cellCount));
        }

        internal static int Bars(ZDO zdo)
        {
            // Counts bar cells, not bars: a cell holding "b:Tin:5" adds one.
            Read(zdo, Scratch);
            int bars = 0;
            for (int i = 0; i < _cellCount; i++)
            {
                if (IsBar(Scratch[i]))
                {
                    bars++;
                }
            }
            return bars;
        }

        internal static int Head(ZDO zdo)
        {
            _cellCount = CountFor(zdo);
            // A stored head outside 0.._cellCount-1 is clamped into range; with none stored, the front
            // search starts at cell 0.
            return Mathf.Clamp(zdo.GetInt(HeadKey, 0), 0, _cellCount - 1);
        }

        // The ring slot `k` steps after the front slot.
        private static int At(int head, int k)
        {
            // Wraps around the ring: with 10 cells and head 8, k = 3 gives cell 1. Callers keep
            // head in range and head + k non-negative, so the result is a valid index.
            return (head + k) % _cellCount;
        }

        // == Cells in queue order ==

        // The cell holding the front ore, smelting or next, -1 when none.
        internal static int FrontCell(string[] cells, int head)
        {
            // Scans from the head, so the first ore at or after it is the front even when empty or
            // bar cells sit between.
            for (int k = 0; k < _cellCount; k++)
            {
                int i = At(head, k);
                if (IsOre(cells[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        // Where to spot-fill a new ore: the wanted cell while empty, else the
        // first empty cell behind the last queued ore around the ring, else
        // nothing.
        internal static int NextEmpty(string[] cells, int head, int preferred)
        {
            if (preferred >= 0 && preferred < _cellCount && cells[preferred] == "")
            {
                return preferred;
            }
            // `last` is the ring offset of the last ore, -1 when there is none, so the search
            // below then starts at the head itself.
            int last = -1;
            for (int k = 0; k < _cellCount; k++)
            {
                if (IsOre(cells[At(head, k)]))
                {
                    last = k;
                }
            }
            // Tries offsets last+1 through last+_cellCount, so every cell is checked once. For 10 cells,
            // head 2 and the last ore at offset 3 (cell 5), cell 6 is tried first, then 7 and on
            // round to 5, so a new ore lands at the back of the ring order.
            for (int k = 1; k <= _cellCount; k++)
            {
                int i = At(head, last + k);
                if (cells[i] == "")
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Same preferred-cell rule as NextEmpty, but scans from cell 0 and ignores the head.
        /// </summary>
        private static int FirstEmpty(string[] cells, int preferred)
        {
            if (preferred >= 0 && preferred < _cellCount && cells[preferred] == "")
            {
                return preferred;
            }
            for (int i = 0; i < _cellCount; i++)
            {
                if (cells[i] == "")
                {
                    return i;
                }
            }
            return -1;
        }

        // == The grid and the engine queue ==

        // The grid and the engine's queue carry the same ores in queue order.
        // When the queue already agrees with the grid, nothing is written unless
        // old keys were just migrated. Otherwise the grid's ore cells are
        // rewritten from the queue in ring order, surplus ore cells are emptied,
        // and any ores left over go into empty cells behind the last one.
        internal static void Reconcile(Smelter smelter, ZDO zdo)
        {
            Read(zdo, Scratch);
            bool migrated = MigrateOld(zdo, Scratch);
            int head = Head(zdo);
            int queueSize = smelter.GetQueueSize();
            int ore = 0;
            bool consistent = true;
            // First pass walks the ore cells in ring order and compares each with the queue entry
            // at the same position; more ores than queue entries fails the ore < queueSize test.
            for (int k = 0; k < _cellCount; k++)
            {
                int i = At(head, k);
                if (IsOre(Scratch[i]))
                {
                    consistent &= ore < queueSize && PrefabOf(Scratch[i]) == SmelterState.QueuedAt(zdo, ore);
                    ore++;
                }
            }
            // The count check is needed too: a grid with fewer ores than the queue passes every
            // comparison above.
            if (consistent && ore == queueSize)
            {
                if (migrated)
                {
                    Write(zdo, Scratch);
                }
                return;
            }

            ore = 0;
            for (int k = 0; k < _cellCount; k++)
            {
                int i = At(head, k);
                if (IsOre(Scratch[i]))
                {
                    // Ore cells keep their positions and take the queue's prefabs in order; once
                    // the queue runs out, the remaining ore cells are emptied. Bar cells are left
                    // alone.
                    Scratch[i] = ore < queueSize ? "o:" + SmelterState.QueuedAt(zdo, ore++) : "";
                }
            }
            // Queue entries beyond the grid's ore cells get cells behind the last ore; with the
            // grid full, the rest stay in the engine's queue with no cell.
            while (ore < queueSize)
            {
                int at = NextEmpty(Scratch, head, -1);
                if (at < 0)
                {
                    break;
                }
                Scratch[at] = "o:" + SmelterState.QueuedAt(zdo, ore++);
            }
            // Written even when not every entry found a cell, so the next Reconcile sees the count
            // mismatch again.
            Write(zdo, Scratch);
        }

        // An old station's bars arrived as comma or semicolon separated entries
        // in the old keys. They land in the first empty cells, one bar a cell;
        // what does not fit is lost. The old keys are cleared.
        private static bool MigrateOld(ZDO zdo, string[] cells)
        {
            bool any = false;
            foreach (int key in new[] { OldBarsKey, OldOutputKey })
            {
                string raw = zdo.GetString(key, "");
                if (string.IsNullOrEmpty(raw))
                {
                    continue;
                }
                // Each entry is "prefab" or "prefab:count"; an unparsable count is taken as 1 and
                // an empty prefab is skipped. "Tin:3;Lead" fills three cells with "b:Tin:1" and
                // one with "b:Lead:1".
                foreach (string entry in raw.Split(',', ';'))
                {
                    int cut = entry.LastIndexOf(':');
                    string p = cut > 0 ? entry.Substring(0, cut) : entry;
                    int s = cut > 0 && int.TryParse(entry.Substring(cut + 1), out int n) ? n : 1;
                    if (p.Length > 0)
                    {
                        AddBars(cells, p, s, -1);
                    }
                }
                // Cleared even when some bars did not fit, so each old key converts only once.
                zdo.Set(key, "");
                // A true result makes Reconcile write the grid even when the queue already agreed.
                any = true;
            }
            return any;
        }

        // Writes the grid, mirrors its ore order onto the engine's queue, and
        // carries the front slot's smelt across the change.
        private static void Commit(Smelter smelter, ZDO zdo, string[] cells, int frontCellBefore, string frontBefore)
        {
            // Queue entries past the stored grid's ore cells had no cell (the grid was full); they
            // are kept behind the grid's ores.
            int had = 0;
            string[] stored = zdo.GetString(CellsKey, "").Split(',');
            for (int i = 0; i < _cellCount && i < stored.Length; i++)
            {
                if (IsOre(stored[i]))
                {
                    had++;
                }
            }
            var rest = new List<string>();
            for (int j = had; j < smelter.GetQueueSize(); j++)
            {
                rest.Add(SmelterState.QueuedAt(zdo, j));
            }
            Write(zdo, cells);
            int head = Head(zdo);
            // Rebuilds the engine's queue from the grid: item0, item1 and on get the ore prefabs
            // in ring order from the head, then the entries without a cell, and s_queued becomes
            // their number.
            int n = 0;
            for (int k = 0; k < _cellCount; k++)
            {
                int i = At(head, k);
                if (IsOre(cells[i]))
                {
                    zdo.Set("item" + n, PrefabOf(cells[i]));
                    n++;
                }
            }
            // An ore AfterQueue just gave a cell was the queue's last entry, so it is not kept twice.
            int keep = rest.Count - Mathf.Max(0, n - had);
            for (int j = 0; j < keep; j++)
            {
                zdo.Set("item" + n++, rest[j]);
            }
            zdo.Set(ZDOVars.s_queued, n);
            // With no ore left, the head goes back to 0 so ring order for the next ore starts at
            // cell 0.
            if (n == 0 && head != 0)
            {
                zdo.Set(HeadKey, 0);
                head = 0;
            }

            // If a front ore existed before and the front is now another cell, gone, or a
            // different prefab, the old front's bake timer is saved under its prefab and the
            // engine timer restarts at 0, so the new front does not inherit that progress. The
            // first test short-circuits, so cells[-1] is never read.
            int frontCell = FrontCell(cells, head);
            if (frontCellBefore >= 0 && (frontCell != frontCellBefore || PrefabOf(cells[frontCell]) != frontBefore))
            {
                StationStore.SaveProgress(zdo, frontBefore, smelter.GetBakeTimer());
                smelter.SetBakeTimer(0f);
            }
        }

        private static int Front(ZDO zdo, string[] cells, out string prefab)
        {
            // Returns the front ore's cell and prefab, or -1 and null; operations call it before
            // editing so Commit can tell whether the front changed.
            int cell = FrontCell(cells, Head(zdo));
            prefab = cell >= 0 ? PrefabOf(cells[cell]) : null;
            return cell;
        }

        // == The menus' operations ==

        // Puts an ore chosen in the menu into the wanted or next empty cell.
        internal static void AfterQueue(Smelter smelter, ZDO zdo, string prefab)
        {
            Read(zdo, Scratch);
            int frontBefore = Front(zdo, Scratch, out string was);
            // TargetCell is read, not cleared, here; when it is unset or occupied, the ore goes
            // behind the last queued ore, and with no empty cell the grid is left unchanged.
            int cell = NextEmpty(Scratch, Head(zdo), TargetCell);
            if (cell < 0)
            {
                return;
            }
            Scratch[cell] = "o:" + prefab;
            Commit(smelter, zdo, Scratch, frontBefore, was);
        }

        // The front smelt is finishing. Empty its cell, remember it for a bar
        // that may follow, and move the head one cell past it, or back to 0
        // when no ore is left.
        internal static void BeforeRemoveFront(Smelter smelter, ZDO zdo)
        {
            // Reconciles first so the front cell matches the engine's front entry before it is
            // emptied.
            Reconcile(smelter, zdo);
            Read(zdo, Scratch);
            _smeltedCell = FrontCell(Scratch, Head(zdo));
            if (_smeltedCell >= 0)
            {
                Scratch[_smeltedCell] = "";
                Write(zdo, Scratch);
                // The head moves to the cell after the emptied one, wrapping: with 10 cells,
                // emptying cell 9 sets head 0. If no ore remains anywhere, the head is 0 instead.
                zdo.Set(HeadKey, FrontCell(Scratch, 0) < 0 ? 0 : (_smeltedCell + 1) % _cellCount);
            }
        }

        // Keeps finished bars in the grid: the cell that just smelted first,
        // then any empty cell. Returns how many went in.
        internal static int KeepBar(ZDO zdo, string barPrefab, int stack)
        {
            Read(zdo, Scratch);
            // _smeltedCell is used once and cleared whether or not the bar went there. Each bar
            // takes its own cell, so a stack of 3 needs three empty cells.
            int leftover = AddBars(Scratch, barPrefab, stack, _smeltedCell);
            _smeltedCell = -1;
            // Writes only when at least one bar went in; returns the number stored.
            if (leftover < stack)
            {
                Write(zdo, Scratch);
            }
            return stack - leftover;
        }

        internal static void ForgetSmelted()
        {
            // Clears the remembered cell, so a later KeepBar falls back to the first empty cell.
            _smeltedCell = -1;
        }

        // Adds `count` of one bar to the grid, one a cell: the preferred empty
        // cell first, then any empty cell. Returns what did not fit, 0 when all
        // went in.
        private static int AddBars(string[] cells, string prefab, int count, int preferred)
        {
            int left = count;
            // Each bar becomes its own "b:prefab:1" cell; bars never join an existing stack here.
            // With count 3, preferred cell 4 empty and cells 0 and 1 empty, cells 4, 0 and 1 fill
            // and 0 is returned.
            if (preferred >= 0 && preferred < _cellCount && cells[preferred] == "" && left > 0)
            {
                cells[preferred] = Bar(prefab, 1);
                left--;
            }
            for (int i = 0; i < _cellCount && left > 0; i++)
            {
                if (cells[i] == "")
                {
                    cells[i] = Bar(prefab, 1);
                    left--;
                }
            }
            return left;
        }

        // Removes up to `amount` from a key's cell, the given one or else the
        // last cell of that key, and returns how many were taken.
        internal static int Take(Smelter smelter, ZDO zdo, int cell, string key, int amount)
        {
            Reconcile(smelter, zdo);
            Read(zdo, Scratch);
            // The given cell is used only if it still holds the key; otherwise the search runs
            // from the last cell down, so the highest-numbered matching cell is chosen.
            int source = cell >= 0 && cell < _cellCount && Key(Scratch[cell]) == key ? cell : -1;
            for (int i = _cellCount - 1; i >= 0 && source < 0; i--)
            {
                if (Key(Scratch[i]) == key)
                {
                    source = i;
                }
            }
            // An amount of zero or less takes nothing and writes nothing.
            if (source < 0 || amount <= 0)
            {
                return 0;
            }
            int frontBefore = Front(zdo, Scratch, out string was);
            int have = CountOf(Scratch[source]);
            int took = Mathf.Min(have, amount);
            // A bar keeps the remainder, turning empty at 0: taking 2 from "b:Tin:5" leaves
            // "b:Tin:3". An ore cell holds one, so any positive amount empties it.
            Scratch[source] = IsBar(Scratch[source]) ? Bar(PrefabOf(Scratch[source]), have - took) : "";
            Commit(smelter, zdo, Scratch, frontBefore, was);
            return took;
        }

        // Takes from every cell of a key, up to `max`.
        internal static int TakeAll(Smelter smelter, ZDO zdo, string key, int max)
        {
            Reconcile(smelter, zdo);
            Read(zdo, Scratch);
            int frontBefore = Front(zdo, Scratch, out string was);
            int taken = 0;
            // Drains matching cells from cell 0 upward until max is reached; with max 4 and cells
            // "b:Tin:3" then "b:Tin:2", the first empties and the second keeps 1.
            for (int i = 0; i < _cellCount && taken < max; i++)
            {
                if (Key(Scratch[i]) != key)
                {
                    continue;
                }
                int have = CountOf(Scratch[i]);
                int part = Mathf.Min(have, max - taken);
                Scratch[i] = IsBar(Scratch[i]) ? Bar(PrefabOf(Scratch[i]), have - part) : "";
                taken += part;
            }
            // Nothing is written when no cell matched or max is 0 or less.
            if (taken > 0)
            {
                Commit(smelter, zdo, Scratch, frontBefore, was);
            }
            return taken;
        }

        // Swaps a queued ore for another, in its cell.
        internal static bool Replace(Smelter smelter, ZDO zdo, int cell, string old, string prefab)
        {
            Reconcile(smelter, zdo);
            Read(zdo, Scratch);
            // Fails without writing when the cell is out of range or no longer holds that exact
            // ore, for example after Reconcile rewrote it.
            if (cell < 0 || cell >= _cellCount || Scratch[cell] != "o:" + old)
            {
                return false;
            }
            int frontBefore = Front(zdo, Scratch, out string was);
            Scratch[cell] = "o:" + prefab;
            // If the replaced cell was the front, Commit sees the prefab change and saves the old
            // ore's progress.
            Commit(smelter, zdo, Scratch, frontBefore, was);
            return true;
        }

        // Moves or splits a stack into an empty cell, or swaps a whole stack
        // with a cell of a different key.
        internal static void Move(Smelter smelter, ZDO zdo, int from, string key, int to, int amount)
        {
            Reconcile(smelter, zdo);
            Read(zdo, Scratch);
            // Does nothing for out-of-range or equal cells, an amount of 0 or less, or a source
            // whose key no longer matches.
            if (from < 0 || from >= _cellCount || to < 0 || to >= _cellCount || from == to || amount <= 0 || Key(Scratch[from]) != key)
            {
                return;
            }
            int frontBefore = Front(zdo, Scratch, out string was);
            string prefab = PrefabOf(key);
            int have = CountOf(Scratch[from]);
            amount = Mathf.Min(amount, have);
            string target = Scratch[to];
            // Into an empty cell a bar splits, moving `amount` and leaving the rest, or empties
            // the source when amount equals the stack; an ore moves whole. Moving 2 of "b:Tin:5"
            // gives "b:Tin:2" there and "b:Tin:3" behind.
            if (target == "")
            {
                Scratch[to] = IsBar(Scratch[from]) ? Bar(prefab, amount) : Scratch[from];
                Scratch[from] = IsBar(Scratch[from]) ? Bar(prefab, have - amount) : "";
            }
            else if (amount == have && Key(target) != key)
            {
                Scratch[to] = Scratch[from];
                Scratch[from] = target;
            }
            else
            {
                return;
            }
            // Moving an ore can change its ring position, so Commit may reorder the engine's queue
            // and reset the front's timer.
            Commit(smelter, zdo, Scratch, frontBefore, was);
        }

        internal static bool HasEmpty(ZDO zdo)
        {
            Read(zdo, Scratch);
            // Any empty cell counts, whatever its place in the ring.
            return FirstEmpty(Scratch, -1) >= 0;
        }

        // Moves the bars into the player's inventory when there is room, as
        // many as fit; the rest stays.
        internal static void MoveBarsInto(ZDO zdo, Inventory inventory)
        {
            Read(zdo, Scratch);
            bool moved = false;
            for (int i = 0; i < _cellCount; i++)
            {
                if (!IsBar(Scratch[i]))
                {
                    continue;
                }
                string prefab = PrefabOf(Scratch[i]);
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                int count = CountOf(Scratch[i]);
                int done = 0;
                // Adds one bar at a time while the inventory accepts it; a prefab ObjectDB does
                // not know moves nothing.
                while (item != null && done < count && inventory.CanAddItem(item, 1) && inventory.AddItem(item, 1))
                {
                    done++;
                }
                if (done > 0)
                {
                    Scratch[i] = Bar(prefab, count - done);
                    moved = true;
                }
                // A stack that did not fully fit, including an unknown prefab, stops the scan and
                // leaves later cells untouched.
                if (done < count)
                {
                    break;
                }
            }
            // Writes only when something moved.
            if (moved)
            {
                Write(zdo, Scratch);
            }
        }

        // Destroying the furnace, so the bars drop beside it.
        internal static void DropBars(Smelter smelter, ZDO zdo)
        {
            Read(zdo, Scratch);
            // Each bar stack goes to StationStore.DropAt with its full count, one unit above the
            // furnace; ore cells stay. The grid is written even when it held no bars.
            for (int i = 0; i < _cellCount; i++)
            {
                if (IsBar(Scratch[i]))
                {
                    StationStore.DropAt(smelter.transform.position + Vector3.up, PrefabOf(Scratch[i]), CountOf(Scratch[i]));
                    Scratch[i] = "";
                }
            }
            Write(zdo, Scratch);
        }
    }
}
