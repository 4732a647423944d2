/*
 * Item experience is kept as an invariant-culture string in the item's custom data. An item can
 * gain experience only if it has more than one quality level and a recipe with an upgrader
 * resource. It must also be at its crafting limit, unless GainBeforeMaxLevel is set. The
 * requirement grows with each quality level past that limit. AddExperience scales each award by
 * the global rate, the item multiplier and the tier multiplier, caps it at the requirement, and
 * can announce a full bar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace EquipmentExperience
{
    // Everything that decides whether an item is gaining experience, how much it needs, and where
    // that experience is stored.
    public static class Experience
    {
        /// <summary>
        /// Stored values are found only under this exact key.
        /// </summary>
        public const string ExperienceKey = "EquipmentExperience.XP";

        // Forge recipes by item name, kept until the recipe list changes.
        private static readonly Dictionary<string, Recipe> ForgeRecipes = new Dictionary<string, Recipe>();
        /// <summary>
        /// Together with the count, this decides when ForgeRecipes is stale.
        /// </summary>
        private static ObjectDB _cachedDb;
        private static int _cachedRecipeCount;

        // When set, items earn experience before they reach their crafting level limit.
        public static bool GainBeforeMaxLevel;

        public static PatchGroup RequireCore(PatchGroup group)
        {
            return CraftingLevel.Require(group)
                .RequireField(typeof(ItemDrop.ItemData), "m_customData")
                .RequireField(typeof(ItemDrop.ItemData.SharedData), "m_maxQuality")
                .RequireField(typeof(ObjectDB), "m_recipes")
                .RequireField(typeof(Piece.Requirement), "m_upgraderResource");
        }

        public static Recipe GetForgeRecipe(ItemDrop.ItemData item)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || item?.m_shared == null) return null;

            // A count change means the recipes changed. Items can outlive a reloaded database, so the
            // results can't be trusted across one.
            if (db != _cachedDb || db.m_recipes.Count != _cachedRecipeCount)
            {
                ForgeRecipes.Clear();
                _cachedDb = db;
                _cachedRecipeCount = db.m_recipes.Count;
            }

            string name = item.m_shared.m_name;
            // Misses are cached as null too, so items without a forge recipe aren't rescanned on
            // every call.
            if (!ForgeRecipes.TryGetValue(name, out Recipe recipe))
            {
                // The first recipe for this item name with an upgrader resource wins.
                foreach (Recipe candidate in db.m_recipes)
                    if (candidate != null && candidate.m_item != null && candidate.m_item.m_itemData.m_shared.m_name == name
                        && GetIdol(candidate) != null) { recipe = candidate; break; }
                ForgeRecipes[name] = recipe;
            }

            return recipe;
        }

        // The requirement marked as the upgrade resource.
        public static ItemDrop.ItemData GetIdol(Recipe recipe)
        {
            // Returns null when no requirement is flagged or the flagged one has no item.
            foreach (Piece.Requirement resource in recipe.m_resources)
                if (resource.m_upgraderResource && resource.m_resItem != null)
                    return resource.m_resItem.m_itemData;
            return null;
        }

        // Whether the item has reached the highest quality its crafting station allows.
        public static bool IsAtMaxCraftingLevel(ItemDrop.ItemData item)
        {
            // For example, with max quality 4 and a station limit of 3, qualities 3 and 4 count as
            // at the limit. Single-quality items never do.
            return item.m_shared.m_maxQuality > 1 && !(item.m_quality < CraftingLevel.Max(item));
        }

        public static bool CanGainExperience(ItemDrop.ItemData item)
        {
            // Null items and items with one quality level can never gain.
            if (item?.m_shared == null || item.m_shared.m_maxQuality <= 1) return false;

            return (GainBeforeMaxLevel || IsAtMaxCraftingLevel(item)) && GetForgeRecipe(item) != null;
        }

        public static float GetRequired(ItemDrop.ItemData item)
        {
            // Each quality level past the crafting limit multiplies the requirement by the growth rate.
            int levelsAbove = Math.Max(0, item.m_quality - CraftingLevel.Max(item));
            // For example, base 100, growth 1.5, quality 5 and limit 3 give 100 × 1.5² = 225. At
            // or below the limit it stays at base.
            return Plugin.BaseExperience.Value * Mathf.Pow(Plugin.ExperienceGrowth.Value, levelsAbove);
        }

        public static float GetExperience(ItemDrop.ItemData item)
        {
            // A missing or unparsable value reads as zero.
            if (item.m_customData != null && item.m_customData.TryGetValue(ExperienceKey, out var stored))
                if (float.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    return value;

            return 0f;
        }

        public static void SetExperience(ItemDrop.ItemData item, float xp)
        {
            if (item.m_customData == null)
                item.m_customData = new Dictionary<string, string>();

            // Round-trip format in the invariant culture, so GetExperience parses back the same
            // value on any locale.
            item.m_customData[ExperienceKey] = xp.ToString("R", CultureInfo.InvariantCulture);
        }

        public static float GetFill(ItemDrop.ItemData item)
        {
            return Mathf.Clamp01(GetExperience(item) / GetRequired(item));
        }

        public static void AddExperience(ItemDrop.ItemData item, float amount, int enemyTier)
        {
            // Non-positive amounts and ineligible or null items are ignored before any multiplier
            // is applied.
            if (amount <= 0f || !CanGainExperience(item)) return;

            amount *= Plugin.ExperienceRate.Value * ItemMultipliers.For(item) * Tiers.Multiplier(item, enemyTier);

            float required = GetRequired(item);
            float before = GetExperience(item);
            // A full bar stays unchanged, which also stops the notice from repeating.
            if (before >= required) return;

            // For example, 90 stored plus 25 against 100 required stores 100.
            float after = Mathf.Min(before + amount, required);
            SetExperience(item, after);

            // Fires only on the award that fills the bar, because fuller bars return above.
            if (after >= required && Plugin.NotifyWhenReady.Value && Player.m_localPlayer != null)
            {
                var display = Localization.instance.Localize(item.m_shared.m_name);
                // A full bar below the crafting limit is only possible with GainBeforeMaxLevel.
                string message = IsAtMaxCraftingLevel(item)
                    ? $"{display} is ready to be upgraded at the Forge of Potential"
                    : $"{display} has a full experience bar. Upgrade it to max level to refine it at the Forge of Potential";
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message, 0, item.GetIcon());
            }
        }

        public static string FormatProgress(ItemDrop.ItemData item)
        {
            float required = GetRequired(item);
            float current = Mathf.Min(GetExperience(item), required);

            // For example, 45.7 of 100.2 shows "45 / 101 (45%)".
            return $"{Mathf.FloorToInt(current)} / {Mathf.CeilToInt(required)} ({Mathf.FloorToInt(current / required * 100f)}%)";
        }
    }
}
