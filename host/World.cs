// The host's part: loads the plug-in as BepInEx would and builds a small world through the game stand-in.
using System.IO;
using System.Linq;
using BepInEx;
using JALVATOR.SmelterChests;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds one small world in a fixed order: the config path, the networking and scene singletons,
/// the plug-in, the item and station prefabs, then the player, the inventory window and one
/// instance of each station. Frame moves it on, Unload removes the plug-in and Dispose clears every
/// root object. Prefabs is static, so a second World replaces the holder that the first one set.
/// </summary>
public sealed class World
{
    /// <summary>
    /// Frame sends Update to the Plugin component on this object and Unload destroys it, so Frame
    /// needs the object to be alive.
    /// </summary>
    public GameObject PluginObject;
    public Player Player;
    public Smelter Smelter;
    public Smelter Kiln;
    public Fermenter Fermenter;
    public CookingStation Oven;
    public InventoryGui Gui;
    /// <summary>
    /// This is static so that the static builders Item and Body can parent to it, which means it
    /// must be set before any of them run.
    /// </summary>
    public static Transform Prefabs;
    public GameObject ChestPrefab;

    // A chest stood where the plug-in says it belongs against the station's side.
    internal Container PlaceChest(Component station, StationChests.Side side)
    {
        // When TrySlot finds no slot for this side, no chest is stood and the method gives null;
        // otherwise the chest takes both the position and the rotation that TrySlot worked out.
        if (!StationChests.TrySlot(station, side, ChestPrefab, out var at, out var turned)) return null;
        return Object.Instantiate(ChestPrefab, at, turned).GetComponent<Container>();
    }

    // The player looks at a point: the build aim, with the camera straight above it.
    public void Aim(Vector3 at)
    {
        Player.m_aim = at;
        // The camera stands 10 units above the aim and looks straight down, with world forward as
        // its up, so screen-up is +z; aiming at (6, 1.5, 0) puts the camera at (6, 11.5, 0).
        GameCamera.instance.transform.SetPositionAndRotation(at + Vector3.up * 10f, Quaternion.LookRotation(Vector3.down, Vector3.forward));
    }

    public World(string configDir)
    {
        // ConfigPath is set first because the plug-in's base constructor opens its .cfg under
        // Paths.ConfigPath when the Plugin component is added below.
        Paths.ConfigPath = configDir;
        Directory.CreateDirectory(configDir);
        Time.time = 1f;
        new ZNet();
        // ZDOMan must exist before any ZNetView wakes, since a view that finds no ZDOMan gets no
        // ZDO.
        new ZDOMan();
        Game.m_worldLevel = 0;
        var root = new GameObject("_GameMain");
        // ZNetScene and ObjectDB set their instances in Awake, and Item, Body and the station
        // builders register into those instances.
        root.AddComponent<ZNetScene>();
        root.AddComponent<ObjectDB>();
        root.AddComponent<ZoneSystem>();
        new GameObject("Camera").AddComponent<GameCamera>();
        PluginObject = new GameObject("BepInEx_Manager");
        PluginObject.AddComponent<Plugin>();

        // Prefabs stay under a holder out of the scene, so the world's updates and physics skip them.
        Prefabs = new GameObject("Prefabs") { outOfScene = true }.transform;
        // While this flag is set, the ZNetViews on the prefabs take no ZDO; it is cleared before
        // any instance is made, so only the objects placed below get a ZDO.
        ZNetView.m_forceDisableInit = true;
        // Each tuple holds the prefab name, the shared item name and the largest stack; the items
        // come before the stations because the station builders look their items up by name.
        foreach (var (name, shared, stack) in new[] { ("CopperOre", "$item_copperore", 50), ("Copper", "$item_copper", 50),
                     ("Coal", "$item_coal", 50), ("Wood", "$item_wood", 50), ("Barley", "$item_barley", 50), ("BarleyWine", "$item_barleywine", 10),
                     ("BreadDough", "$item_breaddough", 20), ("Bread", "$item_bread", 20) })
            Item(name, shared, stack);
        var smelterPrefab = SmelterPrefab("smelter", "CopperOre", "Copper", "Coal");
        // Passing null as the fuel makes the kiln fuel-less: it gets no add-wood switch, no fuel
        // item and an m_maxFuel of 0.
        var kilnPrefab = SmelterPrefab("charcoal_kiln", "Wood", "Coal", null);
        var fermenterPrefab = FermenterPrefab();
        var ovenPrefab = OvenPrefab();
        ChestPrefab = new GameObject("piece_chest_wood", typeof(ZNetView), typeof(BoxCollider), typeof(Piece), typeof(Container));
        ChestPrefab.layer = LayerMask.NameToLayer("piece");
        // Lifting the collider's centre by 0.5 sets the box on the chest's origin; adding the
        // chest to ZNetScene lets Prefab("piece_chest_wood") find it.
        ChestPrefab.GetComponent<BoxCollider>().center = new Vector3(0f, 0.5f, 0f);
        ChestPrefab.transform.SetParent(Prefabs);
        ZNetScene.instance.m_prefabs.Add(ChestPrefab);
        ZNetView.m_forceDisableInit = false;

        // The player is made before BuildGui, whose grid takes the player's inventory.
        Player = new GameObject("Player").AddComponent<Player>();
        Gui = BuildGui();
        // The stations stand 6 units apart: the smelter at the origin, the kiln at -x, the
        // fermenter at +x and the oven at +z.
        Smelter = Object.Instantiate(smelterPrefab, Vector3.zero, Quaternion.identity).GetComponent<Smelter>();
        Kiln = Object.Instantiate(kilnPrefab, new Vector3(-6f, 0f, 0f), Quaternion.identity).GetComponent<Smelter>();
        Fermenter = Object.Instantiate(fermenterPrefab, new Vector3(6f, 0f, 0f), Quaternion.identity).GetComponent<Fermenter>();
        Oven = Object.Instantiate(ovenPrefab, new Vector3(0f, 0f, 6f), Quaternion.identity).GetComponent<CookingStation>();
    }

