// Runs the plug-in in the stand-in world. Usage: dotnet run --project host -- [ore count] [coal count] [seconds] [wood count] [barley count]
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

var world = new World(Path.Combine(Path.GetTempPath(), "smelterchests-host"));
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

// The fermenter's chests are built: the chest ghost snaps onto the lid and in front of the tap.
Container Build(Vector3 aim)
{
    world.Player.m_buildPiece = world.ChestPrefab.GetComponent<Piece>();
    world.Aim(aim);
    world.Frame();
    var ghost = world.Player.m_placementGhost.transform;
    Console.WriteLine($"chest ghost aimed at {aim} snapped to {ghost.position}");
    var placed = world.Player.PlacePiece(world.Player.m_buildPiece, ghost.position, ghost.rotation);
    world.Player.m_buildPiece = null;
    return placed?.GetComponent<Container>();
}
var at = world.Fermenter.transform.position;
var lid = Build(at + new Vector3(0.1f, 1.5f, 0f));
var tap = Build(at + new Vector3(0.2f, 0f, 1.4f));
lid?.GetInventory().AddItem(world.Prefab("Barley"), barley);
world.Frame();
Console.WriteLine(world.Fermenter.GetHoverText());
for (int i = 0; i < seconds * 10; i++) world.Frame();
var dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name == "Copper").Sum(d => d.m_itemData.m_stack);
Console.WriteLine($"after {seconds} s: queued {world.Smelter.GetQueueSize()}, fuel {world.Smelter.GetFuel()}, bars in the chest {bars?.GetInventory().CountItems("$item_copper")}, on the ground {dropped}");
Console.WriteLine($"kiln: wood left {woodChest.GetInventory().CountItems("$item_wood")}, coal in the chest {coalChest.GetInventory().CountItems("$item_coal")}");
Console.WriteLine($"fermenter: barley left {lid?.GetInventory().CountItems("$item_barley")}, wine in the front chest {tap?.GetInventory().CountItems("$item_barleywine")}");
world.Unload();
Console.WriteLine("unloaded");
