/*
 * Tests the plug-in's keep-on-death rules through the stub game's death path and direct ShouldKeep
 * calls. Each test changes settings through their entries and checks what stays in the inventory,
 * what reaches the tombstone and whether equipped items come back equipped.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using SelectiveKeepOnDeath;
using Xunit;
using static SelectiveKeepOnDeath.SelectiveKeepOnDeathPlugin;
using ItemData = ItemDrop.ItemData;
using ItemType = ItemDrop.ItemData.ItemType;

public class KeepOnDeathTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from the file's settings
    /// with no local player.
    /// </summary>
    public KeepOnDeathTests() => Host.Reset();

    [Fact]
    public void LoadBindsEverySettingUsesTheFileAndPatches()
    {
        string text = File.ReadAllText(Host.ConfigFile);
        // GetFields() with no flags returns public static and instance fields, so this counts the
        // public config entries by their type name.
        string[] keys = typeof(SelectiveKeepOnDeathPlugin).GetFields().Where(f => f.FieldType.Name.StartsWith("ConfigEntry")).Select(f => f.Name).ToArray();
        Assert.Equal(15, keys.Length);
        // The leading newline and " = " match the "Key = value" lines that the stub's Save writes
        // after a blank or comment line.
        Assert.All(keys, key => Assert.Contains("\n" + key + " = ", text));
        // Host wrote this value before loading, so Bind took it from the file and wrote it back in
        // the same form.
        Assert.Contains("KeepTrophies = False", text);
        Assert.False(KeepTrophies.Value);
        // Harmony's patch list is process-wide, so other tests do not change the count.
        Assert.Equal(4, Harmony.GetAllPatchedMethods().Count());
        Assert.Contains("SelectiveKeepOnDeath 1.0.0 loaded!", Host.Logged());
    }

    [Fact]
    public void DeathKeepsChosenItemsAndEquipsThemAgain()
    {
        ItemData sword = Host.Item("Sword", ItemType.OneHandedWeapon);
        // This item cannot teleport and is a material, which is dropped by default as traced in
        // the precedence test.
        ItemData copper = Host.Item("Copper", ItemType.Material, teleportable: false);
        ItemData coins = Host.Item("Coins", ItemType.Misc);
        Player player = Host.Spawn(sword, copper, coins);
        player.EquipItem(sword);
        int changes = player.GetInventory().m_changes;

        player.OnDeath();

        Assert.Equal(new[] { sword, coins }, player.GetInventory().GetAllItems());
        Assert.Equal(new[] { copper }, player.m_tombStone);
        Assert.True(sword.m_equipped);
        // The stub's tombstone step clears the list without a change notice, so the one extra
        // notice comes from outside it.
        Assert.Equal(changes + 1, player.GetInventory().m_changes);
    }

    [Fact]
    public void WithTheModOffOrForAnotherPlayerEverythingGoesToTheTombstone()
    {
        Player other = Host.Spawn(Host.Item("Sword", ItemType.OneHandedWeapon));
        // Spawning again makes a new local player, so the first one dies as another player.
        Host.Spawn();
        other.OnDeath();
        Assert.Empty(other.GetInventory().GetAllItems());
        Assert.Single(other.m_tombStone);

        Player local = Host.Spawn(Host.Item("Sword", ItemType.OneHandedWeapon));
        Enabled.Value = false;
        local.OnDeath();
        Assert.Empty(local.GetInventory().GetAllItems());
        Assert.Single(local.m_tombStone);
    }

    [Fact]
    public void DropListBeatsKeepListWhichBeatsPortalRuleWhichBeatsCategory()
    {
        ItemData copper = Host.Item("Copper", ItemType.Material, teleportable: false);
        // By default a non-teleportable item is dropped even though materials are kept.
        Assert.False(ShouldKeep(copper));
        KeepNonTeleportable.Value = true;
        Assert.True(ShouldKeep(copper));
        KeepMaterials.Value = false;
        // The portal rule only allows keeping, and the category must still be kept.
        Assert.False(ShouldKeep(copper));

        KeepNonTeleportable.Value = false;
        // Entries are matched after trimming and without regard to case, and the empty entry
        // between the commas matches nothing.
        AlwaysKeepItems.Value = " copper, ,Tin";
        Assert.True(ShouldKeep(copper));
        // An item on both lists is dropped.
        AlwaysDropItems.Value = "Tin,COPPER ";
        Assert.False(ShouldKeep(copper));
    }

    [Fact]
    public void CategoriesFollowTheirSettingAndAnItemWithNoPrefabMatchesNoList()
    {
        // This is false because of the KeepTrophies = False written into the file by Host.
        Assert.False(ShouldKeep(Host.Item("TrophyBoar", ItemType.Trophy)));
        Assert.True(ShouldKeep(Host.Item("Bow", ItemType.Bow)));
        KeepMisc.Value = false;
        // Fish fall under the misc setting.
        Assert.False(ShouldKeep(Host.Item("Salmon", ItemType.Fish)));

        AlwaysKeepItems.Value = ",";
        // With no prefab, the item's name matches neither list, so its category decides.
        Assert.False(ShouldKeep(Host.Item(null, ItemType.Misc)));
        KeepMisc.Value = true;
        AlwaysDropItems.Value = " ,";
        Assert.True(ShouldKeep(Host.Item(null, ItemType.Misc)));
    }
}
