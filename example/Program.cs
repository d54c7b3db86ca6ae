// The start: plays the loader's and the game's part. Loads the plug-in, spawns the local player,
// gives it the items and lets it die; then each line of standard input lets game time pass (a
// number of seconds) or lets the player die again ("die").
using System;
using System.Linq;
using BepInEx;
using SelectiveKeepOnDeath;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project example -- <config folder> <PrefabName:ItemType[:noportal][:equipped]>...");
    return 1;
}

Paths.ConfigPath = args[0];
// Held until the end, as the loader holds its plug-ins.
SelectiveKeepOnDeathPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<SelectiveKeepOnDeathPlugin>();

Player player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
foreach (string arg in args.Skip(1))
{
    string[] parts = arg.Split(':');
    ItemData item = new ItemData { m_dropPrefab = new GameObject(parts[0]) };
    item.m_shared.m_itemType = Enum.Parse<ItemData.ItemType>(parts[1], true);
    item.m_shared.m_teleportable = !parts.Contains("noportal");
    player.GetInventory().AddItem(item);
    if (parts.Contains("equipped"))
    {
        player.EquipItem(item);
    }
}

Die();
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim() == "die")
    {
        Die();
    }
    else if (float.TryParse(line, out float seconds))
    {
        player.PassTime(seconds);
        Console.WriteLine($"Duration: {player.m_hardDeathCooldown} s. {Buff()}");
    }
}
GC.KeepAlive(plugin);
return 0;

void Die()
{
    player.OnDeath();
    Console.WriteLine("Kept: " + string.Join(", ", player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + (i.m_equipped ? " (equipped)" : ""))));
    Console.WriteLine("Tombstone: " + string.Join(", ", player.m_tombStone.Select(i => i.m_dropPrefab.name)));
    Console.WriteLine("Skills drained: " + (player.m_skillsDrained ? "yes" : "no"));
    Console.WriteLine(Buff());
}

string Buff()
{
    StatusEffect effect = player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectSoftDeath);
    return effect == null ? "\"No skill drain\": gone." : $"\"No skill drain\": {effect.m_ttl} s, {effect.GetRemainingTime()} s left.";
}
