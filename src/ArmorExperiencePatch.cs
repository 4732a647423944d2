/*
 * Worn armor gains experience from hits on the local player, in proportion to the hit's physical
 * and elemental damage against their max health. Two Harmony prefixes cooperate through static
 * fields. The HitData.ApplyArmor prefix remembers the hit and its damage at that moment. The
 * Player.DamageArmorDurability prefix then awards from that remembered figure when it sees the
 * same hit, or from the hit as it stands otherwise. Each prefix reports and swallows its own
 * exceptions.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace EquipmentExperience
{
    // Worn armor earns experience out of the damage the player takes, as a share of their max
    // health — spare pieces stay untouched. The damage is read before armor reduces it.
    public static class ArmorExperiencePatch
    {
        /// <summary>
        /// The hit whose damage was last captured. Matching is by reference, so a different HitData
        /// never picks up this damage.
        /// </summary>
        private static HitData _armorHit;
        private static float _damageBeforeArmor;

        public static PatchGroup Group()
        {
            return new PatchGroup("Armor experience")
                .With(Experience.RequireCore)
                .With(RequireArmorSlots)
                .RequireMethod(typeof(Character), "GetMaxHealth")
                .Patch(typeof(ArmorExperiencePatch), typeof(HitData), "ApplyArmor",
                    new[] { typeof(float) }, HarmonyPatchType.Prefix, nameof(ApplyArmorPrefix))
                .Patch(typeof(ArmorExperiencePatch), typeof(Player), "DamageArmorDurability",
                    new[] { typeof(HitData) }, HarmonyPatchType.Prefix, nameof(DamageArmorDurabilityPrefix));
        }

        public static PatchGroup RequireArmorSlots(PatchGroup group)
        {
            return group
                .RequireField(typeof(Humanoid), "m_helmetItem")
                .RequireField(typeof(Humanoid), "m_chestItem")
                .RequireField(typeof(Humanoid), "m_legItem")
                .RequireField(typeof(Humanoid), "m_shoulderItem");
        }

        /// <summary>
        /// Each of the four slots gets the full amount. An empty slot passes null, which
        /// CanGainExperience rejects, so it is skipped. Blocking reuses this method for its armor
        /// share.
        /// </summary>
        public static void AddToWornArmor(Player player, float amount, int enemyTier)
        {
            Experience.AddExperience(player.m_helmetItem, amount, enemyTier);
            Experience.AddExperience(player.m_chestItem, amount, enemyTier);
            Experience.AddExperience(player.m_legItem, amount, enemyTier);
            Experience.AddExperience(player.m_shoulderItem, amount, enemyTier);
        }

        private static void ApplyArmorPrefix(HitData __instance)
        {
            try
            {
                _armorHit = __instance;
                _damageBeforeArmor = ArmorDamage(__instance);
            }
            catch (Exception exception)
            {
                Guard.Report("Armor experience", exception);
            }
        }

        private static void DamageArmorDurabilityPrefix(Player __instance, HitData hit)
        {
            try
            {
                Award(__instance, hit);
            }
            catch (Exception exception)
            {
                Guard.Report("Armor experience", exception);
            }
            finally
            {
                // Cleared even when Award throws, so a later hit can't reuse a stale pre-armor
                // figure.
                _armorHit = null;
            }
        }

        private static void Award(Player player, HitData hit)
        {
            // Only the local player's own armor is tracked here.
            if (player != Player.m_localPlayer) return;

            Character attacker = hit.GetAttacker();
            // Hits with no attacker, or that the player dealt to themselves, earn nothing.
            if (attacker == null || attacker == player) return;

            // A hit that never passed through the ApplyArmor prefix falls back to its current
            // damage.
            float damage = ReferenceEquals(hit, _armorHit) ? _damageBeforeArmor : ArmorDamage(hit);
            float maxHealth = player.GetMaxHealth();
            // Guards the division below.
            if (maxHealth <= 0f) return;

            // Capped at one max health. For example, 30 damage at 100 health gives 0.3, and 250
            // damage gives 1.
            float fraction = Mathf.Min(damage / maxHealth, 1f);
            AddToWornArmor(player, fraction * Plugin.ArmorExperiencePerMaxHealth.Value, Tiers.EnemyTier(attacker));
        }

        // Only physical and elemental damage count; poison and spirit damage don't.
        private static float ArmorDamage(HitData hit)
        {
            return hit.GetTotalPhysicalDamage() + hit.GetTotalElementalDamage();
        }
    }
}
