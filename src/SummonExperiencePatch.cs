using System;
using HarmonyLib;
using UnityEngine;

namespace EquipmentExperience
{
    // The summoning staff earns experience from the creatures it brings back, with the same pipeline
    // as the weapons in WeaponExperiencePatch. Only creatures that belong to the local player count.
    public static class SummonExperiencePatch
    {
        // Summons without a Tameable component have no level-up factor of their own, so they earn
        // half of what they raise.
        private const float UntamedSummonFactor = 0.5f;

        /// <summary>
        /// Character.RaiseSkill is patched rather than Player's, so raises made by creatures reach
        /// Award.
        /// </summary>
        public static PatchGroup Group()
        {
            return new PatchGroup("Summoning staff experience")
                .With(Experience.RequireCore)
                .With(BloodMagic.RequireCasterLookup)
                .RequireField(typeof(Character), "m_faction")
                .RequireField(typeof(Tameable), "m_levelUpOwnerSkill")
                .RequireField(typeof(Tameable), "m_levelUpFactor")
                .RequireField(typeof(SpawnAbility), "m_spawnPrefab")
                .RequireMethod(typeof(MonsterAI), "GetFollowTarget")
                .RequireMethod(typeof(MonsterAI), "GetTargetCreature")
                .Patch(typeof(SummonExperiencePatch), typeof(Character), "RaiseSkill",
                    new[] { typeof(Skills.SkillType), typeof(float) }, HarmonyPatchType.Prefix, nameof(Prefix));
        }

        // Jumping raises a skill too, but it isn't fighting.
        private static void Prefix(Character __instance, Skills.SkillType skill, float value)
        {
            try
            {
                if (skill != Skills.SkillType.Jump) Award(__instance, value);
            }
            catch (Exception exception)
            {
                Guard.Report("Summoning staff experience", exception);
            }
        }

        private static void Award(Character summon, float value)
        {
            Player player = Player.m_localPlayer;
            // Nothing is awarded without a local player.
            if (player == null) return;

            var ai = summon.GetComponent<MonsterAI>();
            // A creature without a MonsterAI never earns, and neither does one that TryGetFactor
            // rejects.
            if (ai == null || !TryGetFactor(summon, ai, player, out float factor)) return;

            // The staff is found by which creature it spawns, not by who the creature is now.
            var summonPrefab = Tiers.PrefabName(summon.gameObject);
            // The creature's prefab name must equal the name of one of the staff projectile's
            // spawn prefabs. If none match, the caster is null and nothing is awarded.
            ItemDrop.ItemData caster = BloodMagic.FindCaster(player, projectile => Spawns(projectile, summonPrefab));

            // The tier comes from what the creature is fighting, or from where it stands when it
            // has no target.
            Character target = ai.GetTargetCreature();
            var tier = target != null ? Tiers.EnemyTier(target) : Tiers.LocationTier(summon.transform.position);

            // For example, a raise of 1 by an untamed summon with a rate of 2 passes 1 × 0.5 × 2 =
            // 1. AddExperience then applies its own multipliers.
            Experience.AddExperience(caster, value * factor * Plugin.WeaponExperienceRate.Value, tier);
        }

        // Tamed creatures count when they follow the player and level one of their skills; summons
        // without a Tameable count when they belong to the player-spawned faction.
        private static bool TryGetFactor(Character summon, MonsterAI ai, Player player, out float factor)
        {
            // Set before any return, so the out value is assigned on every path.
            factor = UntamedSummonFactor;

            var tameable = summon.GetComponent<Tameable>();
            // Summons without a Tameable keep the 0.5 factor.
            if (tameable == null) return summon.m_faction == Character.Faction.PlayerSpawned;

            factor = tameable.m_levelUpFactor;
            // All three conditions must hold. A tamed creature with no owner skill to level earns
            // nothing.
            return summon.IsTamed() && tameable.m_levelUpOwnerSkill != Skills.SkillType.None &&
                   ai.GetFollowTarget() == player.gameObject;
        }

        private static bool Spawns(GameObject projectile, string prefab)
        {
            var spawn = projectile.GetComponent<SpawnAbility>();
            if (spawn == null || spawn.m_spawnPrefab == null) return false;

            // Null entries in the spawn list are skipped.
            foreach (GameObject candidate in spawn.m_spawnPrefab)
                if (candidate != null && candidate.name == prefab) return true;
            return false;
        }
    }
}
