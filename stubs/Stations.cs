// Stand-in for the game's crafting stations (the game cannot be had here): smelters, cooking
// stations and fermenters, with their own data in the ZDO and a plain update run by Game.Frame.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }

    public string m_name = "";
    public Switch m_addOreSwitch, m_addWoodSwitch;
    public Transform m_outputPoint;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10, m_maxFuel = 10, m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f, m_addOreAnimationDuration;
    public bool m_spawnStack, m_requiresRoof;
    public List<ItemConversion> m_conversion = new();
    public EffectList m_produceEffects = new();
    public ZNetView m_nview;
    public bool m_haveRoof = true, m_blockedSmoke, m_active, m_animating;
    public float m_addedOreTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        if (m_addOreSwitch != null) { m_addOreSwitch.m_onUse = OnAddOre; m_addOreSwitch.m_onHover = OnHoverAddOre; }
        if (m_addWoodSwitch != null) m_addWoodSwitch.m_onUse = OnAddFuel;
    }

    private ZDO Zdo => m_nview.GetZDO();
    public int GetQueueSize() => Zdo.GetInt(ZDOVars.s_queued);
    public string GetQueuedOre() => GetQueueSize() > 0 ? Zdo.GetString("item0") : "";
    public float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel);
    public void SetFuel(float fuel) => Zdo.Set(ZDOVars.s_fuel, fuel);
    public float GetBakeTimer() => Zdo.GetFloat(ZDOVars.s_bakeTimer);
    public void SetBakeTimer(float t) => Zdo.Set(ZDOVars.s_bakeTimer, t);
    public ItemConversion GetItemConversion(string name) => m_conversion.FirstOrDefault(c => c.m_from.gameObject.name == name);
    public bool IsItemAllowed(string name) => GetItemConversion(name) != null;
    public void SetAnimation(bool active) => m_animating = active;

    public string OnHoverAddOre() => Localization.instance.Localize(
        $"{m_name} ({GetQueueSize()}/{m_maxOre})\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add");

    private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= user.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && IsItemAllowed(i.m_dropPrefab.name));
        if (item == null || item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name))
        {
            (user as Player)?.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            (user as Player)?.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }

    private bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (GetFuel() > m_maxFuel - 1 || user.GetInventory().CountItems(fuel) <= 0) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(name) || GetQueueSize() >= m_maxOre) return;
        int n = GetQueueSize();
        Zdo.Set("item" + n, name);
        Zdo.Set(ZDOVars.s_queued, n + 1);
        if (cheated) Zdo.Set(ZDOVars.s_cheatedQueued, true);
        m_addedOreTime = Time.time;
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || GetFuel() > m_maxFuel - 1) return;
        SetFuel(GetFuel() + 1f);
    }

    public void RemoveOneOre()
    {
        int n = GetQueueSize();
        if (n <= 0) return;
        for (int i = 0; i < n - 1; i++) Zdo.Set("item" + i, Zdo.GetString("item" + (i + 1)));
        Zdo.Set("item" + (n - 1), "");
        Zdo.Set(ZDOVars.s_queued, n - 1);
    }

    // Seconds since the last call, on the world clock.
    public float GetDeltaTime()
    {
        // This stub reads the clock from Unity's Time.time, which starts at zero each session and
        // does not run while the game is closed, and stores milliseconds. The game's Smelter
        // instead takes the network time from ZNet and stores DateTime ticks, so time that passes
        // while the area is not loaded still counts toward production there.
        long now = (long)(Time.time * 1000f);
        long last = Zdo.GetLong(ZDOVars.s_startTime, now);
        Zdo.Set(ZDOVars.s_startTime, now);
        return Mathf.Max(0f, (now - last) / 1000f);
    }

    // Roof and smoke come from the world's geometry, which the stand-in has not: both stay as set.
    public void UpdateRoof() { }
    public void UpdateSmoke() { }
    public bool IsActive() => GetQueueSize() > 0 && (m_maxFuel == 0 || GetFuel() > 0f);
    public void UpdateState() => m_active = IsActive();

    public void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        UpdateRoof();
        UpdateSmoke();
        UpdateState();
        if (!m_nview.IsOwner()) return;
        float acc = Zdo.GetFloat(ZDOVars.s_accTime) + GetDeltaTime();
        for (; acc >= 1f; acc -= 1f)
        {
            string ore = GetQueuedOre();
            bool burning = m_maxFuel == 0 || GetFuel() > 0f;
            if (ore.Length == 0 || !burning || (m_requiresRoof && !m_haveRoof) || m_blockedSmoke)
            {
                SpawnProcessed();
                continue;
            }
            float t = GetBakeTimer() + 1f;
            SetBakeTimer(t);
            if (t < m_secPerProduct) continue;
            SetBakeTimer(0f);
            if (m_maxFuel > 0) SetFuel(Mathf.Max(0f, GetFuel() - m_fuelPerProduct));
            RemoveOneOre();
            QueueProcessed(ore);
        }
        Zdo.Set(ZDOVars.s_accTime, acc);
    }

    // A stacking station gathers its products until the ore changes or a stack is full.
    public void QueueProcessed(string ore)
    {
        if (!m_spawnStack) { Spawn(ore, 1); return; }
        string waiting = Zdo.GetString(ZDOVars.s_spawnOre);
        if (waiting.Length > 0 && waiting != ore) SpawnProcessed();
        int amount = Zdo.GetInt(ZDOVars.s_spawnAmount) + 1;
        Zdo.Set(ZDOVars.s_spawnOre, ore);
        Zdo.Set(ZDOVars.s_spawnAmount, amount);
        var conversion = GetItemConversion(ore);
        if (conversion == null || amount >= conversion.m_to.m_itemData.m_shared.m_maxStackSize) SpawnProcessed();
    }

    public void SpawnProcessed()
    {
        int amount = Zdo.GetInt(ZDOVars.s_spawnAmount);
        string ore = Zdo.GetString(ZDOVars.s_spawnOre);
        Zdo.Set(ZDOVars.s_spawnAmount, 0);
        Zdo.Set(ZDOVars.s_spawnOre, "");
        if (amount > 0 && ore.Length > 0) Spawn(ore, amount);
    }

    public void Spawn(string ore, int stack)
    {
        var conversion = GetItemConversion(ore);
        if (conversion == null) return;
        m_produceEffects.Create(transform.position, transform.rotation);
        var at = m_outputPoint != null ? m_outputPoint : transform;
        var drop = Instantiate(conversion.m_to.gameObject, at.position, at.rotation).GetComponent<ItemDrop>();
        ItemDrop.OnCreateNew(drop);
        drop.SetStack(stack);
    }
}