    /// <summary>
    /// Scene prefabs are searched before item prefabs, and a name found in neither gives null.
    /// </summary>
    public GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name) ?? ObjectDB.instance.GetItemPrefab(name);

    private static GameObject Item(string name, string shared, int stack)
    {
        var go = new GameObject(name, typeof(ZNetView), typeof(ItemDrop));
        go.transform.SetParent(Prefabs);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = shared, m_maxStackSize = stack };
        // The item points back at its own prefab, so copies cloned from it keep a prefab that
        // DropItem can spawn.
        drop.m_itemData.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
        return go;
    }

    // A station prefab: a solid box of the given height and width, registered in the scene's prefabs.
    private static GameObject Body(string name, float height, float width)
    {
        var go = new GameObject(name, typeof(ZNetView), typeof(BoxCollider), typeof(Piece));
        go.layer = LayerMask.NameToLayer("piece");
        var box = go.GetComponent<BoxCollider>();
        // Putting the centre at half the height sets the box's bottom on the object's origin: a
        // height of 2 gives a centre at y 1 and a box from 0 to 2.
        box.center = new Vector3(0f, height / 2f, 0f);
        box.size = new Vector3(width, height, width);
        go.transform.SetParent(Prefabs);
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    // A fuel-less station such as the kiln has no fuel switch and no fuel item.
    private static GameObject SmelterPrefab(string name, string from, string to, string fuel)
    {
        var go = Body(name, 2f, 2f);
        var smelter = go.AddComponent<Smelter>();
        smelter.m_name = "$piece_" + name;
        // The add-ore switch sits on the left face at x -1, and the output point sits 1.2 in
        // front, just past the front face of the 2-wide body at 1.0.
        smelter.m_addOreSwitch = Child(go, "add_ore", new Vector3(-1f, 1f, 0f)).AddComponent<Switch>();
        smelter.m_outputPoint = Child(go, "output", new Vector3(0f, 0.5f, 1.2f)).transform;
        if (fuel != null)
        {
            smelter.m_addWoodSwitch = Child(go, "add_wood", new Vector3(1f, 1f, 0f)).AddComponent<Switch>();
            // GetItemPrefab gives null for a name that was never registered, so the fuel item must
            // already have been made by Item, or this line throws.
            smelter.m_fuelItem = ObjectDB.instance.GetItemPrefab(fuel).GetComponent<ItemDrop>();
        }
        else smelter.m_maxFuel = 0;
        // Each product takes 10 seconds of game time, which is 100 frames at the default frame of
        // 0.1 s.
        smelter.m_secPerProduct = 10f;
        smelter.m_conversion.Add(new Smelter.ItemConversion
        {
            m_from = ObjectDB.instance.GetItemPrefab(from).GetComponent<ItemDrop>(),
            m_to = ObjectDB.instance.GetItemPrefab(to).GetComponent<ItemDrop>(),
        });
        return go;
    }

    // A barrel 1.5 high whose front face stands 0.7 out; barley turns to wine in five seconds.
    private static GameObject FermenterPrefab()
    {
        var go = Body("fermenter", 1.5f, 1.4f);
        var fermenter = go.AddComponent<Fermenter>();
        fermenter.m_name = "$piece_fermenter";
        fermenter.m_fermentationDuration = 5f;
        fermenter.m_conversion.Add(new Fermenter.ItemConversion
        {
            m_from = ObjectDB.instance.GetItemPrefab("Barley").GetComponent<ItemDrop>(),
            m_to = ObjectDB.instance.GetItemPrefab("BarleyWine").GetComponent<ItemDrop>(),
        });
        return go;
    }

    // An oven with two slots that bakes dough to bread in five seconds on wood: dough goes in on
    // the left, wood on the right, bread comes out in front.
    private static GameObject OvenPrefab()
    {
        var go = Body("piece_oven", 2f, 2f);
        var oven = go.AddComponent<CookingStation>();
        oven.m_name = "$piece_oven";
        oven.m_addFoodSwitch = Child(go, "add_food", new Vector3(-1f, 1f, 0f)).AddComponent<Switch>();
        oven.m_addFuelSwitch = Child(go, "add_fuel", new Vector3(1f, 1f, 0f)).AddComponent<Switch>();
        oven.m_spawnPoint = Child(go, "spawn", new Vector3(0f, 0.5f, 1.2f)).transform;
        // The two slots stand 0.3 to either side of the centre, at a height of 1.
        oven.m_slots = new[] { Child(go, "slot0", new Vector3(-0.3f, 1f, 0f)).transform, Child(go, "slot1", new Vector3(0.3f, 1f, 0f)).transform };
        oven.m_useFuel = true;
        oven.m_fuelItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
        oven.m_conversion.Add(new CookingStation.ItemConversion
        {
            m_from = ObjectDB.instance.GetItemPrefab("BreadDough").GetComponent<ItemDrop>(),
            m_to = ObjectDB.instance.GetItemPrefab("Bread").GetComponent<ItemDrop>(),
            m_cookTime = 5f,
        });
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        // The position is set after parenting, so it is taken relative to the parent.
        go.transform.localPosition = at;
        return go;
    }

    // The inventory window with the parts the station panel copies from it.
    private InventoryGui BuildGui()
    {
        // The Container object holds Bkg, Name and TakeAll under it, and the cell prefab goes
        // under the Prefabs holder.
        var canvas = new GameObject("Inventory_screen", typeof(RectTransform));
        var gui = canvas.AddComponent<InventoryGui>();
        gui.m_animator = canvas.AddComponent<Animator>();
        var container = new GameObject("Container", typeof(RectTransform));
        container.transform.SetParent(canvas.transform);
        new GameObject("Bkg", typeof(RectTransform), typeof(Image)).transform.SetParent(container.transform);
        gui.m_container = (RectTransform)container.transform;
        // GetComponent<TMP_Text> finds the TextMeshProUGUI that was just added, because that class
        // derives from TMP_Text.
        gui.m_containerName = new GameObject("Name", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        gui.m_containerName.transform.SetParent(container.transform);
        gui.m_takeAllButton = new GameObject("TakeAll", typeof(RectTransform), typeof(Button), typeof(TextMeshProUGUI)).GetComponent<Button>();
        gui.m_takeAllButton.transform.SetParent(container.transform);
        var grid = new GameObject("PlayerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        grid.transform.SetParent(canvas.transform);
        grid.m_inventory = Player.GetInventory();
        var element = new GameObject("Element", typeof(RectTransform), typeof(InventoryElement), typeof(UIInputHandler));
        element.transform.SetParent(Prefabs);
        var cell = element.GetComponent<InventoryElement>();
        cell.m_icon = new GameObject("icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        cell.m_icon.transform.SetParent(element.transform);
        cell.m_amount = new GameObject("amount", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        cell.m_amount.transform.SetParent(element.transform);
        cell.m_tooltip = element.AddComponent<UITooltip>();
        grid.m_elementPrefab = element;
        gui.m_playerGrid = grid;
        return gui;
    }

    // One frame: the world updates, then the plug-in's Update runs.
    public void Frame(float seconds = 0.1f)
    {
        // Game.Frame moves time on and updates the stations and the build ghost before the
        // plug-in's Update runs, so Update sees this frame's station state.
        Game.Frame(seconds);
        PluginObject.GetComponent<Plugin>().Send("Update");
        Object.EndOfFrame();
    }

    public void Unload()
    {
        Object.Destroy(PluginObject);
        Object.EndOfFrame();
    }

    // Ends this world: every object goes, so the next world starts empty.
    public void Dispose()
    {
        if (PluginObject != null) Unload();
        // Only objects with no parent are destroyed here, and their children go with them.
        foreach (var go in GameObject.Live.Where(g => g.transform.parent == null).ToList()) Object.DestroyImmediate(go);
    }
}
