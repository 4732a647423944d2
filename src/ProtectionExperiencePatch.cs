using System;
using HarmonyLib;
using UnityEngine;

namespace EquipmentExperience
{
    // The shield staff earns experience out of the damage it absorbs. SE_Shield already tracks the
    // damage taken, so the only new work is knowing how much of it the bubble soaked and which item
    // cast it.
    public static class ProtectionExperiencePatch
    {
        /// <summary>
        /// The prefix runs before OnDamaged adds this hit to m_damage, so m_damage still holds only
        /// earlier hits.
        /// </summary>
        public static PatchGroup Group()
        {
            return new PatchGroup("Shield staff experience")
                .With(Experience.RequireCore)
                .With(BloodMagic.RequireCasterLookup)
                .With(BloodMagic.RequireEffectLookup)
                .RequireField(typeof(SE_Shield), "m_levelUpSkillOnBreak")
                .RequireField(typeof(SE_Shield), "m_levelUpSkillFactor")
                .RequireField(typeof(SE_Shield), "m_totalAbsorbDamage")
                .RequireField(typeof(SE_Shield), "m_damage")
                .Patch(typeof(ProtectionExperiencePatch), typeof(SE_Shield), "OnDamaged",
                    new[] { typeof(HitData), typeof(Character) }, HarmonyPatchType.Prefix, nameof(Prefix));
        }

        private static void Prefix(SE_Shield __instance, HitData hit, Character attacker)
        {
            try
            {
                Award(__instance, hit, attacker);
            }
            catch (Exception exception)
            {
                Guard.Report("Shield staff experience", exception);
            }
        }

        private static void Award(SE_Shield shield, HitData hit, Character attacker)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !BloodMagic.IsYoursToProtect(shield.m_character, player)) return;
            // A shield with no absorb total is skipped. This also keeps the division below from
            // dividing by zero.
            if (shield.m_levelUpSkillOnBreak == Skills.SkillType.None || shield.m_totalAbsorbDamage <= 0f) return;

            // The bubble may be about to break on this hit, in which case part of the damage goes
            // through it. Only what it can still absorb counts.
            float absorbed = Mathf.Min(hit.GetTotalDamage(), shield.m_totalAbsorbDamage - shield.m_damage);
            // A bubble that is already used up gives nothing.
            if (absorbed <= 0f) return;

            ItemDrop.ItemData caster = BloodMagic.FindEffectCaster(player, shield);
            // For example, a total of 100 with 80 taken and a 50-damage hit gives 20 absorbed, so
            // the fraction is 0.2. A bubble absorbed in full sums to 1 × factor × the per-shield
            // setting.
            float fraction = absorbed / shield.m_totalAbsorbDamage;
            float value = fraction * shield.m_levelUpSkillFactor * Plugin.ShieldStaffExperiencePerShield.Value;

            Experience.AddExperience(caster, value, Tiers.EnemyTier(attacker));
        }
    }
}