public class CookingStation : MonoBehaviour
{
    public enum Status { NotDone, Done, Burnt }
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public float m_cookTime = 10f; }

    public string m_name = "";
    public Switch m_addFoodSwitch, m_addFuelSwitch;
    public Transform[] m_slots = new Transform[0];
    public Transform m_spawnPoint;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 60f;
    public bool m_useFuel, m_spawnFullDurability, m_recordCrafter;
    public List<ItemConversion> m_conversion = new();
    public ZNetView m_nview;
    public readonly Dictionary<int, string> m_visuals = new();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<int, string>("RPC_SetSlotVisual", (sender, slot, item) => m_visuals[slot] = item);
    }

    private ZDO Zdo => m_nview.GetZDO();
    public float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel);
    private ItemConversion GetItemConversion(string name) => m_conversion.FirstOrDefault(c => c.m_from.gameObject.name == name);
    public bool IsItemAllowed(string name) => GetItemConversion(name) != null;
    public bool IsItemDone(string name) => m_conversion.Any(c => c.m_to.gameObject.name == name);
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner() && GetFuel() <= m_maxFuel - 1) Zdo.Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    public void RPC_AddItem(long sender, string name, bool cheated)
    {
        int slot = GetFreeSlot();
        if (!m_nview.IsOwner() || !IsItemAllowed(name) || slot < 0) return;
        SetSlot(slot, name, 0f, Status.NotDone, cheated, 0);
        Zdo.Set(ZDOVars.s_playerID + slot, sender);
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out var item, out _, out _, out _);
            if (item.Length == 0) return i;
        }
        return -1;
    }

    public void GetSlot(int slot, out string item, out float time, out Status status, out bool cheated)
    {
        item = Zdo.GetString(Key(slot, ""));
        time = Zdo.GetFloat(Key(slot, ".time"));
        status = (Status)Zdo.GetInt(Key(slot, ".status"));
        cheated = Zdo.GetBool(Key(slot, ".cheated"));
    }

    public void SetSlot(int slot, string item, float time, Status status, bool cheated, int level)
    {
        Zdo.Set(Key(slot, ""), item);
        Zdo.Set(Key(slot, ".time"), time);
        Zdo.Set(Key(slot, ".status"), (int)status);
        Zdo.Set(Key(slot, ".cheated"), cheated);
    }

    private static int Key(int slot, string part) => ("slot" + slot + part).GetStableHashCode();

    // Raw items cook while fuel burns; a cooked one turns into its product.
    public void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out var item, out var time, out var status, out var cheated);
            // In this stub only a NotDone slot advances, so a Done product stays on the station
            // unchanged forever. In the game, cooked food left on a cooking station keeps cooking
            // and turns into a burnt item after further time.
            var conversion = item.Length > 0 && status == Status.NotDone ? GetItemConversion(item) : null;
            if (conversion == null || (m_useFuel && GetFuel() <= 0f)) continue;
            cooking = true;
            time += dt;
            if (time >= conversion.m_cookTime) SetSlot(i, conversion.m_to.gameObject.name, 0f, Status.Done, cheated, 0);
            else SetSlot(i, item, time, status, cheated, 0);
        }
        if (cooking && m_useFuel) Zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
    }
}

