// Runs the plug-in in the stand-in world. Usage: dotnet run --project host -- [ore count] [coal count] [seconds] [wood count] [barley count] [dough count]
using System;
using System.IO;
using System.Linq;
using JALVATOR.SmelterChests;
using UnityEngine;

int ore = args.Length > 0 ? int.Parse(args[0]) : 3;
int coal = args.Length > 1 ? int.Parse(args[1]) : 5;
int seconds = args.Length > 2 ? int.Parse(args[2]) : 25;
int wood = args.Length > 3 ? int.Parse(args[3]) : 2;
int barley = args.Length > 4 ? int.Parse(args[4]) : 1;
int dough = args.Length > 5 ? int.Parse(args[5]) : 2;

// The oven is listed among the chest-only stations in the .cfg, as a user would list it.
var dir = Path.Combine(Path.GetTempPath(), "smelterchests-host");
Directory.CreateDirectory(dir);
File.WriteAllText(Path.Combine(dir, "jalvator.smelterchests.cfg"), "[General]\nChestStations = charcoal_kiln,piece_oven\n");
var world = new World(dir);
ModConfig.Window.Value = true;
var inv = world.Player.GetInventory();
inv.AddItem(world.Prefab("CopperOre"), ore);
inv.AddItem(world.Prefab("Coal"), coal);

bool opened = world.Smelter.m_addOreSwitch.Interact(world.Player, false, false);
Console.WriteLine($"window opened: {opened}");
Console.WriteLine(world.Smelter.GetComponent<Hoverable>()?.GetHoverText());
foreach (var item in inv.GetAllItems().ToList())
    world.Gui.OnSelectedItem(world.Gui.m_playerGrid, item, item.m_gridPos, InventoryGrid.Modifier.Move);
Console.WriteLine($"queued {world.Smelter.GetQueueSize()} ore, fuel {world.Smelter.GetFuel()}");
var bars = world.PlaceChest(world.Smelter, StationChests.Side.Bars);
Console.WriteLine($"bar chest placed: {bars != null}");

// The chest-only kiln gets a wood chest and a coal chest.
var woodChest = world.PlaceChest(world.Kiln, StationChests.Side.Ore);
var coalChest = world.PlaceChest(world.Kiln, StationChests.Side.Bars);
woodChest.GetInventory().AddItem(world.Prefab("Wood"), wood);

// The oven gets a dough chest, a wood chest and a bread chest.
var doughChest = world.PlaceChest(world.Oven, StationChests.Side.Ore);
var ovenWood = world.PlaceChest(world.Oven, StationChests.Side.Fuel);
var bread = world.PlaceChest(world.Oven, StationChests.Side.Bars);
doughChest.GetInventory().AddItem(world.Prefab("BreadDough"), dough);
ovenWood.GetInventory().AddItem(world.Prefab("Wood"), 1);
Console.WriteLine(world.Oven.GetHoverText());

// The fermenter's chests are built: the chest ghost snaps onto the lid and in front of the tap.
GameObject Build(GameObject prefab, Vector3 aim)
{
    world.Player.m_buildPiece = prefab.GetComponent<Piece>();
    world.Aim(aim);
    world.Frame();
    var ghost = world.Player.m_placementGhost.transform;
    Console.WriteLine($"{prefab.name} ghost aimed at {aim} snapped to {ghost.position}, scale {ghost.localScale}");
    var placed = world.Player.PlacePiece(world.Player.m_buildPiece, ghost.position, ghost.rotation);
    world.Player.m_buildPiece = null;
    return placed;
}
var at = world.Fermenter.transform.position;
var lid = Build(world.ChestPrefab, at + new Vector3(0.1f, 1.5f, 0f))?.GetComponent<Container>();
var tap = Build(world.ChestPrefab, at + new Vector3(0.2f, 0f, 1.4f))?.GetComponent<Container>();
lid?.GetInventory().AddItem(world.Prefab("Barley"), barley);
world.Frame();
Console.WriteLine(world.Fermenter.GetHoverText());

// A smelter built with the alternate-place button held stands mirrored, and its chest slots with it.
ZInput.Held.Add("AltPlace");
var mirrored = Build(world.Prefab("smelter"), new Vector3(0f, 0f, -6f)).GetComponent<Smelter>();
ZInput.Held.Clear();
StationChests.TrySlot(world.Smelter, StationChests.Side.Ore, world.ChestPrefab, out var plainOre, out _);
StationChests.TrySlot(mirrored, StationChests.Side.Ore, world.ChestPrefab, out var mirroredOre, out _);
Console.WriteLine($"mirrored smelter stands at scale {mirrored.transform.localScale}; ore chest slot {plainOre - world.Smelter.transform.position} off a plain smelter, {mirroredOre - mirrored.transform.position} off the mirrored one");
for (int i = 0; i < seconds * 10; i++) world.Frame();
var dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name == "Copper").Sum(d => d.m_itemData.m_stack);
Console.WriteLine($"after {seconds} s: queued {world.Smelter.GetQueueSize()}, fuel {world.Smelter.GetFuel()}, bars in the chest {bars?.GetInventory().CountItems("$item_copper")}, on the ground {dropped}");
Console.WriteLine($"kiln: wood left {woodChest.GetInventory().CountItems("$item_wood")}, coal in the chest {coalChest.GetInventory().CountItems("$item_coal")}");
Console.WriteLine($"oven: dough left {doughChest.GetInventory().CountItems("$item_breaddough")}, wood left {ovenWood.GetInventory().CountItems("$item_wood")}, fuel {world.Oven.GetFuel():0.0}, bread in the chest {bread.GetInventory().CountItems("$item_bread")}");
Console.WriteLine($"fermenter: barley left {lid?.GetInventory().CountItems("$item_barley")}, wine in the front chest {tap?.GetInventory().CountItems("$item_barleywine")}");
world.Unload();
Console.WriteLine("unloaded");
