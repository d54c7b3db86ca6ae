using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ItemData = ItemDrop.ItemData;
using UnityEngine;

namespace SelectiveKeepOnDeath
{
    /// <summary>
    /// A BepInEx plugin that lets you choose, by item type, which items stay in your
    /// inventory after a Valheim death instead of always going into your tombstone.
    /// It can also change or remove the game's "No skill drain" protection after a death.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class SelectiveKeepOnDeathPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "examplemodder.selectivekeepondeath";
        public const string PluginName = "SelectiveKeepOnDeath";
        public const string PluginVersion = "1.0.0";

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> KeepNonTeleportable;
        public static ConfigEntry<bool> KeepWeapons;
        public static ConfigEntry<bool> KeepArmor;
        public static ConfigEntry<bool> KeepUtilityAndTrinkets;
        public static ConfigEntry<bool> KeepTools;
        public static ConfigEntry<bool> KeepAmmo;
        public static ConfigEntry<bool> KeepConsumables;
        public static ConfigEntry<bool> KeepMaterials;
        public static ConfigEntry<bool> KeepTrophies;
        public static ConfigEntry<bool> KeepMisc;
        public static ConfigEntry<string> AlwaysKeepItems;
        public static ConfigEntry<string> AlwaysDropItems;
        public static ConfigEntry<bool> NoSkillDrainEnabled;
        public static ConfigEntry<float> NoSkillDrainDuration;

        public static ManualLogSource Log;

        private readonly Harmony harmony = new Harmony(PluginGuid);

        private void Awake()
        {
            Enabled = Config.Bind("1 - General", "Enabled", true, "Turn the mod on or off. When off, death works like vanilla.");
            KeepNonTeleportable = Config.Bind("2 - Rules", "KeepNonTeleportable", false, "Keep items that can't go through portals (ores, metals, eggs, etc.). When false, those items always go to your tombstone (won't be kept on death), even if their category is kept.");
            KeepWeapons = Config.Bind("3 - Categories", "KeepWeapons", true, "Weapons, bows, shields and torches. Includes axes and pickaxes, which the game treats as weapons.");
            KeepArmor = Config.Bind("3 - Categories", "KeepArmor", true, "Helmets, chest, legs and capes.");
            KeepUtilityAndTrinkets = Config.Bind("3 - Categories", "KeepUtilityAndTrinkets", true, "Belts and other utility items, and trinkets.");
            KeepTools = Config.Bind("3 - Categories", "KeepTools", true, "Hammer, hoe, cultivator and other items the game classes as tools. Axes and pickaxes are not included; they follow KeepWeapons.");
            KeepAmmo = Config.Bind("3 - Categories", "KeepAmmo", true, "Arrows, bolts and other ammo.");
            KeepConsumables = Config.Bind("3 - Categories", "KeepConsumables", true, "Food and meads.");
            KeepMaterials = Config.Bind("3 - Categories", "KeepMaterials", true, "Crafting materials (wood, stone, leather, etc.).");
            KeepTrophies = Config.Bind("3 - Categories", "KeepTrophies", true, "Trophies.");
            KeepMisc = Config.Bind("3 - Categories", "KeepMisc", true, "Fish and anything that doesn't fit another category.");
            AlwaysKeepItems = Config.Bind("4 - Item Lists", "AlwaysKeepItems", "", "Comma-separated item prefab names that are always kept, overriding the rules and categories above (example: Copper,Tin). Does not override AlwaysDropItems.");
            AlwaysDropItems = Config.Bind("4 - Item Lists", "AlwaysDropItems", "", "Comma-separated item prefab names that always go to your tombstone, overriding everything else (example: Coins,SurtlingCore).");
            NoSkillDrainEnabled = Config.Bind("5 - Skill Drain", "NoSkillDrainEnabled", true, "After a death, the game protects you from losing skills on your next death for a while (the \"No skill drain\" buff). Set to false to remove that protection, so every death drains skills.");
            NoSkillDrainDuration = Config.Bind("5 - Skill Drain", "NoSkillDrainDuration", -1f, "How long the \"No skill drain\" protection lasts, in seconds. -1 uses the game's own value (the vanilla duration is written to the BepInEx log when you load into a world).");

            // Set before patching, because the patches log through it.
            Log = Logger;

            // Applies skill drain changes made while a world is loaded immediately, instead
            // of only on the next death.
            NoSkillDrainEnabled.SettingChanged += (sender, args) => SkillDrainPatch.ApplyToLocalPlayer();
            NoSkillDrainDuration.SettingChanged += (sender, args) => SkillDrainPatch.ApplyToLocalPlayer();

            // Patching happens only after every entry is bound, because the patches read these
            // entries and they are null until then.
            harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());

