/*
 * Keeps an experience value on each item, stored as text in the item's custom data, and awards it
 * from game hooks. Experience handles storage, the cost curve and eligibility. An item can gain
 * experience when it has a recipe whose result shares its name and whose requirements include an
 * upgrader resource, and, unless GainBeforeMaxLevel is set, when it is at max crafting quality.
 * WeaponExperiencePatch prefixes Player.RaiseSkill: blocking goes to the blocker and worn armor,
 * and other skills go to the current weapon. ArmorExperiencePatch records a hit's damage in the
 * ApplyArmor prefix so the DamageArmorDurability prefix can use it for the same hit, and each hook
 * hands exceptions to Guard.Report.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EquipmentExperience;

public static class Experience
{
    /// <summary>
    /// Experience is stored under this key in m_customData as invariant-culture round-trip text, so
    /// it reads back the same whatever the locale.
    /// </summary>
    public const string ExperienceKey = "EquipmentExperience.XP";

    /// <summary>
    /// When false, CanGainExperience accepts only items already at their max crafting quality.
    /// </summary>
    public static bool GainBeforeMaxLevel;

    /// <summary>
    /// Both patch groups apply this through With, so they check every field the experience code
    /// reads.
    /// </summary>
    public static PatchGroup RequireCore(PatchGroup group) =>
        group
            .RequireField(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_customData))
            .RequireField(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_maxQuality))
            .RequireField(typeof(ObjectDB), nameof(ObjectDB.m_recipes))
            .RequireField(typeof(Piece.Requirement), nameof(Piece.Requirement.m_upgraderResource));

    /// <summary>
    /// The Forge of Potential recipe whose result is this kind of item, identified by name. Cached,
    /// since this runs on every tooltip.
    /// </summary>
    private static readonly Dictionary<string, Recipe> ForgeRecipes = new Dictionary<string, Recipe>();
    /// <summary>
    /// Together with the recipe count below, this is the cache key: a different database instance
    /// or recipe count empties ForgeRecipes.
    /// </summary>
    private static ObjectDB _cachedDb;
    private static int _cachedRecipeCount;

    /// <summary>
    /// Scans recipes once per item name and keeps the first match that has an idol. A null result
    /// is cached too, so items with no such recipe don't rescan until the cache is cleared.
    /// </summary>
    public static Recipe GetForgeRecipe(ItemDrop.ItemData item)
    {
        ObjectDB db = ObjectDB.instance;
        // Returns early without touching the cache, so nothing is cached while no database exists.
        if (db == null || item?.m_shared == null)
        {
            return null;
        }
        if (db != _cachedDb || db.m_recipes.Count != _cachedRecipeCount)
        {
            // The database was replaced or its recipes changed, so cached recipes may be stale.
            ForgeRecipes.Clear();
            _cachedDb = db;
            _cachedRecipeCount = db.m_recipes.Count;
        }
        string name = item.m_shared.m_name;
        if (!ForgeRecipes.TryGetValue(name, out Recipe recipe))
        {
            foreach (Recipe candidate in db.m_recipes)
            {
                // Matching is by result name, and only recipes with an upgrader resource count, so
                // an ordinary crafting recipe for the same item is skipped.
                if (candidate != null && candidate.m_item != null && candidate.m_item.m_itemData.m_shared.m_name == name && GetIdol(candidate) != null)
                {
                    recipe = candidate;
                    break;
                }
            }
            ForgeRecipes[name] = recipe;
        }
        return recipe;
    }

    /// <summary>
    /// Returns the first requirement flagged as an upgrader resource that has an item, or null. The
    /// recipe and its m_resources must not be null.
    /// </summary>
    public static ItemDrop.ItemData GetIdol(Recipe recipe)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_upgraderResource && req.m_resItem != null)
            {
                return req.m_resItem.m_itemData;
            }
        }
        return null;
    }

    /// <summary>
    /// Items whose max quality is 1 never count as maxed. For example, with max 4, quality 4 gives
    /// true and quality 3 gives false.
    /// </summary>
    public static bool IsAtMaxCraftingLevel(ItemDrop.ItemData item) =>
        item.m_shared.m_maxQuality > 1 && item.m_quality >= item.m_shared.m_maxQuality;

    /// <summary>
    /// A null item or null shared data gives false before the recipe lookup runs.
    /// </summary>
    public static bool CanGainExperience(ItemDrop.ItemData item) =>
        item?.m_shared != null &&
        item.m_shared.m_maxQuality > 1 &&
        (GainBeforeMaxLevel || IsAtMaxCraftingLevel(item)) &&
        GetForgeRecipe(item) != null;

    /// <summary>
    /// Experience the item needs at its current quality. Each quality past the max level multiplies
    /// the cost by the configured growth, so the curve continues past max instead of staying flat.
    /// </summary>
    public static float GetRequired(ItemDrop.ItemData item)
    {
        // Only quality above the max counts. For example, with base 100, growth 1.5, max 4 and
        // quality 6, the level is 2 and the cost is 100 × 2.25 = 225, while any quality at or
        // below 4 costs 100.
        int level = Math.Max(0, item.m_quality - item.m_shared.m_maxQuality);
        return Plugin.BaseExperience.Value * Mathf.Pow(Plugin.ExperienceGrowth.Value, level);
    }

    /// <summary>
    /// A missing dictionary, a missing key or text that won't parse all read as 0.
    /// </summary>
    public static float GetExperience(ItemDrop.ItemData item) =>
        item.m_customData != null &&
        item.m_customData.TryGetValue(ExperienceKey, out string value) &&
        float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float experience)
            ? experience
            : 0f;

    public static void SetExperience(ItemDrop.ItemData item, float xp)
    {
        item.m_customData ??= new Dictionary<string, string>();
        // Creates the dictionary if needed, and "R" keeps the float exact when it is parsed back.
        item.m_customData[ExperienceKey] = xp.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The clamp keeps a stored value above the current cost shown as a full bar.
    /// </summary>
    public static float GetFill(ItemDrop.ItemData item) =>
        Mathf.Clamp01(GetExperience(item) / GetRequired(item));

    /// <summary>
    /// The amount is scaled by the global rate and the tier multiplier, then capped at the cost.
    /// </summary>
    public static void AddExperience(ItemDrop.ItemData item, float amount, int enemyTier)
    {
        if (amount <= 0f || !CanGainExperience(item))
        {
            return;
        }
        amount *= Plugin.ExperienceRate.Value * Tiers.Multiplier(item, enemyTier);
        float required = GetRequired(item);
        float experience = GetExperience(item);
        // A full bar takes no more experience, so the notification below fires only once per fill.
        if (experience >= required)
        {
            return;
        }
        // For example, with 90 stored, a cost of 100 and a scaled amount of 25, the item stores
        // 100 and sends the message.
        float updated = Mathf.Min(experience + amount, required);
        SetExperience(item, updated);
        if (updated >= required && Plugin.NotifyWhenReady.Value && Player.m_localPlayer != null)
        {
            string name = Localization.instance.Localize(item.m_shared.m_name);
            // The wording depends on whether the item is maxed and can be refined now, or still
            // needs crafting upgrades.
            string message = IsAtMaxCraftingLevel(item)
                ? $"{name} is ready to be upgraded at the Forge of Potential"
                : $"{name} has a full experience bar. Upgrade it to max level to refine it at the Forge of Potential";
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message, 0, item.GetIcon());
        }
    }

    public static string FormatProgress(ItemDrop.ItemData item)
    {
        float required = GetRequired(item);
        // For example, 37.6 of 100 shows "37 / 100 (37%)". Capping at the cost keeps the text at
        // or below 100%.
        float experience = Mathf.Min(GetExperience(item), required);
        return $"{Mathf.FloorToInt(experience)} / {Mathf.CeilToInt(required)} ({Mathf.FloorToInt(experience / required * 100f)}%)";
    }
}

public static class WeaponExperiencePatch
{
    public static PatchGroup Group() =>
        new PatchGroup("Weapon and shield experience")
            .With(Experience.RequireCore)
            .RequireMethod(typeof(Humanoid), nameof(Humanoid.GetCurrentWeapon))
            .RequireMethod(typeof(Humanoid), nameof(Humanoid.GetCurrentBlocker))
            .With(ArmorExperiencePatch.RequireArmorSlots)
            .Patch(typeof(WeaponExperiencePatch), typeof(Player), nameof(Player.RaiseSkill), new[] { typeof(Skills.SkillType), typeof(float) }, HarmonyPatchType.Prefix);

    /// <summary>
    /// The void prefix always lets RaiseSkill run. Catching here keeps plugin errors from reaching
    /// the game's call.
    /// </summary>
    private static void Prefix(Player __instance, Skills.SkillType skill, float value)
    {
        try { Award(__instance, skill, value); }
        catch (Exception e) { Guard.Report("Weapon and shield experience", e); }
    }

    private static void Award(Player player, Skills.SkillType skill, float value)
    {
        // Only the local player's gains count, and the None skill is ignored.
        if (player != Player.m_localPlayer || skill == Skills.SkillType.None)
        {
            return;
        }
        if (skill == Skills.SkillType.Blocking)
        {
            // The tier is taken once and shared by the shield award and the armor award.
            int tier = Tiers.TakeTargetTier(player.transform.position);
            // A raise above 1 counts as a parry. For example, a raise of 1 gives the plain shield
            // award.
            bool parried = value > 1f;
            float shieldAward = Plugin.ShieldExperienceRate.Value;
            Experience.AddExperience(player.GetCurrentBlocker(), parried ? shieldAward * Plugin.ParryExperienceMultiplier.Value : shieldAward, tier);
            // Worn armor absorbs part of whatever blocking a shield takes off.
            ArmorExperiencePatch.AddToWornArmor(player, shieldAward * Plugin.ArmorShareOfBlockExperience.Value, tier);
            return;
        }
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        // The weapon gains only when its own skill was raised, so a jump or run raise gives it
        // nothing.
        if (weapon != null && weapon.m_shared.m_skillType == skill)
        {
            Experience.AddExperience(weapon, value * Plugin.WeaponExperienceRate.Value, Tiers.TakeTargetTier(player.transform.position));
        }
    }
}

public static class ArmorExperiencePatch
{
    // The armor prefix and the durability prefix below don't nest, so one slot is enough.
    private static HitData _armorHit;
    /// <summary>
    /// Valid only while _armorHit holds the same hit. The durability prefix clears that slot in its
    /// finally.
    /// </summary>
    private static float _damageBeforeArmor;

    public static PatchGroup Group() =>
        new PatchGroup("Armor experience")
            .With(Experience.RequireCore)
            .With(RequireArmorSlots)
            .RequireMethod(typeof(Character), nameof(Character.GetMaxHealth))
            .Patch(typeof(ArmorExperiencePatch), typeof(HitData), nameof(HitData.ApplyArmor), new[] { typeof(float) }, HarmonyPatchType.Prefix, nameof(ApplyArmorPrefix))
            .Patch(typeof(ArmorExperiencePatch), typeof(Player), nameof(Player.DamageArmorDurability), new[] { typeof(HitData) }, HarmonyPatchType.Prefix, nameof(DamageArmorDurabilityPrefix));

    /// <summary>
    /// Used by both groups, because blocking also feeds worn armor.
    /// </summary>
    public static PatchGroup RequireArmorSlots(PatchGroup group) =>
        group
            .RequireField(typeof(Humanoid), nameof(Humanoid.m_helmetItem))
            .RequireField(typeof(Humanoid), nameof(Humanoid.m_chestItem))
            .RequireField(typeof(Humanoid), nameof(Humanoid.m_legItem))
            .RequireField(typeof(Humanoid), nameof(Humanoid.m_shoulderItem));

    // Remembers the hit's damage before armor reduces it, for the durability call on the same hit.
    private static void ApplyArmorPrefix(HitData __instance)
    {
        try
        {
            // Recorded before armor reduces the damage, so Award sees the full hit.
            _armorHit = __instance;
            _damageBeforeArmor = ArmorDamage(__instance);
        }
        catch (Exception e)
        {
            Guard.Report("Armor experience", e);
        }
    }

    private static void DamageArmorDurabilityPrefix(Player __instance, HitData hit)
    {
        try { Award(__instance, hit); }
        catch (Exception e) { Guard.Report("Armor experience", e); }
        finally { _armorHit = null; }
    }

    /// <summary>
    /// Gives every worn armor piece the same amount of experience.
    /// </summary>
    public static void AddToWornArmor(Player player, float amount, int enemyTier)
    {
        // Empty slots pass null, and CanGainExperience turns that into no gain.
        Experience.AddExperience(player.m_helmetItem, amount, enemyTier);
        Experience.AddExperience(player.m_chestItem, amount, enemyTier);
        Experience.AddExperience(player.m_legItem, amount, enemyTier);
        Experience.AddExperience(player.m_shoulderItem, amount, enemyTier);
    }

    /// <summary>
    /// Worn armor takes experience for the hit's damage before armor, as a fraction of the player's
    /// maximum health, times <see cref="Plugin.ArmorExperiencePerMaxHealth"/>.
    /// </summary>
    private static void Award(Player player, HitData hit)
    {
        if (player != Player.m_localPlayer)
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (attacker == null || attacker == player)
        {
            // Damage without an attacker, or self-inflicted, shouldn't train gear.
            return;
        }
        // Uses the recorded damage when ApplyArmor ran for this hit. Otherwise it reads the hit's
        // damage as it stands.
        float blocked = hit == _armorHit ? _damageBeforeArmor : ArmorDamage(hit);
        float maxHealth = player.GetMaxHealth();
        if (maxHealth <= 0f)
        {
            return;
        }
        // For example, 30 damage against 120 max health gives 0.25 times the setting.
        float fraction = Mathf.Min(blocked / maxHealth, 1f); // a single hit can't drain more than the whole bar
        AddToWornArmor(player, fraction * Plugin.ArmorExperiencePerMaxHealth.Value, Tiers.EnemyTier(attacker));
    }

    /// <summary>
    /// Poison is left out, so only physical and elemental damage train armor.
    /// </summary>
    private static float ArmorDamage(HitData hit) =>
        hit.GetTotalPhysicalDamage() + hit.GetTotalElementalDamage();
}
