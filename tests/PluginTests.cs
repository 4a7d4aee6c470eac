// Tests of each feature, through the plug-in as the host loads it into the stand-in world.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using JALVATOR.SmelterChests;
using JALVATOR.SmelterChests.UI;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test builds its own World in a fresh temporary folder, and Dispose resets the static state
/// shared between tests, so tests must not overlap, which the assembly attribute ensures by turning
/// off parallel runs.
/// </summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own GUID-named folder and
    /// no config file carries over.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "smelterchests-tests-" + Guid.NewGuid().ToString("N"));
    private World _world;

    private World Start(bool window = true)
    {
        _world = new World(_dir);
        ModConfig.Window.Value = window;
        return _world;
    }

    /// <summary>
    /// Runs after each test: the world is disposed before the statics are reset, and the folder is
    /// deleted last, only if a test created it.
    /// </summary>
    public void Dispose()
    {
        _world?.Dispose();
        SmelterState.ResetStations();
        StationChests.ResetChests();
        Localization.instance = new Localization();
        ZInput.Held.Clear();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The panel is found by its object name among live objects and counts as shown only while it
    /// is itself active.
    /// </summary>
    private static bool PanelShown() => GameObject.Live.Any(g => g.name == "JALVATOR_SmelterChests" && g.activeSelf);

    /// <summary>
    /// Adds count of the prefab to the player's inventory and returns the last stack of that
    /// prefab, which tests then pass on as the item to move.
    /// </summary>
    private static ItemDrop.ItemData Give(World w, string prefab, int count)
    {
        var inv = w.Player.GetInventory();
        inv.AddItem(w.Prefab(prefab), count);
        return inv.GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
    }

    [Fact]
    public void StartBindsConfigAndPatchesThenUnloadTearsDown()
    {
        // The file names only the kiln for ChestStations before startup, yet the value read back
        // must still contain windmill.
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "jalvator.smelterchests.cfg"), "[General]\nChestStations = charcoal_kiln\n");
        var w = Start();
        Assert.Contains("windmill", ModConfig.ChestStations.Value);
        var update = AccessTools.Method(typeof(Smelter), nameof(Smelter.UpdateSmelter));
        Assert.Contains("jalvator.smelterchests", Harmony.GetPatchInfo(update).Owners);
        Assert.NotNull(w.Smelter.GetComponent<StationBody>());
        // After unloading, the component check uses == so the Object equality operator judges the
        // destroyed component, and the Harmony owner list must no longer name the plug-in's id.
        w.Unload();
        Assert.True(w.Smelter.GetComponent<StationBody>() == null);
        Assert.DoesNotContain("jalvator.smelterchests", Harmony.GetPatchInfo(update).Owners);
    }

    [Fact]
    public void WindowOffClosesThePanelAndStationsResetKnownStations()
    {
        var w = Start();
        Assert.True(w.Smelter.m_addOreSwitch.Interact(w.Player, false, false));
        Assert.True(PanelShown());
        ModConfig.Window.Value = false;
        Assert.False(PanelShown());
        // Once the station list leaves out the smelter, it must no longer count as handled; the
        // panel closed above with no frame in between.
        ModConfig.Stations.Value = "blastfurnace";
        Assert.False(SmelterState.IsHandled(w.Smelter));
    }

    [Fact]
    public void InteractOpensTheWindowAndWalkingAwayClosesIt()
    {
        var w = Start();
        Assert.True(w.Smelter.m_addOreSwitch.Interact(w.Player, false, false));
        w.Frame();
        Assert.True(PanelShown());
        // Moving the player to x = 20 is far enough that the next frame closes the panel.
        w.Player.transform.position = new Vector3(20f, 0f, 0f);
        w.Frame();
        Assert.False(PanelShown());
    }

    [Fact]
    public void AutostartOffHoldsQueuedOreUntilStart()
    {
        var w = Start();
        SmelterState.RequestAutoStart(w.Smelter, false);
        w.Smelter.SetFuel(5f);
        Feeder.AddOre(w.Smelter, w.Player, w.Player.GetInventory(), Give(w, "CopperOre", 1), 1);
        w.Frame();
        // With autostart off, queued ore and 5 fuel do not start the smelter on the next frame;
        // only RequestStart does.
        Assert.False(w.Smelter.m_active);
        SmelterState.RequestStart(w.Smelter);
        w.Frame();
        Assert.True(w.Smelter.m_active);
    }

    [Fact]
    public void QuickMovedOreGoesInAndAWrongItemIsRefused()
    {
        var w = Start();
        var ore = Give(w, "CopperOre", 4);
        var wood = Give(w, "Wood", 2);
        w.Smelter.m_addOreSwitch.Interact(w.Player, false, false);
        // Move is the quick-move modifier: the whole 4-ore stack lands in the queue, while both
        // wood stay in the inventory.
        w.Gui.OnSelectedItem(w.Gui.m_playerGrid, ore, ore.m_gridPos, InventoryGrid.Modifier.Move);
        w.Gui.OnSelectedItem(w.Gui.m_playerGrid, wood, wood.m_gridPos, InventoryGrid.Modifier.Move);
        Assert.Equal(4, w.Smelter.GetQueueSize());
        Assert.Equal(2, w.Player.GetInventory().CountItems("$item_wood"));
        Assert.Equal(0, w.Player.GetInventory().CountItems("$item_copperore"));
    }

    [Fact]
    public void TakingABarKeepsTheQueuedOreThatHadNoCell()
    {
        var w = Start();
        var zdo = w.Smelter.m_nview.GetZDO();
        StationCells.KeepBar(zdo, "Copper", 8);
        // With the smelter briefly left out of the station list, these four adds go into its plain
        // queue rather than the cells holding the 8 kept bars.
        ModConfig.Stations.Value = "blastfurnace";
        for (int i = 0; i < 4; i++) w.Smelter.RPC_AddOre(0, "CopperOre", false);
        ModConfig.Stations.Value = "smelter,blastfurnace";
        w.Frame();
        // Taking one kept bar must leave all 4 queued ores in place.
        SmelterState.RequestTake(w.Smelter, -1, "b:Copper", 1);
        Assert.Equal(4, w.Smelter.GetQueueSize());
    }

    [Fact]
    public void FeederSendsAddsToTheOwnerAndTheyLand()
    {
        var w = Start();
        var ore = Give(w, "CopperOre", 3);
        // AddOre returns how many it moved, and both the smelter's queue and the feeder's ZDO
        // count must show the 3.
        Assert.Equal(3, Feeder.AddOre(w.Smelter, w.Player, w.Player.GetInventory(), ore, 3));
        Assert.Equal(3, w.Smelter.GetQueueSize());
        Assert.Equal(3, Feeder.QueueSize(w.Smelter, w.Smelter.m_nview.GetZDO()));
    }

    [Fact]
    public void PutOreUnansweredByAnotherOwnerIsRefunded()
    {
        var w = Start();
        w.Smelter.m_nview.GetZDO().m_owner = 99;
        // Owner 99 is another peer, so the add goes unanswered: the ore leaves the inventory at
        // once and, after 200 frames, is back while the queue stays empty.
        Assert.True(Feeder.PutOre(w.Smelter, w.Player, w.Player.GetInventory(), Give(w, "CopperOre", 1), 0));
        Assert.Equal(0, w.Player.GetInventory().CountItems("$item_copperore"));
        for (int i = 0; i < 200; i++) w.Frame();
        Assert.Equal(0, w.Smelter.GetQueueSize());
        Assert.Equal(1, w.Player.GetInventory().CountItems("$item_copperore"));
    }

    [Fact]
    public void SmeltingKeepsBarsInsideWhenKeepIsOn()
    {
        var w = Start();
        var zdo = w.Smelter.m_nview.GetZDO();
        // Keep on, 5 fuel and 2 ore: after 120 frames one ore has smelted and one is still queued.
        SmelterState.RequestKeep(w.Smelter, true);
        w.Smelter.SetFuel(5f);
        Feeder.AddOre(w.Smelter, w.Player, w.Player.GetInventory(), Give(w, "CopperOre", 2), 2);
        for (int i = 0; i < 120; i++) w.Frame();
        Assert.Equal(1, w.Smelter.GetQueueSize());
        var cells = new string[10];
        StationCells.Read(zdo, cells);
        // A cell naming Copper but not Ore is the bar rather than CopperOre, and no Copper item
        // may lie dropped in the world.
        Assert.Contains(cells, c => c != null && c.Contains("Copper") && !c.Contains("Ore"));
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name == "Copper");
    }

    [Fact]
    public void ChestsBesideTheStationFeedItAndTakeItsBars()
    {
        // The window is off, so only the three chests on the ore, fuel and bars sides drive the
        // station for 250 frames.
        var w = Start(window: false);
        var ore = w.PlaceChest(w.Smelter, StationChests.Side.Ore);
        var fuel = w.PlaceChest(w.Smelter, StationChests.Side.Fuel);
        var bars = w.PlaceChest(w.Smelter, StationChests.Side.Bars);
        ore.GetInventory().AddItem(w.Prefab("CopperOre"), 2);
        fuel.GetInventory().AddItem(w.Prefab("Coal"), 3);
        for (int i = 0; i < 250; i++) w.Frame();
        Assert.Equal(0, ore.GetInventory().CountItems("$item_copperore"));
        Assert.Equal(2, bars.GetInventory().CountItems("$item_copper"));
    }

    [Fact]
    public void ChestOnlyKilnIsFedAndEmptiedByItsChests()
    {
        var w = Start();
        // The kiln gets only ore-side and bars-side chests: the 2 wood must all be taken and come
        // out as 2 coal.
        var wood = w.PlaceChest(w.Kiln, StationChests.Side.Ore);
        var coal = w.PlaceChest(w.Kiln, StationChests.Side.Bars);
        wood.GetInventory().AddItem(w.Prefab("Wood"), 2);
        for (int i = 0; i < 250; i++) w.Frame();
        Assert.Equal(0, wood.GetInventory().CountItems("$item_wood"));
        Assert.Equal(2, coal.GetInventory().CountItems("$item_coal"));
    }

    [Fact]
    public void ListedOvenIsFedDoughAndWoodAndItsBreadTaken()
    {
        var w = Start();
        ModConfig.ChestStations.Value += ",piece_oven";
        var dough = w.PlaceChest(w.Oven, StationChests.Side.Ore);
        var wood = w.PlaceChest(w.Oven, StationChests.Side.Fuel);
        var bread = w.PlaceChest(w.Oven, StationChests.Side.Bars);
        dough.GetInventory().AddItem(w.Prefab("BreadDough"), 3);
        wood.GetInventory().AddItem(w.Prefab("Wood"), 1);
        // Within 120 frames the 1 wood and all 3 dough are taken and 3 bread reach the bars chest.
        for (int i = 0; i < 120; i++) w.Frame();
        Assert.Equal(0, wood.GetInventory().CountItems("$item_wood"));
        Assert.Equal(0, dough.GetInventory().CountItems("$item_breaddough"));
        Assert.Equal(3, bread.GetInventory().CountItems("$item_bread"));
    }

    [Fact]
    public void ChestGhostSnapsToTheFreeSlotWithMarkersAndPlaces()
    {
        var w = Start();
        Assert.True(StationChests.TrySlot(w.Smelter, StationChests.Side.Ore, w.ChestPrefab, out var slot, out _));
        w.Player.m_buildPiece = w.ChestPrefab.GetComponent<Piece>();
        // Aiming 0.2 off the slot on x and z must still put the ghost exactly on it, show an
        // active marker, and let the chest be placed.
        w.Aim(slot + new Vector3(-0.2f, 0f, 0.2f));
        w.Frame();
        Assert.Equal(slot, w.Player.m_placementGhost.transform.position);
        Assert.Contains(GameObject.Live, g => g.name == "JALVATOR_SmelterChests_Slot" && g.activeSelf);
        Assert.NotNull(w.Player.PlacePiece(w.Player.m_buildPiece, slot, w.Player.m_placementGhost.transform.rotation));
    }

    [Fact]
    public void StationGhostsSnapToTheNearChestPastAFartherOne()
    {
        var w = Start();
        w.PlaceChest(w.Smelter, StationChests.Side.Ore);
        var at = w.Fermenter.transform.position;
        UnityEngine.Object.Instantiate(w.ChestPrefab, at + new Vector3(0f, 1.5f, 0f), Quaternion.identity);
        UnityEngine.Object.Instantiate(w.ChestPrefab, at + new Vector3(0f, 0f, 1.24f), Quaternion.identity);
        w.Frame();
        // The smelter is worked by another player, so its chest search goes stale here.
        w.Smelter.m_nview.GetZDO().m_owner = 99;
        // Two chests 3 units apart on x at z = -10; both aim points below are nearer the one at x
        // = 2.
        UnityEngine.Object.Instantiate(w.ChestPrefab, new Vector3(-1f, 0f, -10f), Quaternion.identity);
        UnityEngine.Object.Instantiate(w.ChestPrefab, new Vector3(2f, 0f, -10f), Quaternion.identity);
        w.Player.m_buildPiece = w.Prefab("charcoal_kiln").GetComponent<Piece>();
        w.Aim(new Vector3(2f, 0f, -8.3f));
        w.Frame(2f);
        // The kiln ghost aimed at z = -8.3 must end at about z = -8.46, to two decimals, placed by
        // the chest at x = 2, not the one at x = -1.
        Assert.Equal(-8.46f, w.Player.m_placementGhost.transform.position.z, 2);
        w.Player.m_buildPiece = w.Prefab("fermenter").GetComponent<Piece>();
        w.Aim(new Vector3(2f, 0f, -9.5f));
        w.Frame();
        // Aimed 0.5 from that chest, the fermenter ghost lands at (2, 1, -10), one unit above it.
        Assert.Equal(new Vector3(2f, 1f, -10f), w.Player.m_placementGhost.transform.position);
    }

    [Fact]
    public void StationPlacedWithAltHeldStandsMirroredWithItsSlots()
    {
        var w = Start();
        ZInput.Held.Add("AltPlace");
        w.Player.m_buildPiece = w.Prefab("smelter").GetComponent<Piece>();
        w.Aim(new Vector3(0f, 0f, -6f));
        w.Frame();
        Assert.True(w.Player.m_placementGhost.transform.localScale.x < 0f);
        var placed = w.Player.PlacePiece(w.Player.m_buildPiece, new Vector3(0f, 0f, -6f), Quaternion.identity).GetComponent<Smelter>();
        Assert.True(placed.transform.localScale.x < 0f);
        StationChests.TrySlot(w.Smelter, StationChests.Side.Ore, w.ChestPrefab, out var plain, out _);
        StationChests.TrySlot(placed, StationChests.Side.Ore, w.ChestPrefab, out var flipped, out _);
        // The plain slot is compared as it stands while the mirrored one is taken relative to its
        // station; their x must be opposite to three decimals.
        Assert.Equal(-plain.x, (flipped - placed.transform.position).x, 3);
    }

    [Fact]
    public void FermenterTakesFromTheLidChestAndTapsIntoTheFrontChest()
    {
        var w = Start();
        var at = w.Fermenter.transform.position;
        // The lid chest is 1.5 units above the fermenter and the front chest 1.24 units ahead
        // along z.
        var top = UnityEngine.Object.Instantiate(w.ChestPrefab, at + new Vector3(0f, 1.5f, 0f), Quaternion.identity).GetComponent<Container>();
        var front = UnityEngine.Object.Instantiate(w.ChestPrefab, at + new Vector3(0f, 0f, 1.24f), Quaternion.identity).GetComponent<Container>();
        top.GetInventory().AddItem(w.Prefab("Barley"), 2);
        w.Frame();
        // One frame takes exactly one of the 2 barley, and the hover text must show no ✖.
        Assert.Equal(1, top.GetInventory().CountItems("$item_barley"));
        Assert.DoesNotContain("✖", w.Fermenter.GetHoverText());
        for (int i = 0; i < 60; i++) w.Frame();
        // Sixty frames later both barley are gone and 6 barley wine sit in the front chest.
        Assert.Equal(6, front.GetInventory().CountItems("$item_barleywine"));
        Assert.Equal(0, top.GetInventory().CountItems("$item_barley"));
    }

    [Fact]
    public void TextsFollowTheSelectedLanguageWithEnglishFallback()
    {
        Start();
        var english = Translations.Text("$jalvator_sw_fuel");
        // German must give a different text; an unknown language falls back to the English one.
        Localization.instance.m_language = "German";
        Assert.NotEqual(english, Translations.Text("$jalvator_sw_fuel"));
        Localization.instance.m_language = "Klingon";
        Assert.Equal(english, Translations.Text("$jalvator_sw_fuel"));
    }

    [Fact]
    public void SmelterHoverMarksTheAttachedChestAndTheMissingOnes()
    {
        var w = Start();
        w.PlaceChest(w.Smelter, StationChests.Side.Ore);
        var hover = w.Smelter.GetComponent<StationBody>().GetHoverText();
        // The placed ore chest gets the Yes marker before its translated role name, the absent
        // fuel chest gets No.
        Assert.Contains(StationChests.Yes + Translations.Text("$jalvator_sw_roleore"), hover);
        Assert.Contains(StationChests.No + Translations.Text("$jalvator_sw_rolefuel"), hover);
    }

    [Fact]
    public void BodyHoverDropsKeyLinesWhenTheWindowIsOff()
    {
        var w = Start(window: false);
        var body = w.Smelter.GetComponent<StationBody>();
        // The yellow bold key lines appear only once Window is on, read again with no frame
        // between.
        Assert.DoesNotContain("<color=yellow><b>", body.GetHoverText());
        ModConfig.Window.Value = true;
        Assert.Contains("<color=yellow><b>", body.GetHoverText());
    }
}
