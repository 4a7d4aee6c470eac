// Runs the plug-in in the stand-in world. Usage: dotnet run --project host -- [ore count] [coal count] [seconds]
using System;
using System.IO;
using System.Linq;
using JALVATOR.SmelterChests;
using UnityEngine;

int ore = args.Length > 0 ? int.Parse(args[0]) : 3;
int coal = args.Length > 1 ? int.Parse(args[1]) : 5;
int seconds = args.Length > 2 ? int.Parse(args[2]) : 25;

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
for (int i = 0; i < seconds * 10; i++) world.Frame();
var dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name == "Copper").Sum(d => d.m_itemData.m_stack);
Console.WriteLine($"after {seconds} s: queued {world.Smelter.GetQueueSize()}, fuel {world.Smelter.GetFuel()}, bars in the chest {bars?.GetInventory().CountItems("$item_copper")}, on the ground {dropped}");
world.Unload();
Console.WriteLine("unloaded");