public class Fermenter : MonoBehaviour, Hoverable
{
    public enum Status { Empty, Fermenting, Exposed, ReadyToTap }
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public int m_producedItems = 6; }

    public string m_name = "";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new();
    public EffectList m_tapEffects = new();
    public Switch m_tapSwitch;
    public bool m_hasRoof = true, m_exposed;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
    }

    private ZDO Zdo => m_nview.GetZDO();
    public int GetContent() => Zdo.GetInt(ZDOVars.s_content);
    public ItemConversion GetItemConversion(int hash) => m_conversion.FirstOrDefault(c => c.m_from.gameObject.name.GetStableHashCode() == hash);
    public bool IsItemAllowed(int hash) => GetItemConversion(hash) != null;

    public Status GetStatus()
    {
        if (GetContent() == 0) return Status.Empty;
        if (m_exposed) return Status.Exposed;
        // As in GetDeltaTime, this stub measures fermentation against Unity's Time.time in
        // milliseconds rather than against the network time that the game's Fermenter uses. A
        // start time saved in one session is therefore compared with a clock that restarted from
        // zero.
        return Time.time * 1000f - Zdo.GetLong(ZDOVars.s_startTime) >= m_fermentationDuration * 1000f ? Status.ReadyToTap : Status.Fermenting;
    }

    public void RPC_AddItem(long sender, int hash, bool cheated)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || !IsItemAllowed(hash)) return;
        Zdo.Set(ZDOVars.s_content, hash);
        Zdo.Set(ZDOVars.s_startTime, (long)(Time.time * 1000f));
        Zdo.Set(ZDOVars.s_cheatedQueued, cheated);
    }

    // Cover comes from the world's geometry, which the stand-in has not: the flags stay as set.
    public void SlowUpdate() { }

    public string GetHoverText() => Localization.instance.Localize(m_name + " ( " + GetStatus() + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => m_name;
}
