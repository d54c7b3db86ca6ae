using System;
using System.IO;
using BepInEx;
using SelectiveKeepOnDeath;
using UnityEngine;
using Xunit;
using ItemData = ItemDrop.ItemData;

// The plug-in, its settings and Harmony's patches are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Plays the loader's and the game's part: loads the plug-in once, as the loader does, with the
/// config folder in a temporary folder, and spawns players.
/// </summary>
public static class Host
{
    public static readonly StringWriter Log = new StringWriter();
    public static readonly string ConfigFile;
    public static readonly SelectiveKeepOnDeathPlugin Plugin;

    static Host()
    {
        Console.SetOut(Log);
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        ConfigFile = Path.Combine(Paths.ConfigPath, SelectiveKeepOnDeathPlugin.PluginGuid + ".cfg");
        File.WriteAllText(ConfigFile, "[3 - Categories]\nKeepTrophies = False\n");
        Plugin = new GameObject("BepInEx_Manager").AddComponent<SelectiveKeepOnDeathPlugin>();
    }

    /// <summary>
    /// Sets every setting back to the file's value, with no local player.
    /// </summary>
    public static void Reset()
    {
        Player.m_localPlayer = null;
        Plugin.Config.Reload();
    }

    // Console.Out writes under a lock on itself.
    public static string Logged()
    {
        lock (Console.Out)
        {
            return Log.ToString();
        }
    }

    public static ItemData Item(string prefabName, ItemData.ItemType type, bool teleportable = true)
    {
        ItemData item = new ItemData { m_dropPrefab = prefabName == null ? null : new GameObject(prefabName) };
        item.m_shared.m_itemType = type;
        item.m_shared.m_teleportable = teleportable;
        return item;
    }

    /// <summary>
    /// Spawns the local player with the items.
    /// </summary>
    public static Player Spawn(params ItemData[] items)
    {
        Player player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        foreach (ItemData item in items)
        {
            player.GetInventory().AddItem(item);
        }
        return player;
    }
}
