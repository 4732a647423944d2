/*
 * A prefix on SE_React.OnDamaged credits the staff behind a retaliation effect. It reports and
 * swallows exceptions. Award requires the local player and an attacker, a hit that meets the spawn
 * threshold, and an effect on the player or a tame following them. It then finds the staff by the
 * effect's name hash and awards a flat WeaponExperienceRate, scaled by the attacker's tier.
 */
using System;
using HarmonyLib;

namespace EquipmentExperience
{
    // The retaliation staff earns experience from every strike the bubble reflects. Unlike the other
    // staves there is nothing measured — each reflected hit is a constant amount.
    public static class RetaliationExperiencePatch
    {
        public static PatchGroup Group()
        {
            return new PatchGroup("Retaliation staff experience")
                .With(Experience.RequireCore)
                .With(BloodMagic.RequireCasterLookup)
                .With(BloodMagic.RequireEffectLookup)
                .RequireField(typeof(SE_React), "m_spawnObj")
                .RequireField(typeof(SE_React), "m_minSpawnDamage")
                .Patch(typeof(RetaliationExperiencePatch), typeof(SE_React), "OnDamaged",
                    new[] { typeof(HitData), typeof(Character) }, HarmonyPatchType.Prefix, nameof(Prefix));
        }

        private static void Prefix(SE_React __instance, HitData hit, Character attacker)
        {
            try
            {
                Award(__instance, hit, attacker);
            }
            catch (Exception exception)
            {
                Guard.Report("Retaliation staff experience", exception);
            }
        }

        private static void Award(SE_React effect, HitData hit, Character attacker)
        {
            Player player = Player.m_localPlayer;
            if (player == null || attacker == null) return;
            // Effects with nothing to spawn, and hits below m_minSpawnDamage, count as not
            // reflected and earn nothing.
            if (effect.m_spawnObj == null || hit.GetTotalDamage() < effect.m_minSpawnDamage) return;
            if (!BloodMagic.IsYoursToProtect(effect.m_character, player)) return;

            // When no held or carried staff matches, the caster is null and AddExperience ignores
            // it.
            Experience.AddExperience(
                BloodMagic.FindEffectCaster(player, effect),
                Plugin.WeaponExperienceRate.Value,
                Tiers.EnemyTier(attacker));
        }
    }
}
