using System.Collections.Generic;
using JALVATOR.SmelterChests.Compat;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace JALVATOR.SmelterChests.UI
{
    /// The smelter's window: two rows of cells for ore and bars, a rule, one cell for fuel, the
    /// smelter's toggles and a start button, laid at the top-left corner of the vanilla container grid.
    internal static class SmelterPanel
    {
        private const int SlotCount = 10;
        private const int OresPerRow = 5;
        private const float Pad = 18f;
        private const float TitleHeight = 36f;
        private const float SepGap = 14f;
        private const float SepWidth = 2f;
        private const float RowGap = 14f;
        private const float BoxSize = 26f;
        private const float RefreshInterval = 0.1f;
        // A click is answered locally, at once. The host's copy arrives over the network and is
        // allowed to disagree for a moment while the two catch up.
        private const float OptimisticFor = 3f;
        private static readonly Color Caption = new Color(0.8f, 0.68f, 0.5f);
        private static readonly Color Ok = new Color(0.62f, 0.86f, 0.45f);
        private static readonly Color Warn = new Color(1f, 0.7f, 0.25f);
        private static readonly Color Bad = new Color(1f, 0.38f, 0.32f);
        private static readonly Color Idle = new Color(0.72f, 0.72f, 0.72f);
        private static readonly Color Faded = new Color(1f, 1f, 1f, 0.28f);
        /// <summary>
        /// One entry more than SlotCount: indices 0 to 9 are the ore and bar cells, and index 10 is
        /// the fuel cell.
        /// </summary>
        private static readonly InventoryElement[] Cells = new InventoryElement[SlotCount + 1];
        private static readonly Image[] Heat = new Image[SlotCount + 1];
        private static readonly Vector3[] Corners = new Vector3[4];
        private const float ToggleHeight = 30f;
        private const float ToggleGap = 4f;

        private static InventoryGui _builtFor;
        private static GameObject _panel;
        private static RectTransform _rect;
        private static TMP_Text _title;
        private static TMP_Text _status;
        private static Button _start;
        private static Toggle _auto;
        private static Toggle _keep;
        private static Texture2D _tickTexture;
        private static Sprite _tick;
        /// <summary>
        /// Cells already taken from by the current sweep.
        /// </summary>
        private static readonly HashSet<int> Swept = new HashSet<int>();
        /// <summary>
        /// Filled on each Refresh and read by every click, so a click acts on what was last drawn.
        /// A cell flagged in flight is drawn faded and can never be lifted, gathered or replaced.
        /// </summary>
        private static readonly string[] ShownCells = new string[SlotCount];
        private static readonly bool[] ShownFlight = new bool[SlotCount];
        /// <summary>
        /// Item data by prefab name, cleared whenever the window is rebuilt.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop.ItemData> Items =
            new Dictionary<string, ItemDrop.ItemData>();
        private static Texture2D _heatTexture;
        private static Sprite _heat;
        private static readonly Color HeatBottom = new Color(0.6f, 0.04f, 0.02f, 0.9f);
        private static readonly Color HeatTop = new Color(1f, 0.55f, 0.12f, 0.9f);

        private static Smelter _smelter;
        private static Vector3 _anchor;
        private static float _nextRefresh;
        private static float _startUntil;

        // Two clicks on the same cell within this time count as a double click.
        private const float DoubleClickTime = 0.35f;
        /// <summary>
        /// −1 means there was no earlier click to pair with.
        /// </summary>
        private static int _lastClickCell = -1;
        private static float _lastClickTime;

        private static int FuelCell => SlotCount;

        // What the cursor is carrying, for moving a row of the smelter between its cells. It uses
        // the very slot the picked-up drag uses, vanilla's dragItem/dragInventory, so everything
        // that already respects that - the drop handlers, Discard, the closed inventory each
        // putting it away - keeps this safe too.
        private const string FuelKey = "fuel";
        private static Inventory _hand;
        private static Ghost _ghost;

        private sealed class Ghost
        {
            internal int Cell;     // the cell it came from, or -1 if gathered from all of them
            internal string Key;
            internal int Amount;
        }

        /// Opens the window on this smelter. False when it cannot, and the caller then leaves the
        /// interaction to vanilla.
        internal static bool Open(Smelter smelter, Switch used)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || Player.m_localPlayer == null || InventoryGui.IsVisible()
                || !EnsureBuilt(gui))
            {
                return false;
            }

            SmelterState.EnsureRegistered(smelter);
            _smelter = smelter;
            _anchor = used.transform.position;
            // Pending clicks from a smelter opened before must not carry over onto this one.
            _auto.Until = 0f;
            _keep.Until = 0f;
            _startUntil = 0f;

            // Show(null, ...) is what vanilla does itself when nothing is open: it rims the station
            // and the visible flag, with no container behind it.
            gui.Show((Container)null, 1);
            _panel.SetActive(true);
            Place(gui);
            Refresh();
            return true;
        }

        /// Closes the window once the setting turns it off.
        internal static void CloseIfDisabled()
        {
            if (!ModConfig.Window.Value && _panel != null && _panel.activeSelf) Close();
        }

        internal static void Tick()
        {
            // Runs before the open check, so a ghost left on the cursor is still put away after
            // the window has closed.
            ReturnHand();
            // With no smelter and no visible panel, there is nothing else to keep up to date.
            if (_smelter == null && (_panel == null || !_panel.activeSelf)) return;

            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            // Replaces vanilla's auto-close rather than adding another: that one also requires the
            // cursor to have been dragged away from its spawn point, which an interaction never does.
            bool open = ModConfig.Window.Value
                && gui != null && gui == _builtFor && _panel != null
                && player != null && !player.IsDead()
                && _smelter != null && SmelterState.Zdo(_smelter) != null
                && gui.m_animator.GetBool("visible") && gui.m_currentContainer == null
                && Vector3.Distance(player.transform.position, _anchor) <= gui.m_autoCloseDistance + 1f;

            if (!open)
            {
                Close();
                return;
            }

            Place(gui); // the vanilla window is resized with the view
            // A sweep lasts as long as the button is held. Forgetting the visited cells on release
            // lets the next sweep visit them again.
            if (Swept.Count > 0 && !MouseTweaksCompat.LeftButtonHeld()) Swept.Clear();
            if (Time.unscaledTime >= _nextRefresh) Refresh();
        }

        private static void Close()
        {
            _smelter = null;
            Swept.Clear();
            if (_panel != null && _panel.activeSelf) _panel.SetActive(false);
        }

        /// Sits at the top-left corner of the vanilla container grid.
        private static void Place(InventoryGui gui)
        {
            gui.m_container.GetWorldCorners(Corners);
            Vector3 target = Corners[1];
            // Moved only beyond 0.1 units (0.01 squared), so a steady window is not re-laid out
            // every frame.
            if ((_rect.position - target).sqrMagnitude > 0.01f) _rect.position = target;
        }

        /// Anything the smelter takes goes in through the window; anything else is swallowed.
        /// Only while the window is showing.
        internal static bool MoveIn(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (_smelter == null || _panel == null || !_panel.activeSelf || player == null) return false;

            if (Feeder.IsOre(_smelter, item))
            {
                Feeder.AddOre(_smelter, player, player.GetInventory(), item, item.m_stack);
            }
            else if (Feeder.IsFuel(_smelter, item))
            {
                Feeder.AddFuel(_smelter, player, player.GetInventory(), item, item.m_stack);
            }
            else
            {
                // Returning true here too marks the move as handled while the window shows.
                return true; // not ours
            }

            Refresh();
            return true;
        }

        private static void OnLeftDown(int index)
        {
            InventoryGui gui = InventoryGui.instance;
            bool dragging = gui != null && gui.m_dragItem != null;
            // A sweep dragged over the grid arrives here as its own left-down per cell.
            bool swept = MouseTweaksCompat.CtrlHeld() || MouseTweaksCompat.KeyHeld();

            bool doubleClick = index == _lastClickCell
                && Time.unscaledTime - _lastClickTime < DoubleClickTime;

            // Recorded on every click, so any two clicks in a row on the same cell can pair up.
            _lastClickCell = index;
            _lastClickTime = Time.unscaledTime;

            // A double click while carrying gathers the same item from every cell, as vanilla does.
            if (doubleClick && dragging && _ghost != null && !swept && index < SlotCount
                && MouseTweaksCompat.Installed())
            {
                Gather(gui);
                // Reset, so a third quick click does not count as a second double click.
                _lastClickCell = -1;
            }
            else
            {
                // A sweep's first cell is recorded here, so OnSweep does not take from it a second
                // time when the pointer enters it.
                if (!dragging && swept) Swept.Add(index);
                OnCell(index, false, swept);
            }
        }

        internal static Inventory Hand => _hand;

        /// <summary>
        /// The ghost counts as carried only while vanilla's drag is still the hand's item. A drag
        /// replaced by anything else ends it.
        /// </summary>
        internal static bool CarryingGhost
        {
            get
            {
                InventoryGui gui = InventoryGui.instance;
                return _ghost != null && _hand != null
                    && gui != null && gui.m_dragInventory == _hand && gui.m_dragItem != null;
            }
        }

        /// Left moves a row, right a single one, the way vanilla splits a stack.
        private static void Lift(int index, bool right)
        {
            InventoryGui gui = InventoryGui.instance;
            string key; int amount; string prefab;

            if (index < SlotCount)
            {
                string shown = ShownCells[index];
                // A cell in flight, or one holding neither ore nor bars, cannot be lifted.
                if (ShownFlight[index] || !(StationCells.IsOre(shown) || StationCells.IsBar(shown))) return;
                key = StationCells.Key(shown);
                prefab = StationCells.PrefabOf(shown);
                // A whole stack of bars on a left click; one of anything otherwise.
                amount = StationCells.IsBar(shown) && !right ? StationCells.CountOf(shown) : 1;
            }
            else
            {
                // Only whole units of burning fuel can be lifted: 2.7 gives 2.
                int burning = Mathf.FloorToInt(_smelter.GetFuel());
                if (burning <= 0 || _smelter.m_fuelItem == null) return;
                key = FuelKey;
                prefab = _smelter.m_fuelItem.gameObject.name;
                amount = right ? 1 : burning;
            }

            GameObject prefabObject = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (prefabObject == null) return;

            // A single 1 by 1 inventory, created once and reused for every lift.
            if (_hand == null) _hand = new Inventory("JALVATOR_SmelterWindow_Hand", null, 1, 1);
            // Emptied first, so it never holds more than the stack just lifted.
            _hand.RemoveAll();
            // When the prefab adds nothing, no ghost is made and the cursor is left untouched.
            if (!_hand.AddItem(prefabObject, amount) || _hand.NrOfItems() == 0)
            {
                _hand.RemoveAll();
                return;
            }

            // The ghost is set before the drag, because CarryingGhost needs both.
            _ghost = new Ghost { Cell = index, Key = key, Amount = amount };
            gui.SetupDragItem(_hand.GetAllItems()[0], _hand, amount);
        }

        private static void DropGhost()
        {
            InventoryGui gui = InventoryGui.instance;
            _ghost = null;
            _hand?.RemoveAll();
            // Vanilla's drag is cleared only when it is the hand's. A drag from any other
            // inventory is left alone.
            if (gui != null && gui.m_dragInventory == _hand && _hand != null) gui.SetupDragItem(null, null, 1);
        }

        /// Takes what was handed over off the cursor, by the amount rather than by what is left
        /// there, since the inventory it was dropped onto is the player's own.
        private static void Spend(int amount)
        {
            InventoryGui gui = InventoryGui.instance;
            // The cursor's stack is rewritten from the ghost's own count. Carrying 20 and spending
            // 5 leaves 15, and the 15 is written back both into the item and into the drag.
            _ghost.Amount -= amount;
            ItemDrop.ItemData item = _hand.NrOfItems() > 0 ? _hand.GetAllItems()[0] : null;
            if (_ghost.Amount <= 0 || item == null) DropGhost();
            else
            {
                item.m_stack = _ghost.Amount;
                gui.SetupDragItem(item, _hand, _ghost.Amount);
            }
        }

        /// Every cell that still holds what is being carried, up to what one stack of it can be -
        /// the same double-click vanilla uses to gather a recipe's ingredient.
        private static void Gather(InventoryGui gui)
        {
            ItemDrop.ItemData drag = gui.m_dragItem;
            if (_ghost.Key == FuelKey || drag == null) return;
            int held = 0;
            for (int i = 0; i < SlotCount; i++)
                if (!ShownFlight[i] && StationCells.Key(ShownCells[i]) == _ghost.Key) held += StationCells.CountOf(ShownCells[i]);

            // The total is capped at one stack, and at least 1 even when the item's max stack
            // reads 0. Three cells of 20 with a max of 50 gather 50.
            held = Mathf.Min(held, Mathf.Max(1, drag.m_shared.m_maxStackSize));
            // A total no bigger than what is already carried leaves the ghost as it was, pointing
            // at its own cell.
            if (held <= _ghost.Amount) return; // nothing there, or nothing new

            // Every cell still holding what is being carried: the one it came from may already be
            // empty, which is the commonest way to end up here.
            _ghost.Cell = -1;
            _ghost.Amount = held;
            drag.m_stack = held;
            gui.SetupDragItem(drag, _hand, held);
            Refresh();
        }

        private static void PutGhost(int index)
        {
            Ghost carried = _ghost;
            // Dropping on the cell it came from, on the fuel cell, or carrying fuel at all moves
            // nothing: the ghost is just put away.
            if (index == carried.Cell || carried.Key == FuelKey || index >= SlotCount) { DropGhost(); return; }
            SmelterState.RequestMove(_smelter, carried.Cell, carried.Key, index, carried.Amount);
            // The ghost is put away whatever the request's outcome, and the next refresh shows
            // what the host made of it.
            DropGhost();
        }

        /// A move into an inventory grid by vanilla's own hands: a drop into a slot of the local
        /// player's bag. The grid is vanilla's, so a specific slot comes with it; only the removal
        /// is ours.
        internal static bool PutGhostInInventory(InventoryGrid grid, Vector2i pos)
        {
            if (!CarryingGhost) return false;

            Player player = Player.m_localPlayer;
            if (_smelter == null || player == null || grid == null
                || grid.GetInventory() != player.GetInventory())
            {
                // A drop onto any inventory other than the player's bag cancels the carry. True is
                // still returned, so the drop is treated as handled.
                DropGhost();
                return true;
            }

            // Never more than the ghost, whatever the vanilla drag count says.
            int amount = Mathf.Clamp(InventoryGui.instance.m_dragAmount, 1, _ghost.Amount);
            // Taken first and only then spent from the cursor, since Spend may put the ghost away
            // and TakeGhost reads it.
            TakeGhost(player, amount, Feeder.Destination.Cell, pos);
            Spend(amount);
            Refresh();
            return true;
        }

        /// What vanilla does with a picked-up item that is not dropped onto anything.
        internal static bool DropGhostOnGround(Inventory inventory, int amount)
        {
            // Only a drop of the hand's own item counts. Any other item is left to vanilla.
            if (!CarryingGhost || inventory != _hand) return false;

            Player player = Player.m_localPlayer;
            if (_smelter != null && player != null)
            {
                amount = Mathf.Clamp(amount, 1, _ghost.Amount);
                TakeGhost(player, amount, Feeder.Destination.Ground, default);
                Spend(amount);
                Refresh();
            }
            else DropGhost();
            return true;
        }

        /// By key rather than by cell when gathered, because one thing can then be taken out of
        /// every cell at once.
        private static void TakeGhost(Player player, int amount, Feeder.Destination to, Vector2i pos)
        {
            Ghost ghost = _ghost;
            if (ghost.Key == FuelKey) { Feeder.TakeFuel(_smelter, player, amount, to, pos); return; }
            if (ghost.Cell < 0) { Feeder.TakeAll(_smelter, player, ghost.Key, amount, to, pos); return; }

            // The exact copy when the cell still holds it, else any cell still running that ingredient.
            string content = ShownCells[ghost.Cell];
            // The fallback content is built from the key and the amount, for when the original
            // cell has changed since the lift.
            Feeder.Take(_smelter, player, ghost.Cell,
                StationCells.Key(content) == ghost.Key ? content : ghost.Key + ":" + amount, amount, to, pos);
        }

        /// The ghost is put away unless it is still being carried over the open inventory.
        private static void ReturnHand(bool force = false)
        {
            // Nothing to put away once the hand is empty and there is no ghost.
            if (_hand == null || (_hand.NrOfItems() == 0 && _ghost == null)) return;
            // Without force, the ghost survives only while the inventory is open and vanilla's
            // drag is still the item held in the hand. Any other state puts it away.
            if (!force && CarryingGhost && InventoryGui.IsVisible() && _hand.ContainsItem(InventoryGui.instance.m_dragItem))
                return;
            DropGhost();
        }

        private static void OnSweep(int index)
        {
            InventoryGui gui = InventoryGui.instance;
            if (_smelter == null || gui == null || gui.m_dragItem != null
                || !MouseTweaksCompat.SweepHeld() || !Swept.Add(index)) return;
            OnCell(index, false, true);
        }

        private static void OnCell(int index, bool right, bool quick)
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (_smelter == null || gui == null || player == null) return;

            // The host's copy before the transfer is computed, so the click lands on what it shows.
            Refresh();
            // The order matters here. The ghost is dropped first, then a vanilla drag, then a
            // plain click lifts, and only a quick click (ctrl or a sweep) sends the stack straight
            // to the bag.
            if (CarryingGhost) PutGhost(index);
            else if (gui.m_dragItem != null) PutDragged(gui, player, index);
            else if (!quick) Lift(index, right); // the cursor picks the stack up, as in vanilla
            else if (index < SlotCount)
            {
                string content = ShownCells[index];
                if (!ShownFlight[index] && (StationCells.IsOre(content) || StationCells.IsBar(content)))
                {
                    // A whole stack of bars on a left click; one of anything otherwise.
                    int amount = StationCells.IsBar(content) && !right ? StationCells.CountOf(content) : 1;
                    Feeder.Take(_smelter, player, index, content, amount, Feeder.Destination.Bag, default);
                }
            }
            else if (index == FuelCell)
            {
                int burning = Mathf.FloorToInt(_smelter.GetFuel());
                if (burning > 0) Feeder.TakeFuel(_smelter, player, right ? 1 : burning, Feeder.Destination.Bag, default);
            }

            Refresh();
        }

        /// What was carried, as far as the host could tell. By the reference as well as the count:
        /// whatever was put back in must not be taken as what was dropped.
        private static void PutDragged(InventoryGui gui, Player player, int index)
        {
            ItemDrop.ItemData item = gui.m_dragItem;
            Inventory origin = gui.m_dragInventory;
            int amount = gui.m_dragAmount;
            // A drag whose item is no longer in its inventory is ignored rather than fed from
            // nowhere.
            if (origin == null || !origin.ContainsItem(item)) return;

            // The fuel cell has no content string, so ore dropped there falls through to the
            // refusal message.
            string content = index < SlotCount ? ShownCells[index] : null;
            bool landsInPlace = index < SlotCount && !ShownFlight[index];

            int sent;
            if (Feeder.IsFuel(_smelter, item)) sent = Feeder.AddFuel(_smelter, player, origin, item, amount);
            else if (content != null && Feeder.IsOre(_smelter, item))
            {
                // An empty cell takes exactly one ore per drop, and a replacement also counts as
                // one. Whatever else was being dragged stays on the cursor.
                if (content == "") sent = Feeder.PutOre(_smelter, player, origin, item, index) ? 1 : 0;
                else if (landsInPlace && StationCells.IsOre(content) && StationCells.PrefabOf(content) != item.m_dropPrefab.name)
                    sent = Feeder.Replace(_smelter, player, origin, item, index, StationCells.PrefabOf(content)) ? 1 : 0;
                else sent = 0;
            }
            // Not something the station takes here. Vanilla's line for exactly this.
            else
            {
                player.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                return;
            }

            // When the drag was changed while the transfer ran, the cursor is left as the transfer
            // left it.
            if (sent <= 0 || gui.m_dragItem != item) return;

            // What is left stays picked up; one that was the last of them does not.
            int left = amount - sent;
            // Dragging 10 and sending 1 keeps 9 picked up, though never more than the item's stack
            // still holds.
            if (left > 0 && origin.ContainsItem(item)) gui.SetupDragItem(item, origin, Mathf.Min(left, item.m_stack));
            else gui.SetupDragItem(null, null, 1);
        }

        private static void OnAutoToggle()
        {
            ZDO zdo = _smelter ? SmelterState.Zdo(_smelter) : null;
            if (zdo == null) return;

            // The wanted value is the opposite of what the box currently shows, including a
            // pending click, not the opposite of the host's value. Otherwise a fast second click
            // would send the same value again.
            bool wanted = !_auto.Show(SmelterState.AutoStart(zdo));
            SmelterState.RequestAutoStart(_smelter, wanted);
            _auto.Clicked(wanted);
            Refresh();
        }

        private static void OnKeepToggle()
        {
            ZDO zdo = _smelter ? SmelterState.Zdo(_smelter) : null;
            if (zdo == null) return;

            bool wanted = !_keep.Show(SmelterState.Keep(zdo));
            SmelterState.RequestKeep(_smelter, wanted);
            _keep.Clicked(wanted);
            Refresh();
        }

        private static void OnStart()
        {
            if (_smelter == null) return;
            SmelterState.RequestStart(_smelter);
            _startUntil = Time.unscaledTime + OptimisticFor;
            Refresh();
        }

        private static void Refresh()
        {
            // Scheduled even when nothing can be shown, so a missing smelter is not retried every
            // frame.
            _nextRefresh = Time.unscaledTime + RefreshInterval;
            if (_smelter == null || _panel == null) return;

            ZDO zdo = SmelterState.Zdo(_smelter);
            if (zdo == null) return;

            Smelter smelter = _smelter;
            // Settled before the cells are read, so what is drawn and clicked is the state after
            // settling.
            Feeder.Settle(smelter, zdo);
            Feeder.Cells(smelter, zdo, ShownCells, ShownFlight);

            _title.text = Translations.Text(smelter.m_name);
            string take = Translations.Text("$jalvator_sw_takeback");

            // Progress is the bake timer as a share of one product's time, held to 0..1, and 0
            // when the time per product is not positive, so there is never a division by zero. A
            // timer of 15 against 30 seconds per product gives 0.5.
            float progress = smelter.m_secPerProduct > 0f
                ? Mathf.Clamp01(smelter.GetBakeTimer() / smelter.m_secPerProduct) : 0f;
            int active = StationCells.Head(zdo);
            // Only one cell shows the bar and the time left. Starting at the head and going round
            // the ten cells, it is the first ore cell whose content is not in flight. With the
            // head at 8, the cells are tried in the order 8, 9, 0, 1 and so on.
            int front = -1;
            for (int step = 0; step < SlotCount && front < 0; step++)
            {
                int t = (active + step) % SlotCount;
                if (!ShownFlight[t] && StationCells.IsOre(ShownCells[t])) front = t;
            }

            for (int i = 0; i < SlotCount; i++)
            {
                string content = ShownCells[i];
                ItemDrop.ItemData item = ItemOf(StationCells.PrefabOf(content));
                // A cell whose prefab is empty or unknown is drawn blank.
                if (item == null) { Show(Cells[i], null, null, -1f, false, "", ""); continue; }

                bool flying = ShownFlight[i];
                if (StationCells.IsBar(content))
                {
                    int count = StationCells.CountOf(content);
                    // No progress bar: bars are finished.
                    Show(Cells[i], item.GetIcon(), count > 1 ? count + "/" + item.m_shared.m_maxStackSize : null, -1f,
                        flying, item.m_shared.m_name, flying ? "" : take);
                    // Greyed after Show, because Show resets the icon colour to white or faded.
                    Grey(Cells[i], Lifted(i, content));
                    continue;
                }

                bool baking = i == front;
                string tip = flying ? "" : take;
                // The copy being measured reports 0 here, so its tip never offers a resume
                // percentage alongside the live bar.
                float shown = baking && progress > 0f ? 0f : StationStore.SavedProgress(zdo, StationCells.PrefabOf(content));
                // Saved progress is named only on a copy that is not being measured right now.
                if (shown > 0f && smelter.m_secPerProduct > 0f)
                    tip += "\n" + string.Format(Translations.Text("$jalvator_sw_resumes"),
                        Mathf.RoundToInt(Mathf.Clamp01(shown / smelter.m_secPerProduct) * 100f));

                string time = null;
                if (baking && progress > 0f)
                {
                    // Whole seconds left, rounded up and never below zero if the timer has run
                    // past the product time. 30 minus 12.3 gives 18, shown as "0:18", and 125 is
                    // shown as "2:05".
                    int total = Mathf.Max(0, Mathf.CeilToInt(smelter.m_secPerProduct - smelter.GetBakeTimer()));
                    time = (total / 60) + ":" + (total % 60).ToString("00");
                }

                Show(Cells[i], item.GetIcon(), time, baking && progress > 0f ? progress : -1f,
                    flying, item.m_shared.m_name, tip);
                Grey(Cells[i], Lifted(i, content));
            }

            ShowFuel(smelter, zdo, take);

            // Read back what was written, and keep saying so until the host has caught up.
            bool keptNow = _keep.Show(SmelterState.Keep(zdo));
            bool auto = _auto.Show(SmelterState.AutoStart(zdo));
            bool running = SmelterState.Running(zdo);
            int queue = Feeder.QueueSize(smelter, zdo);

            // Start is offered only when there is a queue and nothing would start it otherwise.
            // Clearing _startUntil here means a later chance to start is not hidden behind an old
            // click.
            bool enabled = queue > 0 && !auto && !running;
            if (!enabled) _startUntil = 0f;
            bool starting = enabled && Time.unscaledTime < _startUntil;

            _auto.Check.enabled = auto;
            _auto.Label.text = Translations.Text("$jalvator_sw_autostart");
            _keep.Check.enabled = keptNow;
            _keep.Label.text = Translations.Text("$jalvator_sw_keep");

            // For the optimistic period after a click, the button stays greyed out even though the
            // host may not have started yet.
            _start.interactable = enabled && !starting;
            SetLabel(_start, Translations.Text("$jalvator_sw_start"), _start.interactable ? 1f : 0.35f);

            // "Held" means startable but not started. The status then reads as waiting, ahead of
            // every fuel, roof or smoke check.
            ShowStatus(smelter, zdo, queue, enabled && !starting);
        }

        /// Whether the cell's content is the one on the cursor, or part of a gathered whole.
        private static bool Lifted(int cell, string content)
        {
            return CarryingGhost
                && (_ghost.Cell == cell || (_ghost.Cell < 0 && StationCells.Key(content) == _ghost.Key));
        }

        /// A cell in the middle of being picked up: the mouse's picture with nothing in it is
        /// mistakable for a slot that has just been emptied.
        private static void Grey(InventoryElement cell, bool grey)
        {
            // Only greys. It relies on Show having just reset the colour, and has no effect on a
            // hidden icon.
            if (grey && cell.m_icon != null && cell.m_icon.enabled) cell.m_icon.color = Color.grey;
        }

        private static void ShowFuel(Smelter smelter, ZDO zdo, string take)
        {
            InventoryElement cell = Cells[FuelCell];
            ItemDrop.ItemData fuel = smelter.m_fuelItem != null ? smelter.m_fuelItem.m_itemData : null;
            bool hasFuel = fuel != null && smelter.m_maxFuel > 0;
            cell.gameObject.SetActive(hasFuel);
            if (!hasFuel) return;

            float amount = Feeder.Fuel(smelter, zdo);
            // The small epsilon stops a float that lands a hair above a whole number from showing
            // one unit too many: 3.00005 shows 3, while 2.3 still shows 3.
            int shown = Mathf.CeilToInt(amount - 0.0001f);
            bool empty = shown <= 0;
            string count = shown + "/" + smelter.m_maxFuel;
            string tip = Translations.Text("$jalvator_sw_fuel")
                + (smelter.GetFuel() >= 1f ? "\n" + take : "");
            Show(cell, fuel.GetIcon(), count, -1f, empty, fuel.m_shared.m_name, tip);
            Grey(cell, CarryingGhost && _ghost.Key == FuelKey);
        }

        private static void ShowStatus(Smelter smelter, ZDO zdo, int queue, bool held)
        {
            string text;
            Color color;
            // Checked in this order: only the first condition that applies is named, so a missing
            // roof shows only once there is fuel.
            if (queue <= 0) { text = "$jalvator_sw_empty"; color = Idle; }
            else if (held) { text = "$jalvator_sw_waiting"; color = Warn; }
            else if (smelter.m_maxFuel > 0 && Feeder.Fuel(smelter, zdo) <= 0f) { text = "$jalvator_sw_nofuel"; color = Bad; }
            else if (smelter.m_requiresRoof && !smelter.m_haveRoof) { text = "$piece_smelter_reqroof"; color = Bad; }
            else if (smelter.m_blockedSmoke) { text = "$jalvator_sw_smoke"; color = Bad; }
            else { text = "$jalvator_sw_smelting"; color = Ok; }

            _status.text = Translations.Text(text);
            _status.color = color;
        }

        private static ItemDrop.ItemData ItemOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            // Only found items are cached, so a prefab not yet known is looked up again the next
            // time.
            if (Items.TryGetValue(prefab, out ItemDrop.ItemData cached) && cached != null) return cached;

            GameObject obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
            cached = drop != null ? drop.m_itemData : null;
            if (cached != null) Items[prefab] = cached;
            return cached;
        }

        /// The slot's own pieces, rather than its methods, which expect the game's item component:
        /// here the element is a copy carrying none of it.
        private static void Show(InventoryElement cell, Sprite icon, string amount,
            float progress, bool faded, string topic, string tip)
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
                cell.m_durability.gameObject.SetActive(false);

            // Heat is indexed like Cells, so a cell's bar is found by its position there. A cell
            // not in the array gets none.
            int i = System.Array.IndexOf(Cells, cell);
            Image bar = i >= 0 ? Heat[i] : null;
            if (bar != null)
            {
                bool baking = progress > 0f;
                if (bar.gameObject.activeSelf != baking) bar.gameObject.SetActive(baking);
                // The bar grows from the bottom by moving its top anchor: 0.5 fills half the cell.
                if (baking) bar.rectTransform.anchorMax = new Vector2(1f, Mathf.Clamp01(progress));
            }

            if (cell.m_tooltip != null) cell.m_tooltip.Set(topic ?? "", tip ?? "", null, Vector2.zero);
        }

        private static bool EnsureBuilt(InventoryGui gui)
        {
            // Built once per InventoryGui instance. A new instance gets the whole window rebuilt.
            if (_panel != null && _builtFor == gui) return true;
            // DestroyAll also puts away any ghost held from the old window.
            DestroyAll();

            GameObject prefab = gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
            // Failing here leaves _builtFor unset, so the next Open tries again.
            if (gui.m_container == null || gui.m_container.parent == null || prefab == null
                || gui.m_takeAllButton == null || gui.m_containerName == null) return false;

            _builtFor = gui;
            Items.Clear();

            // Spaced and sized the way the bag's own cells are.
            Vector2 cellSize = ((RectTransform)prefab.transform).sizeDelta;
            // Falls back to 64 when the prefab reports no real size. The pitch is the bag's
            // spacing when wider than a cell, else a 6 unit gap. With 64 and 70 that gives a row
            // of 4 × 70 + 64 = 344 and a height of 70 + 64 = 134.
            float icon = cellSize.x > 8f ? cellSize.x : 64f;
            float pitch = gui.m_playerGrid.m_elementSpace > icon ? gui.m_playerGrid.m_elementSpace : icon + 6f;
            float rowWidth = (OresPerRow - 1) * pitch + icon;
            int rows = SlotCount / OresPerRow;
            float cellsHeight = (rows - 1) * pitch + icon;

            // The rows of cells below the title bar, then the rule, then the fuel cell.
            float cellsTop = TitleHeight + Pad;
            // With the numbers above, the rule sits at 18 + 344 + 14 = 376, fuel at 392, and the
            // width is 392 + 64 + 18 = 474.
            float sepX = Pad + rowWidth + SepGap;
            float fuelX = sepX + SepWidth + SepGap;
            float width = fuelX + icon + Pad;

            Rect taken = ((RectTransform)gui.m_takeAllButton.transform).rect;
            // A template not yet laid out reports a tiny rect, so a fixed 134 by 40 is used
            // instead.
            Vector2 takeAll = taken.width > 40f && taken.height > 20f ? taken.size : new Vector2(134f, 40f);
            float buttonsTop = cellsTop + cellsHeight + RowGap;
            float togglesHeight = ToggleHeight * 2f + ToggleGap;
            float rowHeight = Mathf.Max(togglesHeight, takeAll.y);

            _panel = new GameObject("JALVATOR_SmelterChests", typeof(RectTransform));
            _rect = (RectTransform)_panel.transform;
            _rect.SetParent(gui.m_container.parent, false);
            // Right after the container in sibling order, so it draws over the vanilla grid.
            _rect.SetSiblingIndex(gui.m_container.GetSiblingIndex() + 1);
            _rect.anchorMin = _rect.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-left pivot, so that Place can put the panel's position on the grid's top-left
            // corner.
            _rect.pivot = new Vector2(0f, 1f);
            _rect.sizeDelta = new Vector2(width, buttonsTop + rowHeight + Pad);

            // Vanilla's own wood, so it matches the inventory.
            Image backing = _panel.AddComponent<Image>();
            Image wood = gui.m_container.Find("Bkg")?.GetComponent<Image>();
            CopyWood(backing, wood);

            _title = Text("Title", _rect, gui.m_containerName, 24f, TextAlignmentOptions.Left, 14f);
            Place(_title.rectTransform, Pad, 14f, width * 0.55f - Pad, TitleHeight);
            _status = Text("Status", _rect, gui.m_containerName, Pad, TextAlignmentOptions.Right, 11f);
            Place(_status.rectTransform, width * 0.55f, 14f, width * 0.45f - Pad, TitleHeight);

            for (int i = 0; i < SlotCount; i++)
                Cells[i] = NewCell(prefab, i, Pad + (i % OresPerRow) * pitch,
                    cellsTop + (i / OresPerRow) * pitch, icon);
            Cells[FuelCell] = NewCell(prefab, FuelCell, fuelX,
                cellsTop + (cellsHeight - icon) / 2f, icon);

            // The rule between the smelter's cells and the fuel cell.
            GameObject sep = new("Separator", typeof(RectTransform));
            RectTransform sepRect = (RectTransform)sep.transform;
            sepRect.SetParent(_rect, false);
            Place(sepRect, sepX, cellsTop - 2f, SepWidth, cellsHeight + 4f);
            Image sepImage = sep.AddComponent<Image>();
            sepImage.color = new Color(Caption.r, Caption.g, Caption.b, 0.55f);
            sepImage.raycastTarget = false;

            // Below the cells: the toggles on the left, Start on the right.
            float toggleWidth = width - 2f * Pad - takeAll.x - 12f;
            float toggleTop = buttonsTop + (rowHeight - togglesHeight) / 2f;
            _auto = BuildToggle(prefab, "Autostart", toggleWidth, OnAutoToggle);
            Place((RectTransform)_auto.Root.transform, Pad, toggleTop, toggleWidth, ToggleHeight);
            _keep = BuildToggle(prefab, "KeepBars", toggleWidth, OnKeepToggle);
            Place((RectTransform)_keep.Root.transform, Pad, toggleTop + ToggleHeight + ToggleGap, toggleWidth, ToggleHeight);

            _start = CloneButton(gui.m_takeAllButton, _rect, "Start", OnStart);
            Place((RectTransform)_start.transform, width - Pad - takeAll.x,
                buttonsTop + (rowHeight - takeAll.y) / 2f, takeAll.x, takeAll.y);

            _panel.SetActive(false);
            return true;
        }

        private static InventoryElement NewCell(GameObject prefab, int index, float x, float y, float size)
        {
            GameObject copy = Object.Instantiate(prefab, _rect, false);
            copy.name = "Cell" + index;
            Place((RectTransform)copy.transform, x, y, size, size);

            InventoryElement element = copy.GetComponent<InventoryElement>();
            element.Initialize(index, 0);
            TMP_Text binding = copy.transform.Find("binding")?.GetComponent<TMP_Text>();
            if (binding != null) binding.enabled = false;
            if (element.m_quality != null) element.m_quality.enabled = false;
            if (element.m_equiped != null) element.m_equiped.enabled = false;
            if (element.m_queued != null) element.m_queued.enabled = false;
            if (element.m_noteleport != null) element.m_noteleport.enabled = false;
            if (element.m_food != null) element.m_food.enabled = false;
            if (element.m_dropFocus != null) element.m_dropFocus.enabled = false;
            if (element.m_selected != null) element.m_selected.SetActive(false);

            // Stored under the same index as the cell, which is what Show relies on.
            Heat[index] = NewHeat(element);

            UIInputHandler input = copy.GetComponentInChildren<UIInputHandler>();
            if (input != null)
            {
                input.m_onLeftDown += _ => OnLeftDown(index);
                input.m_onRightDown += _ => OnCell(index, true, false);
                input.m_onPointerEnter += _ => OnSweep(index);
            }
            // Until the first Refresh has filled it in.
            Show(element, null, null, -1f, false, "", "");
            return element;
        }

        /// A bar rising from the bottom of the cell, behind the icon, with the progress of the
        /// copy being smelted.
        private static Image NewHeat(InventoryElement cell)
        {
            Transform parent = cell.m_icon != null ? cell.m_icon.transform.parent : cell.transform;
            GameObject bar = new("JALVATOR_Heat", typeof(RectTransform));
            RectTransform rect = (RectTransform)bar.transform;
            rect.SetParent(parent, false);
            // Taking the icon's sibling index puts the bar just before it, so it draws behind the
            // icon.
            if (cell.m_icon != null) rect.SetSiblingIndex(cell.m_icon.transform.GetSiblingIndex());
            // Pivot and both anchors at the bottom, so only the top anchor moves as progress
            // changes.
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(1f, 0f);
            rect.offsetMin = new Vector2(3f, 3f);
            rect.offsetMax = new Vector2(-3f, 0f);

            Image fill = bar.AddComponent<Image>();
            fill.sprite = HeatSprite();
            fill.type = Image.Type.Simple;
            fill.raycastTarget = false;
            bar.SetActive(false);
            return fill;
        }

        /// 1 px wide, stretched along the bar.
        private static Sprite HeatSprite()
        {
            if (_heat != null) return _heat;

            const int Height = 128;
            _heatTexture = NewColumn(Height);
            var pixels = new Color[Height];
            for (int y = 0; y < Height; y++)
            {
                float t = y / (float)(Height - 1);
                Color c = Color.Lerp(HeatBottom, HeatTop, t);
                // Thins out over the top eighth rather than cutting off.
                c.a = t < 0.88f ? HeatBottom.a : Mathf.Lerp(HeatBottom.a, 0.35f, (t - 0.88f) / 0.12f);
                pixels[y] = c;
            }
            _heatTexture.SetPixels(pixels);
            _heatTexture.Apply();
            _heat = Sprite.Create(_heatTexture, new Rect(0, 0, 1, Height), new Vector2(0.5f, 0.5f), 100f);
            return _heat;
        }

        /// A texture one pixel wide, for a gradient stretched along a bar.
        private static Texture2D NewColumn(int height)
        {
            var texture = new Texture2D(1, height, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }

        /// A check box with its label.
        private sealed class Toggle
        {
            internal GameObject Root;
            internal Image Check;
            internal TMP_Text Label;
            // What was last asked of the host, for a while: a toggle that flips back for a moment
            // before its own click has come around looks broken.
            internal bool Shown;
            internal float Until;

            internal bool Show(bool actual)
            {
                // While a click is still pending and the host disagrees, the clicked value wins.
                // Once the two agree, or the time runs out, Until is cleared, so any later change
                // made elsewhere shows at once.
                if (Time.unscaledTime < Until && actual != Shown) return Shown;
                Until = 0f;
                return actual;
            }

            internal void Clicked(bool on) { Shown = on; Until = Time.unscaledTime + OptimisticFor; }
        }

        private static SmelterPanel.Toggle BuildToggle(GameObject prefab, string name, float maxWidth,
            UnityAction onClick)
        {
            GameObject root = new(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)root.transform;
            rect.SetParent(_rect, false);
            Place(rect, Pad, 0f, maxWidth, ToggleHeight);

            // A real (invisible) image so the whole line is the click target.
            Image clickArea = root.AddComponent<Image>();
            clickArea.color = new Color(0f, 0f, 0f, 0f);
            Button button = root.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(onClick);

            GameObject box = new("Box", typeof(RectTransform));
            RectTransform boxRect = (RectTransform)box.transform;
            boxRect.SetParent(rect, false);
            Place(boxRect, 0f, 2f, BoxSize, BoxSize);
            Image boxImage = box.AddComponent<Image>();
            Image outline = prefab.GetComponent<Image>();
            if (outline != null) { boxImage.sprite = outline.sprite; boxImage.type = outline.type; }
            boxImage.color = new Color(0f, 0f, 0f, 0.55f);
            boxImage.raycastTarget = false;

            GameObject check = new("Check", typeof(RectTransform));
            RectTransform checkRect = (RectTransform)check.transform;
            checkRect.SetParent(boxRect, false);
            checkRect.anchorMin = Vector2.zero;
            checkRect.anchorMax = Vector2.one;
            checkRect.offsetMin = new Vector2(3f, 3f);
            checkRect.offsetMax = new Vector2(-3f, -3f);
            Image tick = check.AddComponent<Image>();
            tick.sprite = TickSprite();
            tick.raycastTarget = false;

            Toggle toggle = new() { Root = root, Check = tick };
            toggle.Label = Text("Label", rect, _title, Pad, TextAlignmentOptions.Left, 11f);
            Place(toggle.Label.rectTransform, BoxSize + 10f, 0f, maxWidth - BoxSize - 10f, ToggleHeight);
            toggle.Label.color = Caption;
            return toggle;
        }

        /// The tick, drawn once in code.
        private static Sprite TickSprite()
        {
            if (_tick != null) return _tick;

            _tickTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            _tickTexture.filterMode = FilterMode.Bilinear;
            _tickTexture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[32 * 32];
            // Two segments of the tick. A pixel is fully opaque within 2.2 pixels of either,
            // fading to clear at 3.2.
            Vector2 a = new(6f, 17f), mid = new(13f, 9f), b = new(26f, 25f);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    float d = Mathf.Min(Distance(p, a, mid), Distance(p, mid, b));
                    float alpha = Mathf.Clamp01(3.2f - d);
                    pixels[y * 32 + x] = new Color32(255, 214, 128, (byte)(alpha * 255));
                }
            _tickTexture.SetPixels32(pixels);
            _tickTexture.Apply();
            _tick = Sprite.Create(_tickTexture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            return _tick;
        }

        private static float Distance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // The point's projection, clamped to the segment, so distances past an end are
            // measured to that end.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + t * ab);
        }

        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // Top-left anchor and pivot, with y counted downward from the parent's top, hence the
            // negated y.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, -y);
        }

        private static void CopyWood(Image target, Image wood)
        {
            if (wood != null)
            {
                target.sprite = wood.sprite;
                target.type = wood.type;
                target.material = wood.material;
                target.color = wood.color;
                target.pixelsPerUnitMultiplier = wood.pixelsPerUnitMultiplier;
            }
            else target.color = new Color(0.15f, 0.1f, 0.07f, 0.98f);
        }

        private static TMP_Text Text(string name, Transform parent, TMP_Text style, float size,
            TextAlignmentOptions alignment, float minSize)
        {
            GameObject obj = new(name, typeof(RectTransform));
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

        /// The game's own button, so the fonts, materials and clicking animation come with it.
        private static Button CloneButton(Button template, Transform parent, string name, UnityAction onClick)
        {
            // The template's gamepad hint is switched off while it is copied, and back on after.
            UIGamePad gamePadHint = template.GetComponent<UIGamePad>();
            bool hintWasOnX = gamePadHint != null && gamePadHint.enabled;
            if (gamePadHint != null) gamePadHint.enabled = false;
            Button button = Object.Instantiate(template, parent, false);
            if (gamePadHint != null) gamePadHint.enabled = hintWasOnX;
            button.name = "JALVATOR_SmelterWindow_" + name;
            foreach (UIGamePad hint in button.GetComponentsInChildren<UIGamePad>(true))
            {
                // Destroyed immediately rather than at the end of the frame, so the clone is
                // activated without them.
                if (hint.m_hint != null) Object.DestroyImmediate(hint.m_hint.gameObject);
                Object.DestroyImmediate(hint);
            }
            foreach (UIInputHint hint in button.GetComponentsInChildren<UIInputHint>(true))
                Object.DestroyImmediate(hint);
            // A clone that still carries the template's localization and tooltip would show its text.
            foreach (Localize tag in button.GetComponentsInChildren<Localize>(true))
                Object.DestroyImmediate(tag);
            foreach (UITooltip popup in button.GetComponentsInChildren<UITooltip>(true))
                Object.DestroyImmediate(popup);
            // Kept at the template's size and on one line, shrunk rather than wrapped when it does
            // not fit.
            TMP_Text caption = button.GetComponentInChildren<TMP_Text>(true);
            if (caption != null)
            {
                // A template that does not auto-size keeps its current size as the largest one.
                if (!caption.enableAutoSizing) caption.fontSizeMax = caption.fontSize;
                caption.enableAutoSizing = true;
                caption.fontSizeMin = Mathf.Min(10f, caption.fontSizeMax);
                caption.textWrappingMode = TextWrappingModes.NoWrap;
            }
            // A new event drops every listener copied from the template, so the clone runs only
            // its own action.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);
            button.gameObject.SetActive(true);
            return button;
        }

        private static void SetLabel(Button button, string label, float alpha)
        {
            TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
            if (text == null) return;
            // Written only when it changes: assigning text marks the mesh dirty.
            if (text.text != label) text.text = label;
            if (!Mathf.Approximately(text.alpha, alpha)) text.alpha = alpha;
        }

        internal static void DestroyAll()
        {
            // Forced, so a ghost still on the cursor is put away even while the inventory shows.
            ReturnHand(true);
            if (_panel != null) Object.Destroy(_panel);
            if (_tick != null) Object.Destroy(_tick);
            if (_tickTexture != null) Object.Destroy(_tickTexture);
            if (_heat != null) Object.Destroy(_heat);
            if (_heatTexture != null) Object.Destroy(_heatTexture);
            _heat = null;
            _heatTexture = null;
            // Bars belong to the destroyed panel, and a rebuild fills them in again.
            System.Array.Clear(Heat, 0, Heat.Length);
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