            // Picks up changes made to the config file by hand (or by another tool) while the
            // game is running, instead of only at startup. Debounced because some editors
            // write a file several times in quick succession per save.
            SetupConfigWatcher();

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded!");
        }

        private DateTime lastReloadTime;
        /// <summary>
        /// One second, in ticks.
        /// </summary>
        private const long ReloadDelayTicks = TimeSpan.TicksPerSecond;

        // Held by the plugin, because an unreferenced watcher is collected and stops raising events.
        private System.IO.FileSystemWatcher watcher;

        private void SetupConfigWatcher()
        {
            // Watches only files with this plugin's config file name, starting in the BepInEx
            // config folder.
            watcher = new System.IO.FileSystemWatcher(Paths.ConfigPath, System.IO.Path.GetFileName(Config.ConfigFilePath));
            watcher.Changed += ReloadConfig;
            watcher.Created += ReloadConfig;
            watcher.Renamed += ReloadConfig;
            watcher.IncludeSubdirectories = true;
            // Raises the events on the game's main thread.
            watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            watcher.EnableRaisingEvents = true;
        }

        private void ReloadConfig(object sender, System.IO.FileSystemEventArgs e)
        {
            DateTime now = DateTime.Now;
            // Skipped while the file is missing, as between a delete and re-create on save. Also
            // skipped within 1 s of the last attempt. lastReloadTime starts at DateTime.MinValue,
            // so the first event always passes.
            if (!System.IO.File.Exists(Config.ConfigFilePath) || (now.Ticks - lastReloadTime.Ticks < ReloadDelayTicks))
            {
                return;
            }

            try
            {
                Config.Reload();
                Logger.LogInfo("Config reloaded.");
            }
            catch
            {
                Logger.LogError("There was an issue loading " + Config.ConfigFilePath);
            }
            // Also set after a failed reload, so the 1 s wait follows failed attempts too.
            lastReloadTime = now;
        }

        /// <summary>
        /// Single place that decides which items stay. Priority order:
        /// AlwaysDropItems -> AlwaysKeepItems -> the normal rules/categories.
        /// </summary>
        public static bool ShouldKeep(ItemData item)
        {
            // Items without a drop prefab get an empty name. ParseList drops empty entries, so
            // such items never match either list and go on to the rules.
            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

            // The lists are parsed on every call, so edits take effect at the next death with no
            // extra reload handling.
            if (ParseList(AlwaysDropItems.Value).Contains(prefabName))
            {
                return false;
            }
            // Checked after the drop list, so a name in both lists is dropped.
            if (ParseList(AlwaysKeepItems.Value).Contains(prefabName))
            {
                return true;
            }

            // Items the game can't send through a portal (ores, metals, eggs, etc.) always
            // go to the tombstone, unless the user explicitly opted in via this setting.
            if (!item.m_shared.m_teleportable && !KeepNonTeleportable.Value)
            {
                return false;
            }

            return IsCategoryKept(item.m_shared.m_itemType);
        }

        /// <summary>
        /// Maps each ItemData.ItemType value to the config setting of its category.
        /// Types without a category of their own follow KeepMisc.
        /// </summary>
        private static bool IsCategoryKept(ItemData.ItemType type)
        {
            // Any ItemType value not listed here falls to the default case and follows KeepMisc.
            switch (type)
            {
                case ItemData.ItemType.OneHandedWeapon:
                case ItemData.ItemType.Bow:
                case ItemData.ItemType.Shield:
                case ItemData.ItemType.TwoHandedWeapon:
                case ItemData.ItemType.Torch:
                case ItemData.ItemType.Attach_Atgeir:
                case ItemData.ItemType.TwoHandedWeaponLeft:
                    return KeepWeapons.Value;
                case ItemData.ItemType.Helmet:
                case ItemData.ItemType.Chest:
                case ItemData.ItemType.Customization:
                case ItemData.ItemType.Legs:
                case ItemData.ItemType.Hands:
                case ItemData.ItemType.Shoulder:
                    return KeepArmor.Value;
                case ItemData.ItemType.Utility:
                case ItemData.ItemType.Trinket:
                    return KeepUtilityAndTrinkets.Value;
                case ItemData.ItemType.Tool:
                    return KeepTools.Value;
                case ItemData.ItemType.Ammo:
                case ItemData.ItemType.AmmoNonEquipable:
                    return KeepAmmo.Value;
                case ItemData.ItemType.Consumable:
                    return KeepConsumables.Value;
                case ItemData.ItemType.Material:
                    return KeepMaterials.Value;
                case ItemData.ItemType.Trophy:
                    return KeepTrophies.Value;
                default:
                    return KeepMisc.Value;
            }
        }

        private static HashSet<string> ParseList(string value)
        {
            // Splits on commas, trims entries and drops blanks. Matching ignores case. Example:
            // "copper, ,Tin" gives {copper, Tin}, which matches a prefab named Copper.
            return new HashSet<string>(value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
        }
    }
}
