// Stand-in for the game's own classes that the plug-in uses, with the game's death path and a plain
// way for game time to pass, so that the example host can play the game's part.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Player : Character
{
    public static Player m_localPlayer;

    /// <summary>
    /// How long the "No skill drain" protection lasts after a death, in seconds.
    /// </summary>
    public float m_hardDeathCooldown = 600f;

    /// <summary>
    /// Whether the last death drained skills.
    /// </summary>
    public bool m_skillsDrained;

    /// <summary>
    /// The items the last death left in a tombstone.
    /// </summary>
    public List<ItemDrop.ItemData> m_tombStone = new List<ItemDrop.ItemData>();

    // Starts past any duration: no death yet.
    private float m_timeSinceDeath = float.MaxValue;
    private readonly Inventory m_inventory = new Inventory();
    private readonly List<ItemDrop.ItemData> m_equipment = new List<ItemDrop.ItemData>();
    private SEMan m_seman;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_seman = new SEMan(this);
    }

    public Inventory GetInventory() => m_inventory;

    public SEMan GetSEMan() => m_seman;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item.m_equipped;

    public void EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        item.m_equipped = true;
        m_equipment.Add(item);
    }

    /// <summary>
    /// The game's death path.
    /// </summary>
    public void OnDeath()
    {
        m_skillsDrained = HardDeath();
        CreateTombStone();
        m_timeSinceDeath = 0f;
        m_seman.AddStatusEffect(SEMan.s_statusEffectSoftDeath);
    }

    /// <summary>
    /// Lets game time pass.
    /// </summary>
    public void PassTime(float seconds)
    {
        m_timeSinceDeath += seconds;
        m_seman.PassTime(seconds);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HardDeath()
    {
        return m_timeSinceDeath > m_hardDeathCooldown;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateTombStone()
    {
        foreach (ItemDrop.ItemData item in m_equipment)
        {
            item.m_equipped = false;
        }
        m_equipment.Clear();
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        m_tombStone = new List<ItemDrop.ItemData>(items);
        items.Clear();
    }
}

public class Inventory
{
    /// <summary>
    /// Counts the change notices.
    /// </summary>
    public int m_changes;

    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public void AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        Changed(true, false);
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    private void Changed(bool added, bool removed)
    {
        m_changes++;
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public GameObject m_dropPrefab;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public bool m_teleportable = true;
            public ItemType m_itemType;
        }

        public enum ItemType
        {
            OneHandedWeapon, Bow, Shield, TwoHandedWeapon, Torch, Attach_Atgeir, TwoHandedWeaponLeft,
            Helmet, Chest, Customization, Legs, Hands, Shoulder, Utility, Trinket, Tool, Ammo,
            AmmoNonEquipable, Consumable, Material, Trophy, Misc, Fish
        }
    }
}

public class SEMan
{
    public static int s_statusEffectSoftDeath = "SoftDeath".GetHashCode();

    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    /// <summary>
    /// Adds the effect anew, replacing one of the same name.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = 0)
    {
        RemoveStatusEffect(nameHash);
        StatusEffect effect = new StatusEffect { m_nameHash = nameHash };
        m_statusEffects.Add(effect);
        return effect;
    }

    public void RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        m_statusEffects.RemoveAll(effect => effect.m_nameHash == nameHash);
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(effect => effect.m_nameHash == nameHash);

    /// <summary>
    /// Lets game time pass; effects whose time is up end.
    /// </summary>
    public void PassTime(float seconds)
    {
        m_statusEffects.ForEach(effect => effect.m_time += seconds);
        m_statusEffects.RemoveAll(effect => effect.GetRemainingTime() <= 0f);
    }
}

public class StatusEffect
{
    public int m_nameHash;
    public float m_ttl = 600f;
    internal float m_time;

    public float GetRemainingTime() => m_ttl - m_time;
}
