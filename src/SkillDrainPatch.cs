using HarmonyLib;

namespace SelectiveKeepOnDeath
{
    /// <summary>
    /// Controls the game's "no skill drain after death" buff, which normally lasts a fixed
    /// time after each death. The duration can be overridden, and when the protection is
    /// disabled every death drains skills and the buff is removed.
    /// </summary>
    public static class SkillDrainPatch
    {
        // These private fields aren't exposed as public members, so FieldRef lets the mod
        // read and write them directly instead of via slower reflection calls every time.
        private static readonly AccessTools.FieldRef<Player, float> TimeSinceDeath = AccessTools.FieldRefAccess<Player, float>("m_timeSinceDeath");
        private static readonly AccessTools.FieldRef<StatusEffect, float> StatusEffectTime = AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
        private static readonly AccessTools.FieldRef<SEMan, Character> StatusEffectOwner = AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        // The duration the game itself uses for this buff, captured the first time Player
        // wakes up. -1 means not captured yet.
        // Kept so the "use the game's value" default still works even after this mod
        // has overwritten the live value with its own.
        private static float vanillaCooldown = -1f;

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwakePatch
        {
            private static void Postfix(Player __instance)
            {
                // Capture before ever applying our own value, since this is the only chance
                // to read the game's original duration.
                if (vanillaCooldown < 0f)
                {
                    // Read before the assignment below overwrites it; any later Player would only
                    // show this mod's value.
                    vanillaCooldown = __instance.m_hardDeathCooldown;
                    SelectiveKeepOnDeathPlugin.Log.LogInfo($"Vanilla \"No skill drain\" duration: {vanillaCooldown} seconds.");
                }

                // Runs for every new Player instance, so each one gets the configured duration,
                // not only the first.
                __instance.m_hardDeathCooldown = GetCooldown();
            }
        }

        // Applies the current skill drain settings to the local player, if there is one,
        // and removes the buff once the protection is over.
        public static void ApplyToLocalPlayer()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            player.m_hardDeathCooldown = GetCooldown();
            // This only removes the buff. An active buff is never added or extended here.
            if (IsProtectionOver(player))
            {
                player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectSoftDeath, false);
            }
        }

        private static float GetCooldown()
        {
            float configured = SelectiveKeepOnDeathPlugin.NoSkillDrainDuration.Value;
            // Any negative setting, not just -1, falls back to the game's value. A setting of 0 is
            // used as is.
            return configured >= 0f ? configured : vanillaCooldown;
        }

        /// <summary>
        /// True when the protection is disabled, or when the time since the last death
        /// exceeds the player's current protection duration.
        /// </summary>
        private static bool IsProtectionOver(Player player)
        {
            // The comparison is strictly greater, so the protection still holds at exactly the
            // duration. Example: with a duration of 600 and 600 s since death, it is not over yet.
            return !SelectiveKeepOnDeathPlugin.NoSkillDrainEnabled.Value
                || TimeSinceDeath(player) > player.m_hardDeathCooldown;
        }

        /// <summary>
        /// When the "no skill drain" effect is added to a player, sets its duration to the
        /// player's current protection duration and its elapsed time to the time since death,
        /// so the on-screen timer matches the actual protection.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        private static class SoftDeathIconPatch
        {
            private static void Postfix(SEMan __instance, int nameHash, StatusEffect __result)
            {
                // __result is null when the effect wasn't added. Other effects pass through
                // untouched.
                if (__result == null || nameHash != SEMan.s_statusEffectSoftDeath)
                {
                    return;
                }

                // SEMan also belongs to non-player characters, and their effects keep the game's
                // own timer.
                Player player = StatusEffectOwner(__instance) as Player;
                if (player == null)
                {
                    return;
                }

                __result.m_ttl = player.m_hardDeathCooldown;
                // The timer then shows duration minus elapsed time. Example: a duration of 600 and
                // 200 s since death leave 400 s on screen.
                StatusEffectTime(__result) = TimeSinceDeath(player);
            }
        }

        /// <summary>
        /// When the protection is disabled, skips the original check and reports a hard
        /// death every time, so every death drains skills.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HardDeath")]
        private static class HardDeathPatch
        {
            /// <summary>
            /// Returning true runs the game's check unchanged. Returning false skips it, and the
            /// game uses __result instead.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (SelectiveKeepOnDeathPlugin.NoSkillDrainEnabled.Value)
                {
                    return true;
                }

                // true = hard death, skills are drained.
                __result = true;
                return false;
            }
        }
    }
}
