/*
 * A prefix on Player.RaiseSkill turns the local player's skill gains into item experience. A block
 * levels the held shield, with extra for a parry, and gives a share to each worn armor piece. Any
 * other skill levels the current weapon if that skill is the weapon's own or an attack's
 * special-hit skill. The enemy tier is read at the player's position and scales the award.
 * Exceptions are reported and not rethrown.
 */
using System;
using HarmonyLib;

namespace EquipmentExperience
{
    public static class WeaponExperiencePatch
    {
        public static PatchGroup Group()
        {
            return new PatchGroup("Weapon and shield experience")
                .With(Experience.RequireCore)
                .RequireMethod(typeof(Humanoid), "GetCurrentWeapon")
                .RequireMethod(typeof(Humanoid), "GetCurrentBlocker")
                .RequireField(typeof(ItemDrop.ItemData.SharedData), "m_attack")
                .RequireField(typeof(ItemDrop.ItemData.SharedData), "m_secondaryAttack")
                .RequireField(typeof(Attack), "m_specialHitSkill")
                .With(ArmorExperiencePatch.RequireArmorSlots)
                .Patch(typeof(WeaponExperiencePatch), typeof(Player), "RaiseSkill",
                    new[] { typeof(Skills.SkillType), typeof(float) }, HarmonyPatchType.Prefix, nameof(Prefix));
        }

        private static void Prefix(Player __instance, Skills.SkillType skill, float value)
        {
            try
            {
                Award(__instance, skill, value);
            }
            catch (Exception exception)
            {
                Guard.Report("Weapon and shield experience", exception);
            }
        }

        private static void Award(Player player, Skills.SkillType skill, float value)
        {
            // Other players' gains and skill type None are ignored.
            if (player != Player.m_localPlayer || skill == Skills.SkillType.None) return;

            if (skill == Skills.SkillType.Blocking)
            {
                // Levels the shield and a share of the armor worn for the block instead of the weapon.
                var enemyTier = Tiers.TakeTargetTier(player.transform.position);
                // The raise amount tells a parry from a plain block. Values above 1 count as
                // parries.
                var parry = value > 1f;

                // A parry raises the skill by more than a plain block.
                var rate = Plugin.ShieldExperienceRate.Value;
                Experience.AddExperience(
                    player.GetCurrentBlocker(), parry ? rate * Plugin.ParryExperienceMultiplier.Value : rate, enemyTier);
                // Armor gets the plain block rate times the share, never the parry multiplier, and
                // each worn piece gets that full amount.
                ArmorExperiencePatch.AddToWornArmor(player, rate * Plugin.ArmorShareOfBlockExperience.Value, enemyTier);
                return;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // A skill the held weapon doesn't use, such as one from an unrelated action, earns
            // nothing.
            if (weapon != null && UsesSkill(weapon, skill))
            {
                var enemyTier = Tiers.TakeTargetTier(player.transform.position);
                // A pickaxe's skill rises from mining, where there is no enemy tier to scale by.
                if (weapon.m_shared.m_skillType == Skills.SkillType.Pickaxes) enemyTier = Tiers.Unknown;
                Experience.AddExperience(weapon, value * Plugin.WeaponExperienceRate.Value, enemyTier);
            }
        }

        private static bool UsesSkill(ItemDrop.ItemData weapon, Skills.SkillType skill)
        {
            // A weapon also matches when its primary or secondary attack raises a different skill
            // through m_specialHitSkill.
            return weapon.m_shared.m_skillType == skill
                || weapon.m_shared.m_attack?.m_specialHitSkill == skill
                || weapon.m_shared.m_secondaryAttack?.m_specialHitSkill == skill;
        }
    }
}
