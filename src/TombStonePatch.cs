using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ItemData = ItemDrop.ItemData;

namespace SelectiveKeepOnDeath
{
    /// <summary>
    /// On death, Valheim normally puts your whole inventory into the tombstone. This patch
    /// temporarily hides the items it wants to keep before the game's own tombstone code
    /// runs, then puts them straight back afterwards and re-equips those that were equipped.
    /// </summary>
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    public static class TombStonePatch
    {
        private static readonly AccessTools.FieldRef<Inventory, List<ItemData>> InventoryItems =
            AccessTools.FieldRefAccess<Inventory, List<ItemData>>("m_inventory");

        private static readonly MethodInfo InventoryChanged =
            AccessTools.Method(typeof(Inventory), "Changed");

        /// <summary>
        /// An item held back from the tombstone, and whether it was equipped at the time.
        /// </summary>
        public class KeptItem
        {
            public ItemData Item;
            public bool WasEquipped;
        }

        private static void Prefix(Player __instance, out List<KeptItem> __state)
        {
            // __state stays null when the mod is off or the player isn't local, so the finalizer
            // does nothing for them.
            __state = null;

            if (!SelectiveKeepOnDeathPlugin.Enabled.Value || __instance != Player.m_localPlayer)
            {
                return;
            }

            List<ItemData> items = InventoryItems(__instance.GetInventory());
            __state = new List<KeptItem>();

            foreach (ItemData item in items)
            {
                if (!SelectiveKeepOnDeathPlugin.ShouldKeep(item))
                {
                    continue;
                }
                // The equipped state is read while the item is still in the inventory.
                __state.Add(new KeptItem { Item = item, WasEquipped = item.m_equipped });
            }

            // Removal happens in a second pass because removing from a list inside its own foreach
            // throws.
            foreach (KeptItem held in __state)
            {
                items.Remove(held.Item);
            }
        }

        /// <summary>
        /// A finalizer runs even when the tombstone code throws, so kept items are put back either
        /// way.
        /// </summary>
        private static void Finalizer(Player __instance, List<KeptItem> __state)
        {
            if (__state == null || __state.Count == 0)
            {
                return;
            }

            Inventory inventory = __instance.GetInventory();
            List<ItemData> items = InventoryItems(inventory);
            foreach (KeptItem held in __state)
            {
                items.Add(held.Item);
            }
            // Raised once, after all kept items are back in the list.
            InventoryChanged.Invoke(inventory, new object[] { false, false });

            foreach (KeptItem held in __state)
            {
                // Items that are already equipped again are skipped, so nothing is equipped twice.
                if (held.WasEquipped && !__instance.IsItemEquiped(held.Item))
                {
                    __instance.EquipItem(held.Item, false);
                }
            }
        }
    }
}
