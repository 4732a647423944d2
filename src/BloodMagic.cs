using System;
using UnityEngine;

namespace EquipmentExperience
{
    // Finds the staff an effect belongs to — the one whose projectile spawns it. Shared by the
    // summoning, shield and retaliation staffs, which differ only in what the projectile spawns.
    public static class BloodMagic
    {
        /// <summary>
        /// Declares the game members that FindCaster and Casts read. Every group that uses the
        /// caster lookup adds this.
        /// </summary>
        public static PatchGroup RequireCasterLookup(PatchGroup group)
        {
            return group
                .RequireField(typeof(ItemDrop.ItemData.SharedData), "m_attack")
                .RequireField(typeof(ItemDrop.ItemData.SharedData), "m_secondaryAttack")
                .RequireField(typeof(Attack), "m_attackProjectile")
                .RequireMethod(typeof(Humanoid), "GetCurrentWeapon")
                .RequireMethod(typeof(Inventory), "GetAllItems");
        }

        // The item being held counts as the caster first. Staves spawn a projectile rather than
        // equipping an effect, so the rest of the inventory is searched after it.
        public static ItemDrop.ItemData FindCaster(Player player, Func<GameObject, bool> casts)
        {
            ItemDrop.ItemData held = player.GetCurrentWeapon();
            // The held item is checked first, so it wins over any other inventory item that casts
            // the same projectile.
            if (Casts(held, casts)) return held;

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (Casts(item, casts)) return item;
            // Null when no item matches. AddExperience ignores a null item, so nothing is awarded.
            return null;
        }

        private static bool Casts(ItemDrop.ItemData item, Func<GameObject, bool> casts)
        {
            // An empty hand or an item without shared data never counts as the caster.
            var shared = item?.m_shared;
            if (shared == null) return false;

            GameObject primary = shared.m_attack?.m_attackProjectile;
            GameObject secondary = shared.m_secondaryAttack?.m_attackProjectile;
            // Either attack may cast the effect. The predicate is only ever called with a non-null
            // projectile.
            return (primary != null && casts(primary)) || (secondary != null && casts(secondary));
        }

        public static PatchGroup RequireEffectLookup(PatchGroup group)
        {
            return group
                .RequireField(typeof(StatusEffect), "m_character")
                .RequireField(typeof(Aoe), "m_statusEffect")
                .RequireField(typeof(Aoe), "m_statusEffectIfPlayer")
                .RequireMethod(typeof(StatusEffect), "NameHash")
                .RequireMethod(typeof(MonsterAI), "GetFollowTarget");
        }

        // Whether this is the player's own effect, which includes whatever they have tamed.
        public static bool IsYoursToProtect(Character shielded, Player player)
        {
            if (shielded == player) return true;

            // A null or untamed character never counts.
            if (shielded == null || !shielded.IsTamed()) return false;

            MonsterAI ai = shielded.GetComponent<MonsterAI>();
            // A tamed creature counts only while it follows this player, not whoever tamed it.
            return ai != null && ai.GetFollowTarget() == player.gameObject;
        }

        // Staff effects have fixed names, so they are matched by hash rather than by instance.
        public static ItemDrop.ItemData FindEffectCaster(Player player, StatusEffect effect)
        {
            // The hash is compared against the GetStableHashCode of both status-effect names on
            // the projectile's Aoe.
            int hash = effect.NameHash();

            return FindCaster(player, projectile =>
            {
                Aoe aoe = projectile.GetComponent<Aoe>();
                return aoe != null && (Is(aoe.m_statusEffect, hash) || Is(aoe.m_statusEffectIfPlayer, hash));
            });
        }

        private static bool Is(string statusEffect, int hash)
        {
            // An empty or missing name never matches.
            return !string.IsNullOrEmpty(statusEffect) && statusEffect.GetStableHashCode() == hash;
        }
    }
}
