/*
 * Shows one smelter at a time in a side window built once from clones of the base inventory's cell
 * prefab, container title text and take-all button, then kept hidden between uses. Open sizes the
 * window for the station (a two-cell compact view, or a queue grid plus a fuel cell), opens the
 * base inventory with no container, and shows the panel. Tick then pins the window to the
 * container box, closes it when the player, distance or inventory state no longer fit, and redraws
 * at most every tenth of a second. Cell clicks go through OnLeftDown or OnCell, and every change
 * to the station goes through Feeder or SmelterState calls. Refresh snapshots the station into
 * ShownCells and ShownFlight, which the lift, gather and take paths then read. A lifted stack is a
 * copy held in a private one-slot inventory until it is put down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace JALVATOR.SmelterChests.UI
{
    /// <summary>
    ///     <para>
    ///         The station panel sits beside the base game's inventory window. It is opened when the player uses a station and
    ///         closes when they walk away.
    ///     </para>
    ///     <para>
    ///         Its cells are clones of the base inventory's elements, so it shows the same cell art and the same tooltips.
    ///     </para>
    /// </summary>
    internal static class SmelterPanel
    {
        /// <summary>
        /// Columns used while the grid has at most ten cells; larger grids use ten columns, so 12
        /// cells lay out as 10 columns by 2 rows.
        /// </summary>
        private const int OresPerRow = 5;
        /// <summary>
        /// Upper bound on queue cells; Cells and Heat hold one extra entry past this for the fuel
        /// cell.
        /// </summary>
        private const int MaxCells = StationCells.MaxCount;

        private const string Name = "JALVATOR_SmelterChests";

        private const float Pad = 18f;
        private const float TitleHeight = 36f;
        private const float SepGap = 14f;
        private const float SepWidth = 2f;
        private const float RowGap = 14f;
        private const float BoxSize = 26f;
        /// <summary>
        /// Minimum seconds between automatic redraws from Tick; clicks redraw at once.
        /// </summary>
        private const float RefreshInterval = 0.1f;
        /// <summary>
        /// Seconds a clicked switch or the start button keeps showing the requested state before
        /// the synced value takes over again.
        /// </summary>
        private const float OptimisticFor = 3f;

        private static readonly Color Caption = new Color(0.8f, 0.68f, 0.5f);
        private static readonly Color Ok = new Color(0.62f, 0.86f, 0.45f);
        private static readonly Color Warn = new Color(1f, 0.7f, 0.25f);
        private static readonly Color Bad = new Color(1f, 0.38f, 0.32f);
        private static readonly Color Idle = new Color(0.72f, 0.72f, 0.72f);
        /// <summary>
        /// Applied to in-flight cells and to an empty fuel cell.
        /// </summary>
        private static readonly Color Faded = new Color(1f, 1f, 1f, 0.28f);

        /// <summary>
        /// Indices into Cells used only by the compact layout; they reuse grid slots 0 and 1.
        /// </summary>
        private const int InputCell = 0;
        private const int OutputCell = 1;

        /// <summary>
        /// Grid cells sit at 0..MaxCells-1 and the fuel cell at MaxCells, so one index space covers
        /// every clickable cell.
        /// </summary>
        private static readonly InventoryElement[] Cells = new InventoryElement[MaxCells + 1];
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills bottom-left, top-left, top-right,
        /// bottom-right in that order.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// The inventory window the panel was built on; a different instance makes EnsureBuilt
        /// rebuild, and Tick closes the panel while they differ.
        /// </summary>
        private static InventoryGui _builtFor;
        private static GameObject _panel;
        private static RectTransform _rect;

        /// <summary>
        /// Cell size and cell pitch measured from the base inventory in EnsureBuilt, used by both
        /// layouts.
        /// </summary>
        private static float _cell;
        private static float _space;
        private static Vector2 _buttonSize;

        private static TMP_Text _title;
        private static TMP_Text _status;
        private static RectTransform _separator;

        private static Toggle _auto;
        private static Toggle _keep;
        private static Button _start;

        private static Texture2D _tickTexture;
        private static Sprite _tick;

        private static Texture2D _heatTexture;
        private static Sprite _heat;
        private static readonly Image[] Heat = new Image[MaxCells + 1];

        /// <summary>
        /// The open station; null means closed, and most handlers return early on it.
        /// </summary>
        private static Smelter _smelter;
        /// <summary>
        /// Position of the used switch, the point Tick measures the auto-close distance from.
        /// </summary>
        private static Vector3 _anchor;
        private static float _nextRefresh;

        private static bool _compact;

        /// <summary>
        /// Defaults also restored by EnsureBuilt; Open overwrites both before Layout runs.
        /// </summary>
        private static int _count = 10;
        private static bool _hasFuel = true;

        /// <summary>
        /// Cells already quick-taken during one held left button, so a sweep takes each cell at
        /// most once; Tick empties it once the button is released.
        /// </summary>
        private static readonly HashSet<int> Swept = new HashSet<int>();

        /// <summary>
        /// Per-refresh snapshot of each grid cell's content string; ShownFlight marks cells that
        /// cannot be lifted, taken or gathered and are drawn faded.
        /// </summary>
        private static readonly string[] ShownCells = new string[MaxCells];
        private static readonly bool[] ShownFlight = new bool[MaxCells];

        /// <summary>
        /// Item data by prefab name; only found items are stored, so a missing prefab is looked up
        /// again on every call.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop.ItemData> Items = new Dictionary<string, ItemDrop.ItemData>();

        /// <summary>
        /// While the clock is below this, the start button stays disabled after a click.
        /// </summary>
        private static float _startUntil;

        /// <summary>
        /// Last left-clicked cell and time; a second click on the same cell within DoubleClickTime
        /// counts as a double-click.
        /// </summary>
        private static int _lastClickCell = -1;
        private static float _lastClickTime;
        private const float DoubleClickTime = 0.35f;

        private static readonly Color HeatBottom = new Color(0.6f, 0.04f, 0.02f, 0.9f);
        private static readonly Color HeatTop = new Color(1f, 0.55f, 0.12f, 0.9f);

        private const float ToggleHeight = 30f;
        private const float ToggleGap = 4f;

        /// <summary>
        /// Key given to a lifted fuel stack, which keeps it out of gathering and cell-to-cell
        /// moves.
        /// </summary>
        private const string FuelKey = "fuel";

        /// <summary>
        /// The fuel cell's index, one past the last grid cell.
        /// </summary>
        private static int FuelCell => MaxCells;

        /// <summary>
        /// One-by-one inventory created on the first lift that holds the copy shown under the
        /// cursor; the station keeps its goods until the copy is put into the bag or dropped.
        /// </summary>
        private static Inventory _hand;
        /// <summary>
        /// What is lifted: the source cell (-1 after gathering), its key and how many remain in
        /// hand.
        /// </summary>
        private static Ghost _ghost;

        /// <summary>
        /// A switch drawn as a box and label whose shown state can run ahead of the synced value.
        /// Show returns the clicked state while the window runs and the values differ, otherwise
        /// the actual value, clearing the window. Clicked at t=10 sets Until to 13; Show(false) at
        /// t=11 returns true, and once the synced value turns true Show returns it and resets
        /// Until.
        /// </summary>
        private sealed class Toggle
        {
            internal GameObject Root;
            internal Image Check;
            internal TMP_Text Label;
            internal bool Shown;
            internal float Until;

            internal bool Show(bool actual)
            {
                if (Time.unscaledTime < Until && actual != Shown)
                {
                    return Shown;
                }

                Until = 0f;
                return actual;
            }

            internal void Clicked(bool on)
            {
                Shown = on;
                Until = Time.unscaledTime + OptimisticFor;
            }
        }

        private sealed class Ghost
        {
            internal int Cell;
            internal string Key;
            internal int Amount;
        }

        /// <summary>
        /// Returns false without changing anything when there is no inventory window or local
        /// player, the inventory is already open, or the panel cannot be built. Layout depends on
        /// _compact, _count and _hasFuel, so they are set before it runs.
        /// </summary>
        internal static bool Open(Smelter smelter, Switch used)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || Player.m_localPlayer == null || InventoryGui.IsVisible() || !EnsureBuilt(gui))
            {
                return false;
            }

            SmelterState.EnsureRegistered(smelter);

            _smelter = smelter;
            _anchor = used.transform.position;

            ZDO zdo = SmelterState.Zdo(smelter);
            _compact = StationOutput.Compact(smelter);
            // Compact stations always use two cells; otherwise the count comes from the station's
            // ZDO, falling back to ten when it has none.
            _count = _compact ? 2 : zdo != null ? StationCells.CountFor(zdo) : 10;
            _hasFuel = smelter.m_fuelItem != null && smelter.m_maxFuel > 0;
            Layout();

            // Clears optimistic windows left from the previous station, so its clicks don't mask
            // this one's values.
            _auto.Until = 0f;
            _keep.Until = 0f;
            _startUntil = 0f;

            // Opens the base inventory with no container; Tick closes the panel as soon as a
            // container becomes current.
            gui.Show(null, 1);

            _panel.SetActive(true);

            // Placed after activation and redrawn at once, so the first frame already shows the
            // station.
            Place(gui);
            Refresh();
            return true;
        }

        internal static void CloseIfDisabled()
        {
            // Runs only when the window option is off and the panel is showing.
            if (!ModConfig.Window.Value && _panel != null && _panel.activeSelf)
            {
                Close();
            }
        }

        internal static void Tick()
        {
            // Runs before the closed check, so an abandoned lifted copy is cleared even while the
            // panel is hidden.
            ReturnHand();

            if (_smelter == null && (_panel == null || !_panel.activeSelf))
            {
                return;
            }

            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;

            // Every condition must hold to stay open: option on, same inventory window, a live
            // player, a station with a ZDO, the inventory animator visible, no container open, and
            // the player within the auto-close distance plus one unit.
            bool visible = ModConfig.Window.Value && gui != null && gui == _builtFor && _panel != null && player != null && !player.IsDead()
                           && _smelter != null && SmelterState.Zdo(_smelter) != null && gui.m_animator.GetBool("visible")
                           && gui.m_currentContainer == null && Vector3.Distance(player.transform.position, _anchor) <= gui.m_autoCloseDistance + 1f;

            if (!visible)
            {
                Close();
                return;
            }

            Place(gui);

            // Ends a quick-move sweep once the left button is no longer held.
            if (Swept.Count > 0 && !Compat.MouseTweaksCompat.LeftButtonHeld())
            {
                Swept.Clear();
            }

            // Throttles redraws to RefreshInterval; Refresh itself moves _nextRefresh forward.
            if (Time.unscaledTime >= _nextRefresh)
            {
                Refresh();
            }
        }

        private static void Close()
        {
            // Only hides the panel; its built objects stay for the next Open.
            _smelter = null;
            Swept.Clear();

            if (_panel != null && _panel.activeSelf)
            {
                _panel.SetActive(false);
            }
        }

        // Pinned to the top-left corner of the base container box.

        private static void Place(InventoryGui gui)
        {
            // Reads the container's corners each call, so the panel follows the box if it moves or
            // resizes. Corners[1] is the top-left in world space, and the panel's top-left pivot
            // lands on it.
            gui.m_container.GetWorldCorners(Corners);

            Vector3 anchor = Corners[1];
            // Skips moves under 0.1 units (squared distance 0.01), so the transform is not
            // rewritten on every frame.
            if ((_rect.position - anchor).sqrMagnitude > 0.01f)
            {
                _rect.position = anchor;
            }
        }

        /// <summary>
        /// Sends a quick-moved bag item in as ore or fuel. Returns false only when no panel is
        /// open; an item that is neither still returns true without moving anything.
        /// </summary>
        internal static bool MoveIn(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;

            if (_smelter == null || _panel == null || !_panel.activeSelf || player == null)
            {
                return false;
            }

            if (Feeder.IsOre(_smelter, item))
            {
                // The full stack is offered; Feeder decides how much fits.
                Feeder.AddOre(_smelter, player, player.GetInventory(), item, item.m_stack);
            }
            else if (Feeder.IsFuel(_smelter, item))
            {
                Feeder.AddFuel(_smelter, player, player.GetInventory(), item, item.m_stack);
            }
            else
            {
                return true;
            }

            Refresh();
            return true;
        }

        private static void OnLeftDown(int index)
        {
            InventoryGui gui = InventoryGui.instance;
            bool dragging = gui != null && gui.m_dragItem != null;
            bool quick = Compat.MouseTweaksCompat.CtrlHeld() || Compat.MouseTweaksCompat.KeyHeld();
            // A double-click is the same cell clicked again within 0.35 s of the last click.
            bool doubleClick = index == _lastClickCell && Time.unscaledTime - _lastClickTime < DoubleClickTime;

            _lastClickCell = index;
            _lastClickTime = Time.unscaledTime;

            // A double-click while carrying a lifted stack gathers every cell of the same kind into it.

            if (doubleClick && dragging && _ghost != null && !quick && index < _count && Compat.MouseTweaksCompat.Installed())
            {
                // Gathering needs a carried copy, a grid cell, no quick key and MouseTweaks
                // present.
                Gather(gui);
                // Resets the click memory so a third quick click does not gather again.
                _lastClickCell = -1;
                return;
            }

            // A quick click with nothing carried starts a sweep and marks this cell taken, so
            // OnSweep won't take it a second time.
            if (!dragging && quick)
            {
                Swept.Add(index);
            }

            OnCell(index, false, quick);
        }

        internal static Inventory Hand => _hand;

        /// <summary>
        /// True only while the base window is still dragging an item out of the private hand; a
        /// drag from any other inventory doesn't count.
        /// </summary>
        internal static bool CarryingGhost
        {
            get
            {
                InventoryGui gui = InventoryGui.instance;
                return _ghost != null && _hand != null && gui != null && gui.m_dragInventory == _hand && gui.m_dragItem != null;
            }
        }

        /// <summary>
        /// Puts a copy of a cell's goods under the cursor without touching the station. A left
        /// click on a bar cell lifts its whole count; ore lifts one at a time and a right click
        /// always lifts one. Fuel lifts the whole units: 7.6 fuel gives 7, or 1 on a right click.
        /// </summary>
        private static void Lift(int index, bool right)
        {
            InventoryGui gui = InventoryGui.instance;

            string key;
            int amount;
            string prefab;

            if (index < _count)
            {
                string content = ShownCells[index];
                // In-flight cells and cells holding neither ore nor bars cannot be lifted.
                if (ShownFlight[index] || !StationCells.IsOre(content) && !StationCells.IsBar(content))
                {
                    return;
                }

                key = StationCells.Key(content);
                prefab = StationCells.PrefabOf(content);
                amount = StationCells.IsBar(content) && !right ? StationCells.CountOf(content) : 1;
            }
            else
            {
                // Only whole fuel units can be lifted, so less than one does nothing.
                int fuel = Mathf.FloorToInt(_smelter.GetFuel());
                if (fuel <= 0 || _smelter.m_fuelItem == null)
                {
                    return;
                }

                key = FuelKey;
                prefab = _smelter.m_fuelItem.gameObject.name;
                amount = right ? 1 : fuel;
            }

            // Without ObjectDB or a matching prefab there is nothing to show, so the lift is
            // abandoned.
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (item == null)
            {
                return;
            }

            if (_hand == null)
            {
                _hand = new Inventory("JALVATOR_SmelterWindow_Hand", null, 1, 1);
            }

            // Empties any earlier copy first, so the hand holds exactly one stack.
            _hand.RemoveAll();
            // A failed add, or one that left the hand empty, leaves no copy and no ghost.
            if (!_hand.AddItem(item, amount) || _hand.NrOfItems() == 0)
            {
                _hand.RemoveAll();
                return;
            }

            _ghost = new Ghost { Cell = index, Key = key, Amount = amount };

            // Dragging from _hand is what CarryingGhost and the later put, spend and drop paths
            // test for.
            gui.SetupDragItem(_hand.GetAllItems()[0], _hand, amount);
        }

        /// <summary>
        /// Clears the ghost and the hand, and resets the drag only when it still comes from _hand,
        /// so a drag started in another inventory is left alone.
        /// </summary>
        private static void DropGhost()
        {
            InventoryGui gui = InventoryGui.instance;

            _ghost = null;
            _hand?.RemoveAll();

            if (gui != null && gui.m_dragInventory == _hand && _hand != null)
            {
                gui.SetupDragItem(null, null, 1);
            }
        }

        /// <summary>
        /// Shrinks the carried copy after part of it has gone. With 5 in hand, spending 2 leaves a
        /// stack of 3 under the cursor; spending 5 leaves 0 and drops the ghost.
        /// </summary>
        private static void Spend(int amount)
        {
            InventoryGui gui = InventoryGui.instance;

            _ghost.Amount -= amount;

            ItemDrop.ItemData stack = _hand.NrOfItems() > 0 ? _hand.GetAllItems()[0] : null;
            if (_ghost.Amount <= 0 || stack == null)
            {
                DropGhost();
                return;
            }

            stack.m_stack = _ghost.Amount;
            gui.SetupDragItem(stack, _hand, _ghost.Amount);
        }

        /// <summary>
        /// Grows the carried copy to every settled cell of the same key. Bar cells of 3, 4 and 5
        /// under one key give 12, cut to a maximum stack of 10; a copy already at 10 or more is
        /// left unchanged.
        /// </summary>
        private static void Gather(InventoryGui gui)
        {
            ItemDrop.ItemData item = gui.m_dragItem;
            // Fuel has no cells to gather from.
            if (_ghost.Key == FuelKey || item == null)
            {
                return;
            }

            int held = 0;
            for (int i = 0; i < _count; i++)
            {
                if (!ShownFlight[i] && StationCells.Key(ShownCells[i]) == _ghost.Key)
                {
                    held += StationCells.CountOf(ShownCells[i]);
                }
            }

            // The hand never exceeds a real stack.

            held = Mathf.Min(held, Mathf.Max(1, item.m_shared.m_maxStackSize));
            if (held <= _ghost.Amount)
            {
                return;
            }

            // A gathered copy names no cell, so Lifted greys every cell of its key and TakeGhost
            // takes across the queue.
            _ghost.Cell = -1;
            _ghost.Amount = held;
            item.m_stack = held;
            gui.SetupDragItem(item, _hand, held);

            // Redraws so every gathered cell dims.
            Refresh();
        }

        /// <summary>
        /// Dropping the copy on its own cell, on the fuel cell, or carrying fuel only cancels the
        /// lift. Any other grid cell asks for a move from the source cell (-1 after gathering) to
        /// this one.
        /// </summary>
        private static void PutGhost(int index)
        {
            if (index == _ghost.Cell || _ghost.Key == FuelKey || index >= _count)
            {
                DropGhost();
                return;
            }

            SmelterState.RequestMove(_smelter, _ghost.Cell, _ghost.Key, index, _ghost.Amount);
            DropGhost();
        }

        /// <summary>
        /// Returns false when no copy is carried, so the base inventory's own handling goes on.
        /// Otherwise the click is consumed: a grid that isn't the player's own just cancels the
        /// lift.
        /// </summary>
        internal static bool PutGhostInInventory(InventoryGrid grid, Vector2i pos)
        {
            if (!CarryingGhost)
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            if (_smelter == null || player == null || grid == null || grid.GetInventory() != player.GetInventory())
            {
                DropGhost();
                return true;
            }

            // The base window's drag amount, kept between 1 and what is in hand.
            int amount = Mathf.Clamp(InventoryGui.instance.m_dragAmount, 1, _ghost.Amount);

            // The station is emptied first, then the hand shrinks and the cells redraw.
            TakeGhost(player, amount, Feeder.Destination.Cell, pos);
            Spend(amount);
            Refresh();
            return true;
        }

        /// <summary>
        /// Consumes a ground drop only for the carried copy. With an open station the amount,
        /// between 1 and what is held, is taken out to the ground; otherwise the copy is simply
        /// dropped.
        /// </summary>
        internal static bool DropGhostOnGround(Inventory inventory, int amount)
        {
            if (!CarryingGhost || inventory != _hand)
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            if (_smelter != null && player != null)
            {
                amount = Mathf.Clamp(amount, 1, _ghost.Amount);
                TakeGhost(player, amount, Feeder.Destination.Ground, default);
                Spend(amount);
                Refresh();
            }
            else
            {
                DropGhost();
            }

            return true;
        }

        /// <summary>
        /// Takes the real goods the copy stands for, by fuel, by key across the queue, or by the
        /// lifted cell.
        /// </summary>
        private static void TakeGhost(Player player, int amount, Feeder.Destination to, Vector2i pos)
        {
            if (_ghost.Key == FuelKey)
            {
                Feeder.TakeFuel(_smelter, player, amount, to, pos);
            }
            else if (_ghost.Cell < 0)
            {
                // A gathered stack names no cell.

                Feeder.TakeAll(_smelter, player, _ghost.Key, amount, to, pos);
            }
            else
            {
                string content = ShownCells[_ghost.Cell];

                // The queue may have shifted under the lift, so the cell is only trusted while it still holds the same kind.

                Feeder.Take(_smelter, player, _ghost.Cell, StationCells.Key(content) == _ghost.Key ? content : _ghost.Key + ":" + amount, amount, to, pos);
            }
        }

        /// <summary>
        /// Keeps the copy only while the base inventory is visible and still drags the item held in
        /// _hand; otherwise, or with force, the copy is cleared.
        /// </summary>
        private static void ReturnHand(bool force = false)
        {
            if (_hand == null || (_hand.NrOfItems() == 0 && _ghost == null))
            {
                return;
            }

            if (!force && CarryingGhost && InventoryGui.IsVisible() && _hand.ContainsItem(InventoryGui.instance.m_dragItem))
            {
                return;
            }

            DropGhost();
        }

        /// <summary>
        /// Takes the cell under the pointer while a sweep is held and nothing is dragged; Swept.Add
        /// returning false stops a second take of the same cell.
        /// </summary>
        private static void OnSweep(int index)
        {
            InventoryGui gui = InventoryGui.instance;
            if (_smelter == null || gui == null || gui.m_dragItem != null || !Compat.MouseTweaksCompat.SweepHeld() || !Swept.Add(index))
            {
                return;
            }

            OnCell(index, false, true);
        }

        /// <summary>
        /// Refreshes before acting so ShownCells matches the station now, then picks the first that
        /// applies: put the carried copy, put a dragged bag item, lift, quick-take from a grid
        /// cell, or quick-take fuel. Ends with another refresh so the result shows at once.
        /// </summary>
        private static void OnCell(int index, bool right, bool quick)
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (_smelter == null || gui == null || player == null)
            {
                return;
            }

            Refresh();

            if (_compact)
            {
                // The compact view has its own rules and never lifts a copy.
                OnCompactCell(gui, player, index, right);
                Refresh();

                return;
            }

            if (CarryingGhost)
            {
                PutGhost(index);
            }
            else if (gui.m_dragItem != null)
            {
                PutDragged(gui, player, index);
            }
            else if (!quick)
            {
                Lift(index, right);
            }
            else if (index < _count)
            {
                string content = ShownCells[index];
                if (!ShownFlight[index] && (StationCells.IsOre(content) || StationCells.IsBar(content)))
                {
                    // Quick-taking a bar cell moves its whole count, or one on a right click; an
                    // ore cell always moves one.
                    int amount = StationCells.IsBar(content) && !right ? StationCells.CountOf(content) : 1;

                    Feeder.Take(_smelter, player, index, content, amount, Feeder.Destination.Bag, default);
                }
            }
            else if (index == FuelCell)
            {
                // Fuel is taken in whole units: 4.7 fuel gives 4, or 1 on a right click.
                int fuel = Mathf.FloorToInt(_smelter.GetFuel());
                if (fuel > 0)
                {
                    Feeder.TakeFuel(_smelter, player, right ? 1 : fuel, Feeder.Destination.Bag, default);
                }
            }

            Refresh();
        }

        // The compact layout: the ore waiting in one cell, the finished product in the other.

        private static void OnCompactCell(InventoryGui gui, Player player, int index, bool right)
        {
            // A station with no ZDO ignores the click.
            ZDO zdo = SmelterState.Zdo(_smelter);
            if (zdo == null)
            {
                return;
            }

            if (gui.m_dragItem != null)
            {
                // Checked against the inventory it came from before anything changes.

                ItemDrop.ItemData carried = gui.m_dragItem;
                Inventory from = gui.m_dragInventory;

                // An item no longer in its source inventory is not added.
                if (from == null || !from.ContainsItem(carried))
                {
                    return;
                }

                // Any cell takes a drag, as fuel or ore; -1 marks an item that is neither.
                int done = Feeder.IsFuel(_smelter, carried) ? Feeder.AddFuel(_smelter, player, from, carried, gui.m_dragAmount)
                           : Feeder.IsOre(_smelter, carried) ? Feeder.AddOre(_smelter, player, from, carried, gui.m_dragAmount)
                           : -1;

                if (done < 0)
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                    return;
                }

                // Keeps carrying whatever wasn't taken. Dragging 20 when 15 go in leaves 5, or
                // fewer if the source stack has shrunk.
                int left = gui.m_dragAmount - done;
                if (left > 0 && from.ContainsItem(carried))
                {
                    gui.SetupDragItem(carried, from, Mathf.Min(left, carried.m_stack));
                }
                else
                {
                    gui.SetupDragItem(null, null, 1);
                }

                return;
            }

            if (index == InputCell)
            {
                string content = StationOutput.Loaded(zdo);
                // Input cell: a left click takes everything queued of the loaded ore, a right
                // click takes one.
                int left = content != null ? StationOutput.Queued(zdo, content) : 0;

                if (left > 0)
                {
                    Feeder.TakeIn(_smelter, player, content, right ? 1 : left, Feeder.Destination.Bag, default);
                }
            }
            else if (index == OutputCell)
            {
                // Output cell: a left click takes the whole shown amount, a right click one.
                int shown = StationOutput.Shown(_smelter, zdo, out string output);

                if (shown > 0)
                {
                    Feeder.TakeOut(_smelter, player, output, right ? 1 : shown, Feeder.Destination.Bag, default);
                }
            }
            else if (index == FuelCell)
            {
                int fuel = Mathf.FloorToInt(_smelter.GetFuel());
                if (fuel > 0)
                {
                    Feeder.TakeFuel(_smelter, player, right ? 1 : fuel, Feeder.Destination.Bag, default);
                }
            }
        }

        /// <summary>
        /// Puts a bag item into the station through the clicked cell. Fuel goes in from any cell.
        /// Ore goes only to a grid cell: an empty cell queues one ore at that position, and a
        /// settled ore cell of another prefab has it replaced. The same ore or a bar cell does
        /// nothing. Ore on the fuel cell, or an item that is neither, shows the message.
        /// </summary>
        private static void PutDragged(InventoryGui gui, Player player, int index)
        {
            ItemDrop.ItemData item = gui.m_dragItem;
            Inventory from = gui.m_dragInventory;
            int amount = gui.m_dragAmount;

            if (from == null || !from.ContainsItem(item))
            {
                return;
            }

            string content = index < _count ? ShownCells[index] : null;
            bool settled = index < _count && !ShownFlight[index];

            int done = 0;

            if (Feeder.IsFuel(_smelter, item))
            {
                done = Feeder.AddFuel(_smelter, player, from, item, amount);
            }
            else if (content != null && Feeder.IsOre(_smelter, item))
            {
                if (content == "")
                {
                    // Queued at this exact position rather than appended.

                    done = Feeder.PutOre(_smelter, player, from, item, index) ? 1 : 0;
                }
                else if (settled && StationCells.IsOre(content) && StationCells.PrefabOf(content) != item.m_dropPrefab.name)
                {
                    done = Feeder.Replace(_smelter, player, from, item, index, StationCells.PrefabOf(content)) ? 1 : 0;
                }
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                return;
            }

            // Leaves the drag alone when nothing went in, or when the base window's drag already
            // changed during the put.
            if (done <= 0 || gui.m_dragItem != item)
            {
                return;
            }

            // Ore puts count one, so dragging 8 ore onto an empty cell leaves 7 carried.
            int left = amount - done;
            if (left > 0 && from.ContainsItem(item))
            {
                gui.SetupDragItem(item, from, Mathf.Min(left, item.m_stack));
            }
            else
            {
                gui.SetupDragItem(null, null, 1);
            }
        }

        private static void OnAutoToggle()
        {
            ZDO zdo = _smelter != null ? SmelterState.Zdo(_smelter) : null;
            if (zdo == null)
            {
                return;
            }

            // The new value flips what the switch shows, not the raw synced value, so a second
            // click inside the window undoes the first.
            bool want = !_auto.Show(SmelterState.AutoStart(zdo));
            SmelterState.RequestAutoStart(_smelter, want);
            _auto.Clicked(want);
            Refresh();
        }

        private static void OnKeepToggle()
        {
            ZDO zdo = _smelter != null ? SmelterState.Zdo(_smelter) : null;
            if (zdo == null)
            {
                return;
            }

            bool want = !_keep.Show(SmelterState.Keep(zdo));
            SmelterState.RequestKeep(_smelter, want);
            _keep.Clicked(want);
            Refresh();
        }

        private static void OnStart()
        {
            if (_smelter == null)
            {
                return;
            }

            // Sends a start request and greys the button for OptimisticFor seconds, or until
            // starting no longer applies.
            SmelterState.RequestStart(_smelter);
            _startUntil = Time.unscaledTime + OptimisticFor;
            Refresh();
        }

        private static void Refresh()
        {
            // Set before the early returns, so a missing ZDO still holds back the next automatic
            // redraw.
            _nextRefresh = Time.unscaledTime + RefreshInterval;

            ZDO zdo = _smelter != null ? SmelterState.Zdo(_smelter) : null;
            if (zdo == null || _panel == null)
            {
                return;
            }

            Smelter smelter = _smelter;
            // Settled before any read, so the cells, fuel and queue below come from the same
            // state.
            Feeder.Settle(smelter, zdo);

            _title.text = Translations.Text(smelter.m_name);

            if (_compact)
            {
                RefreshCompact(smelter, zdo);
                return;
            }

            Feeder.Cells(smelter, zdo, ShownCells, ShownFlight);

            string take = Translations.Text("$jalvator_sw_takeback");

            // Fraction of the current product done: 12 s baked of 30 s per product gives 0.4. Zero
            // seconds per product shows no progress.
            float progress = smelter.m_secPerProduct > 0f ? Mathf.Clamp01(smelter.GetBakeTimer() / smelter.m_secPerProduct) : 0f;

            // Which cell is the one in the oven: the first ore cell from the head of the queue, so its heat and timer follow
            // the cell rather than one fixed slot.

            int head = StationCells.Head(zdo);
            int current = -1;

            // Walks the cells from the head and wraps: with head 3 and five cells it checks 3, 4,
            // 0, 1, 2 and stops at the first settled ore.
            for (int step = 0; step < _count && current < 0; step++)
            {
                int slot = (head + step) % _count;

                if (!ShownFlight[slot] && StationCells.IsOre(ShownCells[slot]))
                {
                    current = slot;
                }
            }

            for (int i = 0; i < _count; i++)
            {
                string content = ShownCells[i];
                ItemDrop.ItemData item = ItemOf(StationCells.PrefabOf(content));

                if (item == null)
                {
                    // A cell whose prefab is unknown or empty is drawn blank, with no tooltip.
                    Show(Cells[i], null, null, -1f, false, "", "");
                    continue;
                }

                bool flight = ShownFlight[i];

                if (StationCells.IsBar(content))
                {
                    int made = StationCells.CountOf(content);
                    // The amount text appears only above one, as made over the item's maximum
                    // stack.
                    Show(Cells[i], item.GetIcon(), made > 1 ? made + "/" + item.m_shared.m_maxStackSize : null, -1f,
                        flight, item.m_shared.m_name, flight ? "" : take);
                    Grey(Cells[i], Lifted(i, content));
                    continue;
                }

                bool active = i == current;
                string tip = flight ? "" : take;

                // The baking cell uses its live timer; any other ore cell shows the progress saved
                // for its prefab. Saving 15 s of a 30 s product adds 50 to the tooltip.
                float resume = active && progress > 0f ? 0f : StationStore.SavedProgress(zdo, StationCells.PrefabOf(content));
                if (resume > 0f && smelter.m_secPerProduct > 0f)
                {
                    tip += "\n" + string.Format(Translations.Text("$jalvator_sw_resumes"), Mathf.RoundToInt(Mathf.Clamp01(resume / smelter.m_secPerProduct) * 100f));
                }

                string timer = null;
                if (active && progress > 0f)
                {
                    // Seconds left, rounded up, written as minutes and padded seconds: 30 s per
                    // product with 12.4 s baked gives 18 s, shown as 0:18; 125 s gives 2:05.
                    int left = Mathf.Max(0, Mathf.CeilToInt(smelter.m_secPerProduct - smelter.GetBakeTimer()));
                    timer = (left / 60) + ":" + (left % 60).ToString("00");
                }

                Show(Cells[i], item.GetIcon(), timer, active && progress > 0f ? progress : -1f, flight, item.m_shared.m_name, tip);
                // Applied after Show, which resets the icon colour.
                Grey(Cells[i], Lifted(i, content));
            }

            Controls(smelter, zdo, take);
        }

        // The box's switches and start, beneath either layout.

        private static void Controls(Smelter smelter, ZDO zdo, string take)
        {
            // Shared by both layouts; draws the fuel cell, switches, start button and status line
            // from the synced state.
            ShowFuel(smelter, zdo, take);

            bool keepOn = _keep.Show(SmelterState.Keep(zdo));
            bool autoOn = _auto.Show(SmelterState.AutoStart(zdo));

            bool running = SmelterState.Running(zdo);
            int queue = Feeder.QueueSize(smelter, zdo);

            // Start is only offered with ore queued, auto-start off and the station not running;
            // in any other state the start window is cleared at once.
            bool startable = queue > 0 && !autoOn && !running;
            if (!startable)
            {
                _startUntil = 0f;
            }

            bool held = startable && Time.unscaledTime < _startUntil;

            _auto.Check.enabled = autoOn;
            _auto.Label.text = Translations.Text("$jalvator_sw_autostart");

            _keep.Check.enabled = keepOn;
            _keep.Label.text = Translations.Text("$jalvator_sw_keep");

            _start.interactable = startable && !held;
            SetLabel(_start, Translations.Text("$jalvator_sw_start"), _start.interactable ? 1f : 0.35f);

            // The waiting status appears when start is on offer and was not clicked in the last
            // few seconds.
            ShowStatus(smelter, zdo, queue, startable && !held);
        }

        private static void RefreshCompact(Smelter smelter, ZDO zdo)
        {
            // Draws the two compact cells from the loaded kind, the queue size and the output
            // amount.
            string take = Translations.Text("$jalvator_sw_takeback");

            string kind = Feeder.LoadedKind(smelter, zdo);
            ItemDrop.ItemData item = ItemOf(kind);
            int queue = Feeder.QueueSize(smelter, zdo);

            float progress = smelter.m_secPerProduct > 0f ? Mathf.Clamp01(smelter.GetBakeTimer() / smelter.m_secPerProduct) : 0f;

            if (item == null || queue <= 0)
            {
                // No known item or an empty queue leaves the input cell blank.
                Show(Cells[InputCell], null, null, -1f, false, "", "");
            }
            else
            {
                int left = Mathf.Max(0, Mathf.CeilToInt(smelter.m_secPerProduct - smelter.GetBakeTimer()));
                // The tooltip carries the time left on the current product, worked out as in the
                // grid view.
                string tip = take + "\n" + (left / 60) + ":" + (left % 60).ToString("00");

                // The amount reads queued over the station's ore limit, and the heat bar shows
                // only once baking has begun.
                Show(Cells[InputCell], item.GetIcon(), queue + "/" + smelter.m_maxOre, progress > 0f ? progress : -1f,
                    false, item.m_shared.m_name, tip);
            }

            int shown = StationOutput.Shown(smelter, zdo, out string output);
            ItemDrop.ItemData product = shown > 0 ? ItemOf(output) : null;

            if (product == null)
            {
                Show(Cells[OutputCell], null, null, -1f, false, "", "");
            }
            else
            {
                // The output amount is written only above one.
                Show(Cells[OutputCell], product.GetIcon(), shown > 1 ? shown.ToString() : null, -1f,
                    false, product.m_shared.m_name, take);
            }

            Controls(smelter, zdo, take);
        }

        // A cell is lifted when it is the one in hand, or when a gathered stack took its kind.

        private static bool Lifted(int cell, string content)
        {
            // A gathered copy (cell -1) greys every cell of its key; a normal lift greys only its
            // own cell.
            return CarryingGhost && (_ghost.Cell == cell || _ghost.Cell < 0 && StationCells.Key(content) == _ghost.Key);
        }

        // Dimmed while the cell's contents are in hand.

        private static void Grey(InventoryElement cell, bool grey)
        {
            // Only visible icons are dimmed; the next Show puts the colour back.
            if (grey && cell.m_icon != null && cell.m_icon.enabled)
            {
                cell.m_icon.color = Color.grey;
            }
        }

        private static void ShowFuel(Smelter smelter, ZDO zdo, string take)
        {
            // Hidden, and left alone, when the station takes no fuel.
            InventoryElement cell = Cells[FuelCell];

            ItemDrop.ItemData fuel = smelter.m_fuelItem != null ? smelter.m_fuelItem.m_itemData : null;
            bool shown = fuel != null && smelter.m_maxFuel > 0;
            cell.gameObject.SetActive(shown);
            if (!shown)
            {
                return;
            }

            float stock = Feeder.Fuel(smelter, zdo);
            // Rounded up after a tiny subtraction: 3.2 shows 4, 3.0 shows 3, and 0.00005 shows 0
            // and is faded.
            int whole = Mathf.CeilToInt(stock - 0.0001f);

            // The take hint appears only from one whole unit, the least that Lift and quick-take
            // will move.
            Show(cell, fuel.GetIcon(), whole + "/" + smelter.m_maxFuel, -1f, whole <= 0,
                fuel.m_shared.m_name, Translations.Text("$jalvator_sw_fuel") +
                                      (smelter.GetFuel() >= 1f ? "\n" + take : ""));

            // Dims the fuel cell while a fuel copy is in hand.
            Grey(cell, CarryingGhost && _ghost.Key == FuelKey);
        }

        // Status is one line, the first condition that explains why the station has stopped.

        private static void ShowStatus(Smelter smelter, ZDO zdo, int queue, bool held)
        {
            // Checked in this order: empty queue, waiting for start, no fuel (only when the
            // station uses fuel), missing roof, blocked smoke, and otherwise smelting.
            string line;
            Color colour;

            if (queue <= 0)
            {
                line = "$jalvator_sw_empty";
                colour = Idle;
            }
            else if (held)
            {
                line = "$jalvator_sw_waiting";
                colour = Warn;
            }
            else if (smelter.m_maxFuel > 0 && Feeder.Fuel(smelter, zdo) <= 0f)
            {
                line = "$jalvator_sw_nofuel";
                colour = Bad;
            }
            else if (smelter.m_requiresRoof && !smelter.m_haveRoof)
            {
                line = "$piece_smelter_reqroof";
                colour = Bad;
            }
            else if (smelter.m_blockedSmoke)
            {
                line = "$jalvator_sw_smoke";
                colour = Bad;
            }
            else
            {
                line = "$jalvator_sw_smelting";
                colour = Ok;
            }

            _status.text = Translations.Text(line);
            _status.color = colour;
        }

        private static ItemDrop.ItemData ItemOf(string prefab)
        {
            // Null and empty names map to no item.
            if (string.IsNullOrEmpty(prefab))
            {
                return null;
            }

            // A cached entry whose data has gone null is looked up again.
            if (Items.TryGetValue(prefab, out ItemDrop.ItemData cached) && cached != null)
            {
                return cached;
            }

            GameObject obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;

            cached = drop != null ? drop.m_itemData : null;
            if (cached != null)
            {
                Items[prefab] = cached;
            }

            return cached;
        }

        /// <summary>
        /// Rewrites one cell whole: icon and fade, amount text (hidden when empty), the durability
        /// bar hidden, the heat bar, and the tooltip. A negative progress hides the heat.
        /// </summary>
        private static void Show(InventoryElement cell, Sprite icon, string amount, float progress, bool faded, string topic, string tip)
        {
            if (cell.m_icon != null)
            {
                cell.m_icon.enabled = icon != null;
                cell.m_icon.sprite = icon;
                cell.m_icon.color = faded ? Faded : Color.white;
            }

            if (cell.m_amount != null)
            {
                cell.m_amount.enabled = !string.IsNullOrEmpty(amount);
                cell.m_amount.text = amount ?? "";
            }

            if (cell.m_durability != null && cell.m_durability.gameObject.activeSelf)
            {
                cell.m_durability.gameObject.SetActive(false);
            }

            // Behind the item's icon, fills upward with the work already done, and is hidden when there is none to show.

            int index = Array.IndexOf(Cells, cell);
            // The heat image is found by the cell's position in Cells, a search over all 61
            // entries.
            Image heat = index >= 0 ? Heat[index] : null;
            if (heat != null)
            {
                bool on = progress > 0f;

                if (heat.gameObject.activeSelf != on)
                {
                    heat.gameObject.SetActive(on);
                }

                if (on)
                {
                    // The bar's top anchor follows progress: at 0.4 it fills the lower 40% of the
                    // cell, inside the 3-pixel inset.
                    heat.rectTransform.anchorMax = new Vector2(1f, Mathf.Clamp01(progress));
                }
            }

            if (cell.m_tooltip != null)
            {
                cell.m_tooltip.Set(topic ?? "", tip ?? "");
            }
        }

        /// <summary>
        /// Builds once per inventory window. A new window tears down the old panel first, and a
        /// window missing any needed part returns false with nothing built.
        /// </summary>
        private static bool EnsureBuilt(InventoryGui gui)
        {
            if (_panel != null && _builtFor == gui)
            {
                return true;
            }

            DestroyAll();

            GameObject prefab = gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
            if (gui.m_container == null || gui.m_container.parent == null || prefab == null || gui.m_takeAllButton == null || gui.m_containerName == null)
            {
                return false;
            }

            _builtFor = gui;
            Items.Clear();

            Vector2 measure = ((RectTransform)prefab.transform).sizeDelta;
            // Cell size comes from the prefab's width, or 64 when that is 8 or less; pitch is the
            // grid's element space, or the cell plus 6 when that space is no bigger than a cell.
            _cell = measure.x > 8f ? measure.x : 64f;
            _space = gui.m_playerGrid.m_elementSpace > _cell ? gui.m_playerGrid.m_elementSpace : _cell + 6f;

            Rect buttonRect = ((RectTransform)gui.m_takeAllButton.transform).rect;
            // The take-all button's size when it measures over 40 by 20, otherwise 134 by 40.
            _buttonSize = buttonRect.width > 40f && buttonRect.height > 20f ? buttonRect.size : new Vector2(134f, 40f);

            _panel = new GameObject(Name, typeof(RectTransform));
            _rect = (RectTransform)_panel.transform;
            _rect.SetParent(gui.m_container.parent, false);
            // Set right after the container box, so the panel draws above it.
            _rect.SetSiblingIndex(gui.m_container.GetSiblingIndex() + 1);
            _rect.anchorMin = _rect.anchorMax = new Vector2(0.5f, 0.5f);
            // Top-left pivot, so setting the world position in Place puts the panel's corner on
            // the box's corner.
            _rect.pivot = new Vector2(0f, 1f);

            Image wood = _panel.AddComponent<Image>();
            CopyWood(wood, gui.m_container.Find("Bkg")?.GetComponent<Image>());

            // Both texts copy the container name's font and colour; the toggle labels built later
            // copy the title, so it must exist first.
            _title = Text("Title", _rect, gui.m_containerName, 24f, TextAlignmentOptions.Left, 14f);
            _status = Text("Status", _rect, gui.m_containerName, Pad, TextAlignmentOptions.Right, 11f);

            // All grid cells are made up front; Layout switches on only the ones in use.
            for (int i = 0; i < MaxCells; i++)
            {
                Cells[i] = NewCell(prefab, i, 0f, 0f, _cell);
            }

            Cells[FuelCell] = NewCell(prefab, FuelCell, 0f, 0f, _cell);

            GameObject sep = new GameObject("Separator", typeof(RectTransform));
            _separator = (RectTransform)sep.transform;
            _separator.SetParent(_rect, false);
            Image sepImage = sep.AddComponent<Image>();
            sepImage.color = new Color(Caption.r, Caption.g, Caption.b, 0.55f);
            sepImage.raycastTarget = false;

            _auto = BuildToggle(prefab, "Autostart", 200f, OnAutoToggle);
            _keep = BuildToggle(prefab, "KeepBars", 200f, OnKeepToggle);
            _start = CloneButton(gui.m_takeAllButton, _rect, "Start", OnStart);

            _count = 10;
            _hasFuel = true;

            Layout();
            // Built hidden; Open shows it.
            _panel.SetActive(false);
            return true;
        }

        /// <summary>
        /// Sizes the panel around a grid of _count cells, a separator and fuel cell when the
        /// station burns fuel, and a footer. With 10 cells, a 64 cell and 70 pitch: 5 columns by 2
        /// rows, a 344 by 134 grid, 474 wide with fuel and 284 tall.
        /// </summary>
        private static void Layout()
        {
            if (_compact)
            {
                LayoutCompact();
                return;
            }

            // Rows round up: 12 cells over 10 columns make 2 rows.
            int columns = _count <= 10 ? OresPerRow : 10;
            int rows = (_count + columns - 1) / columns;

            float gridWidth = (columns - 1) * _space + _cell;
            float gridHeight = (rows - 1) * _space + _cell;
            float top = 54f;

            float sep = Pad + gridWidth + SepGap;
            float right = sep + SepWidth + SepGap;
            float width = _hasFuel ? right + _cell + Pad : Pad + gridWidth + Pad;

            float footerHeight = 64f;
            float footer = Mathf.Max(footerHeight, _buttonSize.y);
            float height = top + gridHeight + RowGap;

            // Never narrower than the footer needs: the label offset, the button, a 12 gap and 230
            // for the switches.
            width = Mathf.Max(width, TitleHeight + _buttonSize.x + 12f + 230f);
            _rect.sizeDelta = new Vector2(width, height + footer + Pad);

            Place(_title.rectTransform, Pad, 14f, width * 0.55f - Pad, TitleHeight);
            Place(_status.rectTransform, width * 0.55f, 14f, width * 0.45f - Pad, TitleHeight);

            for (int i = 0; i < MaxCells; i++)
            {
                bool used = i < _count;
                if (Cells[i].gameObject.activeSelf != used)
                {
                    Cells[i].gameObject.SetActive(used);
                }

                if (used)
                {
                    // Row-major placement: cell 7 over 5 columns sits in column 2 of row 1.
                    Place((RectTransform)Cells[i].transform, Pad + i % columns * _space, top + i / columns * _space, _cell, _cell);
                }
            }

            // The fuel cell is centred on the grid's height, right of the separator.
            Place((RectTransform)Cells[FuelCell].transform, right, top + (gridHeight - _cell) / 2f, _cell, _cell);

            _separator.gameObject.SetActive(_hasFuel);
            Place(_separator, sep, top - 2f, SepWidth, gridHeight + 4f);
            // The switch rows get what is left of the width after the start button.
            float barWidth = width - TitleHeight - _buttonSize.x - 12f;
            float barY = height + (footer - footerHeight) / 2f;

            Place((RectTransform)_auto.Root.transform, Pad, barY, barWidth, ToggleHeight);
            // The label starts at TitleHeight (36), clear of the 26-pixel box.
            Place(_auto.Label.rectTransform, TitleHeight, 0f, barWidth - BoxSize - 10f, ToggleHeight);

            Place((RectTransform)_keep.Root.transform, Pad, barY + ToggleHeight + ToggleGap, barWidth, ToggleHeight);
            Place(_keep.Label.rectTransform, TitleHeight, 0f, barWidth - BoxSize - 10f, ToggleHeight);

            // The start button sits right-aligned and centred on the footer's height.
            Place((RectTransform)_start.transform, width - Pad - _buttonSize.x, height + (footer - _buttonSize.y) / 2f, _buttonSize.x, _buttonSize.y);
        }

        // The single-slot layout: the ore cell, the fuel cell, the separator and the finished product beyond it.

        private static void LayoutCompact()
        {
            // Lays out input, fuel, separator and output in one row. The separator starts SepGap
            // past the last cell's right edge: with a 64 cell and 70 pitch, fuel ends at 152 and
            // the separator sits at 166.
            float rowY = 54f;

            float inputX = Pad;
            float fuelX = Pad + _space;
            float end = fuelX;
            // Without fuel the separator follows the input cell; the fuel cell keeps its position,
            // and ShowFuel hides it.
            if (_hasFuel)
            {
                end += _space;
            }

            float sepX = end - (_space - _cell) + SepGap;
            float right = sepX + SepWidth + SepGap;

            float footerHeight = 64f;
            float footer = Mathf.Max(footerHeight, _buttonSize.y);

            float bodyBottom = rowY + _cell + RowGap;

            float width = Mathf.Max(right + _cell + Pad, TitleHeight + _buttonSize.x + 12f + 230f);
            _rect.sizeDelta = new Vector2(width, bodyBottom + footer + Pad);

            Place(_title.rectTransform, Pad, 14f, width * 0.55f - Pad, TitleHeight);
            Place(_status.rectTransform, width * 0.55f, 14f, width * 0.45f - Pad, TitleHeight);

            for (int i = 0; i < MaxCells; i++)
            {
                // Only the two compact cells stay active; the fuel cell is not in this loop and is
                // shown or hidden by ShowFuel.
                bool used = i == InputCell || i == OutputCell;
                if (Cells[i].gameObject.activeSelf != used)
                {
                    Cells[i].gameObject.SetActive(used);
                }
            }

            Place((RectTransform)Cells[InputCell].transform, inputX, rowY, _cell, _cell);
            Place((RectTransform)Cells[FuelCell].transform, fuelX, rowY, _cell, _cell);
            Place((RectTransform)Cells[OutputCell].transform, right, rowY, _cell, _cell);

            _separator.gameObject.SetActive(true);
            Place(_separator, sepX, rowY - 2f, SepWidth, _cell + 4f);

            float barWidth = width - TitleHeight - _buttonSize.x - 12f;
            float barY = bodyBottom + (footer - footerHeight) / 2f;

            Place((RectTransform)_auto.Root.transform, Pad, barY, barWidth, ToggleHeight);
            Place(_auto.Label.rectTransform, TitleHeight, 0f, barWidth - BoxSize - 10f, ToggleHeight);

            Place((RectTransform)_keep.Root.transform, Pad, barY + ToggleHeight + ToggleGap, barWidth, ToggleHeight);
            Place(_keep.Label.rectTransform, TitleHeight, 0f, barWidth - BoxSize - 10f, ToggleHeight);

            Place((RectTransform)_start.transform, width - Pad - _buttonSize.x, bodyBottom + (footer - _buttonSize.y) / 2f, _buttonSize.x, _buttonSize.y);
        }

        // The cell prefab's extra markers are hidden; only the icon, amount and tooltip are used.

        private static InventoryElement NewCell(GameObject prefab, int index, float x, float y, float size)
        {
            // Clones one base inventory cell into the panel, switches off the markers the panel
            // never uses, gives it a heat bar, and routes its input to the panel's own handlers.
            GameObject obj = Object.Instantiate(prefab, _rect, false);
            obj.name = "Cell" + index;

            Place((RectTransform)obj.transform, x, y, size, size);

            InventoryElement cell = obj.GetComponent<InventoryElement>();
            // Grid position (index, 0) for the cloned cell.
            cell.Initialize(index, 0);

            TMP_Text binding = obj.transform.Find("binding")?.GetComponent<TMP_Text>();
            if (binding != null)
            {
                binding.enabled = false;
            }

            if (cell.m_quality != null)
            {
                cell.m_quality.enabled = false;
            }

            if (cell.m_equiped != null)
            {
                cell.m_equiped.enabled = false;
            }

            if (cell.m_queued != null)
            {
                cell.m_queued.enabled = false;
            }

            if (cell.m_noteleport != null)
            {
                cell.m_noteleport.enabled = false;
            }

            if (cell.m_food != null)
            {
                cell.m_food.enabled = false;
            }

            if (cell.m_dropFocus != null)
            {
                cell.m_dropFocus.enabled = false;
            }

            if (cell.m_selected != null)
            {
                cell.m_selected.SetActive(false);
            }

            Heat[index] = NewHeat(cell);

            // The handler's events name the cell, and the panel does every move itself.

            UIInputHandler handler = obj.GetComponentInChildren<UIInputHandler>();
            if (handler != null)
            {
                // Each lambda captures this call's index, so every cell reports itself; right
                // clicks go straight to OnCell without a quick key, and pointer entry drives
                // sweeps.
                handler.m_onLeftDown += _ => OnLeftDown(index);
                handler.m_onRightDown += _ => OnCell(index, true, false);
                handler.m_onPointerEnter += _ => OnSweep(index);
            }

            // Starts blank, with an empty tooltip.
            Show(cell, null, null, -1f, false, "", "");
            return cell;
        }

        private static Image NewHeat(InventoryElement cell)
        {
            // Shares the icon's parent and takes the icon's sibling slot, which pushes the icon
            // after it so the bar draws behind the icon.
            Transform parent = cell.m_icon != null ? cell.m_icon.transform.parent : cell.transform;

            GameObject obj = new GameObject("JALVATOR_Heat", typeof(RectTransform));
            RectTransform rect = (RectTransform)obj.transform;
            rect.SetParent(parent, false);
            if (cell.m_icon != null)
            {
                rect.SetSiblingIndex(cell.m_icon.transform.GetSiblingIndex());
            }

            // Anchored to the bottom edge with zero height; Show raises the top anchor to set the
            // fill. The offsets keep it 3 pixels in from the left, right and bottom.
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(1f, 0f);

            rect.offsetMin = new Vector2(3f, 3f);
            rect.offsetMax = new Vector2(-3f, 0f);

            Image image = obj.AddComponent<Image>();
            image.sprite = HeatSprite();
            image.type = Image.Type.Simple;
            image.raycastTarget = false;

            obj.SetActive(false);
            return image;
        }

        private static Sprite HeatSprite()
        {
            // One gradient sprite is shared by every heat bar and made on first use.
            if (_heat != null)
            {
                return _heat;
            }

            _heatTexture = NewColumn(128);

            Color[] colours = new Color[128];
            for (int y = 0; y < 128; y++)
            {
                // Red at the bottom to orange at the top; alpha holds at the bottom colour's 0.9
                // up to 88% of the height, then fades to 0.35 at the top row.
                float t = y / 127f;

                colours[y] = Color.Lerp(HeatBottom, HeatTop, t);
                colours[y].a = t < 0.88f ? HeatBottom.a : Mathf.Lerp(HeatBottom.a, 0.35f, (t - 0.88f) / 0.12f);
            }

            _heatTexture.SetPixels(colours);
            _heatTexture.Apply();

            // The rect covers the full 1 by 128 column.
            _heat = Sprite.Create(_heatTexture, new Rect(0f, 0f, 1f, 128f), new Vector2(0.5f, 0.5f), 100f);
            return _heat;
        }

        private static Texture2D NewColumn(int height)
        {
            // A single-pixel-wide column; bilinear filtering blends the rows and clamping stops
            // the ends from wrapping.
            Texture2D texture = new Texture2D(1, height, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }

        // A button whose empty box shows a check when on. The whole row is the target.

        private static Toggle BuildToggle(GameObject prefab, string name, float maxWidth, UnityAction onClick)
        {
            // Builds a row with a transparent target image and a Button carrying onClick, a
            // darkened box using the cell prefab's sprite, a check image inside it, and a label.
            GameObject row = new GameObject(name, typeof(RectTransform));
            RectTransform rowRect = (RectTransform)row.transform;
            rowRect.SetParent(_rect, false);
            Place(rowRect, Pad, 0f, maxWidth, ToggleHeight);

            Image target = row.AddComponent<Image>();

            // Transparent, because an image is what makes Unity treat the row as a uGUI target at all.

            target.color = new Color(0f, 0f, 0f, 0f);

            Button button = row.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(onClick);

            GameObject box = new GameObject("Box", typeof(RectTransform));
            RectTransform boxRect = (RectTransform)box.transform;
            boxRect.SetParent(rowRect, false);
            Place(boxRect, 0f, 2f, BoxSize, BoxSize);

            Image boxImage = box.AddComponent<Image>();
            Image boxSource = prefab.GetComponent<Image>();
            if (boxSource != null)
            {
                boxImage.sprite = boxSource.sprite;
                boxImage.type = boxSource.type;
            }

            // Darkens the box, and like the check and label it ignores raycasts, so every click
            // reaches the row's button.
            boxImage.color = new Color(0f, 0f, 0f, 0.55f);
            boxImage.raycastTarget = false;

            GameObject checkObj = new GameObject("Check", typeof(RectTransform));
            RectTransform checkRect = (RectTransform)checkObj.transform;
            checkRect.SetParent(boxRect, false);
            checkRect.anchorMin = Vector2.zero;
            checkRect.anchorMax = Vector2.one;
            // The check fills the box less a 3-pixel margin on each side.
            checkRect.offsetMin = new Vector2(3f, 3f);
            checkRect.offsetMax = new Vector2(-3f, -3f);

            Toggle result = new Toggle { Root = row, Check = checkObj.AddComponent<Image>() };
            result.Check.sprite = TickSprite();
            result.Check.raycastTarget = false;

            // Styled from _title, so the title must be built before any toggle.
            result.Label = Text("Label", rowRect, _title, Pad, TextAlignmentOptions.Left, 11f);
            Place(result.Label.rectTransform, TitleHeight, 0f, maxWidth - BoxSize - 10f, ToggleHeight);
            result.Label.color = Caption;

            return result;
        }

        private static Sprite TickSprite()
        {
            // Drawn once and shared by both switches.
            if (_tick != null)
            {
                return _tick;
            }

            const int size = 32;

            _tickTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            _tickTexture.filterMode = FilterMode.Bilinear;
            _tickTexture.wrapMode = TextureWrapMode.Clamp;

            Color32[] pixels = new Color32[size * size];
            Vector2 a = new Vector2(6f, 17f);
            Vector2 b = new Vector2(13f, 9f);
            Vector2 c = new Vector2(26f, 25f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Each pixel's alpha comes from its distance to the two strokes a–b and b–c:
                    // full within 2.2 pixels, fading to nothing at 3.2, which smooths the edges.
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    float dist = Mathf.Min(DistanceToSegment(p, a, b), DistanceToSegment(p, b, c));
                    float alpha = Mathf.Clamp01(3.2f - dist);
                    pixels[y * size + x] = new Color32(255, 214, 128, (byte)(alpha * 255f));
                }
            }

            _tickTexture.SetPixels32(pixels);
            _tickTexture.Apply();

            _tick = Sprite.Create(_tickTexture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            return _tick;
        }

        private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            // Projects p onto the line through a and b, clamps to the segment's ends, and measures
            // to that point.
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + t * ab);
        }

        // Top-left anchored, with y measured downward from the top edge.

        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // Both anchors at the parent's top-left, so y is given as a positive distance down and
            // negated here.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, -y);
        }

        private static void CopyWood(Image target, Image wood)
        {
            // Copies the base box's sprite, material, colour and pixels-per-unit, so the panel
            // matches it; without one it falls back to a flat dark colour.
            if (wood != null)
            {
                target.sprite = wood.sprite;
                target.type = wood.type;
                target.material = wood.material;
                target.color = wood.color;
                target.pixelsPerUnitMultiplier = wood.pixelsPerUnitMultiplier;
            }
            else
            {
                target.color = new Color(0.15f, 0.1f, 0.07f, 0.98f);
            }
        }

        private static TMP_Text Text(string name, Transform parent, TMP_Text style, float size, TextAlignmentOptions alignment, float minSize)
        {
            // Builds a label copying font, material and colour from style when one is given. It
            // shrinks from size down to minSize instead of wrapping, ends in an ellipsis when
            // still too long, and lets clicks pass through.
            GameObject obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(parent, false);

            TextMeshProUGUI text = obj.AddComponent<TextMeshProUGUI>();
            if (style != null)
            {
                text.font = style.font;
                text.fontSharedMaterial = style.fontSharedMaterial;
                text.color = style.color;
            }

            text.fontSize = size;
            text.enableAutoSizing = true;
            text.fontSizeMax = size;
            text.fontSizeMin = minSize;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.alignment = alignment;
            text.raycastTarget = false;
            return text;
        }

        // A clone of the game's own button. The template's gamepad script is switched off only around the instantiate, and the
        // clone's gamepad, input hint, localisation and tooltip components are stripped.

        private static Button CloneButton(Button template, Transform parent, string name, UnityAction onClick)
        {
            // Switches the template's gamepad script off only while instantiating, then restores
            // its earlier state, so the template is left as it was.
            UIGamePad pad = template.GetComponent<UIGamePad>();
            bool wasEnabled = pad != null && pad.enabled;
            if (pad != null)
            {
                pad.enabled = false;
            }

            Button button = Object.Instantiate(template, parent, false);
            if (pad != null)
            {
                pad.enabled = wasEnabled;
            }

            button.name = "JALVATOR_SmelterWindow_" + name;

            // DestroyImmediate removes these at once, before the clone is used in this same frame.
            foreach (UIGamePad scan in button.GetComponentsInChildren<UIGamePad>(true))
            {
                if (scan.m_hint != null)
                {
                    Object.DestroyImmediate(scan.m_hint.gameObject);
                }

                Object.DestroyImmediate(scan);
            }

            foreach (UIInputHint hint in button.GetComponentsInChildren<UIInputHint>(true))
            {
                Object.DestroyImmediate(hint);
            }

            foreach (Localize localize in button.GetComponentsInChildren<Localize>(true))
            {
                Object.DestroyImmediate(localize);
            }

            foreach (UITooltip tip in button.GetComponentsInChildren<UITooltip>(true))
            {
                Object.DestroyImmediate(tip);
            }

            // The clone's label shrinks to fit rather than wrapping, never growing past its printed size.

            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                if (!label.enableAutoSizing)
                {
                    // Only a label that wasn't auto-sizing takes its current size as the maximum;
                    // an auto-sizing label keeps its own.
                    label.fontSizeMax = label.fontSize;
                }

                label.enableAutoSizing = true;

                label.fontSizeMin = Mathf.Min(10f, label.fontSizeMax);

                label.textWrappingMode = TextWrappingModes.NoWrap;
            }

            // A fresh event drops any handlers copied from the template, leaving onClick as the
            // only one.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);
            button.gameObject.SetActive(true);
            return button;
        }

        // Writes only when the words or the fade change.

        private static void SetLabel(Button button, string label, float alpha)
        {
            // Changes the button's text and alpha only when they differ, so steady values don't
            // rebuild the text on every refresh.
            TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
            if (text == null)
            {
                return;
            }

            if (text.text != label)
            {
                text.text = label;
            }

            if (!Mathf.Approximately(text.alpha, alpha))
            {
                text.alpha = alpha;
            }
        }

        /// <summary>
        /// Clears any copy in hand, destroys the panel and both drawn sprites with their textures,
        /// and resets the references EnsureBuilt and Tick test, so the next Open builds from
        /// scratch.
        /// </summary>
        internal static void DestroyAll()
        {
            ReturnHand(true);

            if (_panel != null)
            {
                Object.Destroy(_panel);
            }

            if (_tick != null)
            {
                Object.Destroy(_tick);
            }

            if (_tickTexture != null)
            {
                Object.Destroy(_tickTexture);
            }

            if (_heat != null)
            {
                Object.Destroy(_heat);
            }

            if (_heatTexture != null)
            {
                Object.Destroy(_heatTexture);
            }

            _heat = null;
            _heatTexture = null;
            // Drops the heat images, which went with the panel.
            Array.Clear(Heat, 0, Heat.Length);

            _panel = null;
            _rect = null;
            _auto = null;
            _keep = null;
            _tick = null;
            _tickTexture = null;
            _builtFor = null;
            _smelter = null;
            Items.Clear();
        }
    }
}
