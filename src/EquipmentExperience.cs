/*
 * Carries item experience through crafting upgrades, shows it in tooltips, and gates and rewards
 * upgrades at an upgrader station (the Forge of Potential) through Harmony patches on
 * InventoryGui.DoCrafting, UpdateRecipe, ItemData.GetTooltip and Player.GetItemUpgradeChance. At
 * an ordinary station, a DoCrafting prefix records the item's experience in static state and the
 * postfix writes it onto the upgraded copy. At the forge, a prefix checks ForgeVerdict and records
 * a pending upgrade, the upgrade-chance prefix marks it performed, and a finalizer hands it to
 * Guardians. Each prefix clears its static slot before the call and each postfix or finalizer
 * reads and clears it, so state never outlives one DoCrafting call. Guardians binds its config,
 * scales star level and copy count by forge level, and spawns creatures from a coroutine after a
 * delay.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EquipmentExperience;

/// <summary>
/// Moves experience from the old item onto its upgraded copy when crafting at a station that is not
/// an upgrader.
/// </summary>
public static class CraftingUpgradeCarryOverPatch
{
    private struct Carried
    {
        public float Experience;
        public Vector2i Position;
        public string Name;
        public int Quality;
    }

    // DoCrafting isn't reentrant: prefix and postfix run back-to-back on the same stack.
    private static Carried? _carried;

    /// <summary>
    /// The patch group is only applied when the core experience support and every listed field and
    /// method are present.
    /// </summary>
    public static PatchGroup Group() =>
        new PatchGroup("Experience carry-over on crafting upgrades")
            .With(Experience.RequireCore)
            .RequireField(typeof(InventoryGui), nameof(InventoryGui.m_craftUpgradeItem))
            .RequireField(typeof(CraftingStation), nameof(CraftingStation.m_upgrader))
            .RequireMethod(typeof(Inventory), nameof(Inventory.GetItemAt), new[] { typeof(int), typeof(int) })
            .Patch(typeof(CraftingUpgradeCarryOverPatch), typeof(InventoryGui), nameof(InventoryGui.DoCrafting), new[] { typeof(Player) }, HarmonyPatchType.Prefix)
            .Patch(typeof(CraftingUpgradeCarryOverPatch), typeof(InventoryGui), nameof(InventoryGui.DoCrafting), new[] { typeof(Player) }, HarmonyPatchType.Postfix);

    private static void Prefix(InventoryGui __instance, Player player)
    {
        // Cleared first so that a value captured by an earlier call whose postfix never ran cannot
        // be applied to this upgrade.
        _carried = null;
        try { Capture(__instance, player); }
        catch (Exception e) { Guard.Report("Experience carry-over on crafting upgrades", e); }
    }

    /// <summary>
    /// Remembers the experience of an item being upgraded at an ordinary crafting station, so the
    /// upgraded copy keeps it. Upgrades at an upgrader station are left out here.
    /// </summary>
    private static void Capture(InventoryGui gui, Player player)
    {
        ItemDrop.ItemData source = gui.m_craftUpgradeItem;
        CraftingStation station = player.GetCurrentCraftingStation();
        // Forge upgrades are left out here because ForgeUpgradePatch handles them. A null station
        // still counts as an ordinary crafting spot.
        if (source == null || (station != null && station.m_upgrader))
        {
            return;
        }
        // Nothing is stored when experience is zero or less, so Postfix then returns at once.
        float experience = Experience.GetExperience(source);
        if (experience > 0f)
        {
            // The record names the slot and identity the upgraded copy is expected to have. For
            // example, a quality 2 item at grid (3, 1) expects a quality 3 item with the same name
            // at (3, 1).
            _carried = new Carried
            {
                Experience = experience,
                Position = source.m_gridPos,
                Name = source.m_shared.m_name,
                Quality = source.m_quality + 1,
            };
        }
    }

    /// <summary>
    /// The upgraded copy is found by the old copy's grid position, its name and the quality one
    /// level up.
    /// </summary>
    private static void Postfix(Player player)
    {
        Carried? carried = _carried;
        // Cleared before Restore runs, so a throw inside Restore cannot leave the value for the
        // next crafting call.
        _carried = null;
        if (carried == null)
        {
            return;
        }
        try { Restore(player, carried.Value); }
        catch (Exception e) { Guard.Report("Experience carry-over on crafting upgrades", e); }
    }

    private static void Restore(Player player, Carried carried)
    {
        // Looks only at the old grid position. If the game put the new copy anywhere else, or the
        // slot holds some other item, the experience is dropped.
        ItemDrop.ItemData crafted = player.GetInventory().GetItemAt(carried.Position.x, carried.Position.y);
        if (crafted != null && crafted.m_shared.m_name == carried.Name && crafted.m_quality == carried.Quality)
        {
            // Clamped to the new level's requirement. With 150 carried and 120 required, the copy
            // gets 120.
            Experience.SetExperience(crafted, Mathf.Min(carried.Experience, Experience.GetRequired(crafted)));
        }
    }
}

/// <summary>
/// Appends an experience line to item tooltips.
/// </summary>
public static class TooltipPatch
{
    public static PatchGroup Group() =>
        new PatchGroup("Tooltip experience bar")
            .With(Experience.RequireCore)
            .Patch(typeof(TooltipPatch), typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }, HarmonyPatchType.Postfix);

    private static void Postfix(ItemDrop.ItemData item, bool crafting, ref string __result)
    {
        // Any error is reported and the tooltip keeps the game's text. Describe returns an empty
        // string when there is nothing to add.
        try { __result += Describe(item, crafting); }
        catch (Exception e) { Guard.Report("Tooltip experience bar", e); }
    }

    private static string Describe(ItemDrop.ItemData item, bool crafting)
    {
        // Tooltips built with the crafting flag set, and items that cannot gain experience, get no
        // line.
        if (crafting || !Experience.CanGainExperience(item))
        {
            return "";
        }
        float fill = Experience.GetFill(item);
        // Shown in the first colour once the bar is full (fill of 1 or more) and in orange before
        // that.
        return "\nExperience: <color=" + (fill >= 1f ? "#7FFF7F" : "orange") + ">" + Experience.FormatProgress(item) + "</color>";
    }
}

/// <summary>The Forge of Potential's verdict on whether an item is ready to be refined.</summary>
public readonly struct ForgeVerdict
{
    public readonly bool Allowed;

    /// <summary>Why refining is blocked, if it is.</summary>
    public readonly string Reason;

    private ForgeVerdict(bool allowed, string reason)
    {
        Allowed = allowed;
        Reason = reason;
    }

    /// <summary>
    /// The checks run in this order. An item below its maximum crafting level gets the level
    /// message even when its experience bar is full, and Reason is null only when the result is
    /// allowed.
    /// </summary>
    public static ForgeVerdict Evaluate(ItemDrop.ItemData item)
    {
        if (!Experience.IsAtMaxCraftingLevel(item))
        {
            return new ForgeVerdict(false, "Reach the maximum crafting level before using the Forge of Potential");
        }
        if (Experience.GetFill(item) < 1f)
        {
            return new ForgeVerdict(false, "Not enough experience to upgrade");
        }
        return new ForgeVerdict(true, null);
    }
}

/// <summary>
/// Lets an idol upgrade at an upgrader station run only when ForgeVerdict allows it. It forces the
/// game's upgrade-chance result once during that run and summons guardians afterwards.
/// </summary>
public static class ForgeUpgradePatch
{
    public static PatchGroup Group() =>
        new PatchGroup("Forge of Potential upgrades")
            .With(Experience.RequireCore)
            .RequireField(typeof(InventoryGui), nameof(InventoryGui.m_craftRecipe))
            .RequireField(typeof(InventoryGui), nameof(InventoryGui.m_craftUpgradeItem))
            .RequireField(typeof(CraftingStation), nameof(CraftingStation.m_upgrader))
            .RequireField(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_upgradeChance))
            .Patch(typeof(ForgeUpgradePatch), typeof(InventoryGui), nameof(InventoryGui.DoCrafting), new[] { typeof(Player) }, HarmonyPatchType.Prefix)
            .Patch(typeof(ForgeUpgradePatch), typeof(InventoryGui), nameof(InventoryGui.DoCrafting), new[] { typeof(Player) }, HarmonyPatchType.Finalizer)
            .Patch(typeof(ForgeUpgradePatch), typeof(Player), nameof(Player.GetItemUpgradeChance), new[] { typeof(int) }, HarmonyPatchType.Prefix, nameof(UpgradeChancePrefix));

    /// <summary>
    /// Recorded by the prefix, marked by UpgradeChancePrefix and used by the finalizer, all within
    /// one DoCrafting call.
    /// </summary>
    private struct PendingUpgrade
    {
        public int IdolTier;
        /// <summary>
        /// With CraftingLevel.Max at 4 and a quality 4 item, this is 4 + 1 - 4 = 1, the first forge
        /// level.
        /// </summary>
        public int ForgeLevel;
        public Vector3 ForgePosition;
        /// <summary>
        /// Set only when GetItemUpgradeChance is called while this record is pending. Guardians are
        /// summoned only then.
        /// </summary>
        public bool Performed;
    }

    /// <summary>
    /// The value returned in place of the game's upgrade chance while a forge refinement is
    /// pending.
    /// </summary>
    private const float SuccessRoll = 0f;

    // DoCrafting isn't reentrant, but a past throw can still leave it unfinished.
    private static PendingUpgrade? _pending;

    private static bool Prefix(InventoryGui __instance, Player player)
    {
        // Cleared first because an earlier call that threw may have left a record behind.
        _pending = null;
        try { return Decide(__instance, player); }
        catch (Exception e)
        {
            Guard.Report("Forge upgrade", e);
            player.Message(MessageHud.MessageType.Center, "Equipment Experience error, upgrade blocked (see BepInEx log)");
            // Returning false makes Harmony skip DoCrafting, so an error here blocks the upgrade
            // instead of letting it run unchecked.
            return false;
        }
    }

    private static bool Decide(InventoryGui gui, Player player)
    {
        CraftingStation station = player.GetCurrentCraftingStation();
        ItemDrop.ItemData item = gui.m_craftUpgradeItem;
        // Returning true lets the game craft normally. Ordinary stations and missing recipe, item
        // or station all take this path.
        if (gui.m_craftRecipe == null || item == null || station == null || !station.m_upgrader)
        {
            return true; // not an upgrade at the forge
        }
        if (Experience.GetIdol(gui.m_craftRecipe) == null)
        {
            return true; // another mod's upgrade recipe
        }
        ForgeVerdict verdict = ForgeVerdict.Evaluate(item);
        // A blocked item shows the same reason that the panel shows, and DoCrafting is skipped.
        if (!verdict.Allowed)
        {
            player.Message(MessageHud.MessageType.Center, verdict.Reason);
            return false;
        }
        _pending = new PendingUpgrade
        {
            IdolTier = Tiers.IdolTier(gui.m_craftRecipe),
            ForgeLevel = item.m_quality + 1 - CraftingLevel.Max(item),
            ForgePosition = station.transform.position,
        };
        // DoCrafting now runs with the record in place, and the finalizer decides afterwards
        // whether guardians appear.
        return true;
    }

    // Summons the guardians only if the upgrade actually ran and didn't throw.
    private static void Finalizer(Exception __exception)
    {
        // Harmony runs finalizers even when the prefix skipped the method or the method threw.
        // Clearing the slot here keeps a record from reaching a later call.
        PendingUpgrade? pending = _pending;
        _pending = null;
        // A skipped or failed craft leaves Performed false or the slot empty, so nothing is
        // summoned.
        if (__exception == null && pending is { Performed: true } p)
        {
            Guardians.Summon(p.IdolTier, p.ForgeLevel, p.ForgePosition);
        }
    }

    /// <summary>
    /// Overrides the upgrade chance once during the forge's refinement and marks the pending upgrade
    /// as performed.
    /// </summary>
    private static bool UpgradeChancePrefix(ref float __result)
    {
        // PendingUpgrade is a struct, so p is a copy and has to be written back to _pending for
        // the mark to stick.
        if (_pending is { Performed: false } p)
        {
            p.Performed = true;
            _pending = p;
            __result = SuccessRoll;
            // Returning false skips the game's own chance calculation. Any later call in the same
            // craft finds Performed set and falls through to the game.
            return false;
        }
        return true;
    }
}

/// <summary>
/// Rewrites the crafting panel for idol upgrades at the forge, using the same checks that the
/// crafting prefix applies.
/// </summary>
public static class ForgePanelPatch
{
    public static PatchGroup Group() =>
        new PatchGroup("Forge of Potential panel")
            .With(Experience.RequireCore)
            .RequireField(typeof(InventoryGui), nameof(InventoryGui.m_selectedRecipe))
            .RequireField(typeof(InventoryGui), nameof(InventoryGui.m_itemCraftType))
            .RequireField(typeof(InventoryGui), nameof(InventoryGui.m_craftButton))
            .Patch(typeof(ForgePanelPatch), typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe), new[] { typeof(Player), typeof(float) }, HarmonyPatchType.Postfix);

    private static void Postfix(InventoryGui __instance, Player player)
    {
        try { Update(__instance, player); }
        catch (Exception e) { Guard.Report("Forge of Potential panel", e); }
    }

    private static void Update(InventoryGui gui, Player player)
    {
        CraftingStation station = player.GetCurrentCraftingStation();
        ItemDrop.ItemData item = gui.m_selectedRecipe.ItemData;
        Recipe recipe = gui.m_selectedRecipe.Recipe;
        // The same filters as ForgeUpgradePatch.Decide, so the panel and the craft agree on which
        // recipes count as forge upgrades.
        if (station == null || !station.m_upgrader || item == null || recipe == null)
        {
            return; // not an upgrade at the forge
        }
        if (Experience.GetIdol(recipe) == null)
        {
            return; // another mod's upgrade recipe
        }
        ForgeVerdict verdict = ForgeVerdict.Evaluate(item);
        string desc;
        // Below the maximum level only the reason is shown. At that level the progress line is
        // shown first, followed by Ready or the experience reason.
        if (!Experience.IsAtMaxCraftingLevel(item))
        {
            desc = "<color=orange>" + verdict.Reason + "</color>";
        }
        else
        {
            desc = "Experience: " + Experience.FormatProgress(item) + "\n";
            desc += verdict.Allowed
                ? (Guardians.WillSpawn ? "Ready. <color=orange>Refining will awaken the forge's guardians.</color>" : "Ready.")
                : "<color=orange>" + verdict.Reason + "</color>";
        }
        gui.m_itemCraftType.gameObject.SetActive(true);
        gui.m_itemCraftType.text = desc;

        // Runs after the game's own UpdateRecipe, so it can only switch the craft button off,
        // never on. The tooltip then shows why.
        if (!verdict.Allowed)
        {
            gui.m_craftButton.interactable = false;
            gui.m_craftButton.GetComponent<UITooltip>().m_text = verdict.Reason;
        }
    }
}

/// <summary>
/// Config and spawning for the creatures summoned after a forge refinement. BindConfig has to run
/// before WillSpawn, Summon or Scaling read their config entries.
/// </summary>
public static class Guardians
{
    /// <summary>
    /// Stars on top of level 1, so guardians stay between level 1 and level 3.
    /// </summary>
    private const int MaxStars = 2;
    private const float SpawnDelaySeconds = 2f;
    private const float MinSpawnDistance = 6f;
    private const float MaxSpawnDistance = 10f;
    private const float MaxSpawnHeightDifference = 4f;
    public static ConfigEntry<bool> Enabled;
    private static ConfigEntry<int> _forgeLevelsPerStar;
    private static ConfigEntry<int> _forgeLevelsPerExtraGuardian;
    private static ConfigEntry<int> _maxExtraGuardians;
    private static ConfigEntry<string>[] _tierGuardians;
    /// <summary>
    /// Set from outside through SetAvailable. WillSpawn is false until it is true, whatever Enabled
    /// says.
    /// </summary>
    private static bool _available;

    public static void BindConfig(ConfigFile config)
    {
        Enabled = config.Bind("Guardians", "SpawnGuardians", true, "Summon guardians at the Forge of Potential whenever an item is refined.");
        _forgeLevelsPerStar = config.Bind("Guardians", "ForgeLevelsPerStar", 1,
            new ConfigDescription($"Guardians gain a star every this many forge levels past +1, up to {MaxStars} stars.", new AcceptableValueRange<int>(1, 20)));
        _forgeLevelsPerExtraGuardian = config.Bind("Guardians", "ForgeLevelsPerExtraGuardian", 2,
            new ConfigDescription("Once guardians have the maximum stars, every this many further forge levels adds one more copy of each guardian entry (starting with the first level after the stars max out).", new AcceptableValueRange<int>(1, 20)));
        _maxExtraGuardians = config.Bind("Guardians", "MaxExtraGuardians", 3,
            new ConfigDescription("Most extra copies added to each guardian entry by forge level.", new AcceptableValueRange<int>(0, 10)));
        // One config entry per tier, with keys such as Tier2Iron built from the index and
        // TierNames. The tier passed to Summon indexes this array.
        _tierGuardians = new ConfigEntry<string>[TierNames.Length];
        for (int tier = 0; tier < TierNames.Length; tier++)
        {
            _tierGuardians[tier] = config.Bind("Guardians", $"Tier{tier}{TierNames[tier]}", DefaultGuardians[tier],
                $"Guardians summoned when refining with a {TierNames[tier]} idol. Comma-separated Prefab:count or Prefab:count:stars entries; stars and count are the base values at forge level +1. Creatures from different factions fight each other, so keep each tier to one faction.");
        }
    }

    public static PatchGroup Requirements() =>
        new PatchGroup("Forge guardians")
            .RequireMethod(typeof(ZNetScene), nameof(ZNetScene.GetPrefab), new[] { typeof(string) })
            .RequireMethod(typeof(Character), nameof(Character.SetLevel), new[] { typeof(int) })
            .RequireMethod(typeof(BaseAI), nameof(BaseAI.SetHuntPlayer), new[] { typeof(bool) })
            .RequireMethod(typeof(BaseAI), nameof(BaseAI.Alert))
            .RequireMethod(typeof(ZoneSystem), nameof(ZoneSystem.GetSolidHeight), new[] { typeof(Vector3), typeof(float).MakeByRefType(), typeof(int) })
            .RequireField(typeof(ZoneSystem), nameof(ZoneSystem.m_waterLevel));

    public static void SetAvailable(bool available) => _available = available;

    /// <summary>Whether a refinement at the forge will summon guardians right now.</summary>
    public static bool WillSpawn => _available && Enabled.Value;

    public static void Summon(int tier, int forgeLevel, Vector3 forgePosition)
    {
        // Tiers outside the configured range are ignored instead of indexing past the array.
        if (!WillSpawn || tier < 0 || tier >= _tierGuardians.Length)
        {
            return;
        }
        // Spawning waits in a coroutine on the plugin object so it happens after the craft has
        // finished.
        Plugin.Instance.StartCoroutine(SummonAfterDelay(tier, forgeLevel, forgePosition));
    }

    private static IEnumerator SummonAfterDelay(int tier, int forgeLevel, Vector3 forgePosition)
    {
        yield return new WaitForSeconds(SpawnDelaySeconds);
        // Errors are reported rather than thrown, because nothing waits on this coroutine.
        try { Spawn(tier, forgeLevel, forgePosition); }
        catch (Exception e) { Guard.Report("Forge guardians", e); }
    }

    private static void Spawn(int tier, int forgeLevel, Vector3 forgePosition)
    {
        Player player = Player.m_localPlayer;
        // Checked again after the delay, since the player or scene may be gone by then.
        if (player == null || ZNetScene.instance == null)
        {
            return;
        }
        (int stars, int extraGuardians) = Scaling(forgeLevel);
        int spawned = 0;
        foreach ((string entry, int baseCount, int baseStars) in Parse(_tierGuardians[tier].Value))
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(entry);
            // Names that are not found, or whose prefab has no Character, are skipped with a
            // warning, and the remaining entries still spawn.
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                Plugin.Log.LogWarning($"Forge guardians: '{entry}' is not a creature prefab, skipping.");
                continue;
            }
            // Every valid entry gets the same number of extra copies. With "Troll:1" and 2 extras,
            // three trolls appear.
            for (int i = 0; i < baseCount + extraGuardians; i++)
            {
                Vector3 spawn = FindSpawnPosition(forgePosition, player.transform.position);
                Vector3 toPlayer = Vector3.ProjectOnPlane(player.transform.position - spawn, Vector3.up);
                // Faces the player on the horizontal plane. When the two are almost level on the
                // same spot, the default rotation is used because there is no direction to look
                // along.
                Quaternion rotation = toPlayer.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(toPlayer)
                    : Quaternion.identity;
                GameObject instance = UnityEngine.Object.Instantiate(prefab, spawn, rotation);
                // Guardians are level 1 (star-free) to level 3 (two stars), like wild creatures.
                instance.GetComponent<Character>().SetLevel(1 + Math.Min(MaxStars, baseStars + stars));
                BaseAI ai = instance.GetComponent<BaseAI>();
                if (ai != null)
                {
                    // Put straight into hunting and alert so the guardians go after the player at
                    // once.
                    ai.SetHuntPlayer(true);
                    ai.Alert();
                }
                spawned++;
            }
        }
        // The message appears only if at least one creature was created, so a tier made entirely
        // of bad entries stays silent.
        if (spawned > 0)
        {
            player.Message(MessageHud.MessageType.Center, "The forge's guardians awaken!");
        }
    }

    /// <summary>
    /// Every <c>ForgeLevelsPerStar</c> forge levels past +1 add a star (up to
    /// <see cref="MaxStars"/>). Once those max out, every further <c>ForgeLevelsPerExtraGuardian</c>
    /// forge levels adds one more copy of each guardian entry, up to <c>MaxExtraGuardians</c>
    /// copies past the base count. The config values are read on each call.
    /// </summary>
    public static (int stars, int extraGuardians) Scaling(int forgeLevel)
    {
        // The config value is clamped again, so a value below 1 cannot lead to division by zero.
        int levelsPerStar = Math.Max(1, _forgeLevelsPerStar.Value);
        // Worked example with 1 level per star, 2 levels per extra copy and at most 3 extras:
        // forge level 6 gives 5 levels past the first and stars = min(2, 5) = 2.
        int levelsPastFirst = Math.Max(0, forgeLevel - 1);
        int stars = Math.Min(MaxStars, levelsPastFirst / levelsPerStar);

        // Continuing the example: 5 - 2 * 1 = 3 levels past the point where stars max out, so
        // extra = (3 + 1) / 2 = 2. At forge level 3 this is 0 and no extras are added.
        int levelsAfterStarsMaxed = levelsPastFirst - MaxStars * levelsPerStar;
        if (levelsAfterStarsMaxed <= 0)
        {
            return (stars, 0);
        }
        int levelsPerExtra = Math.Max(1, _forgeLevelsPerExtraGuardian.Value);
        // The first extra copy appears on the first level after the stars max out (ceiling).
        int extra = (levelsAfterStarsMaxed + levelsPerExtra - 1) / levelsPerExtra;
        // The cap is applied last, so with the defaults forge level 10 gives min(3, 4) = 3 extras.
        return (stars, Math.Min(_maxExtraGuardians.Value, extra));
    }

    /// <summary>
    /// "Prefab:count[:stars]" entries, comma-separated, in the configured order. A missing count or
    /// star value falls back to 1 and 0; entries with unreadable numbers are skipped.
    /// </summary>
    private static IEnumerable<(string prefab, int count, int stars)> Parse(string spec)
    {
        // A trailing or doubled comma produces an empty piece, which the check below skips.
        foreach (string entry in spec.Split(','))
        {
            string[] parts = entry.Trim().Split(':');
            if (parts[0].Length == 0)
            {
                continue;
            }
            int count = 1;
            int stars = 0;
            // A piece that fails to parse is dropped as a whole. "Troll:x" is skipped, while
            // "Troll" alone becomes count 1 with 0 stars.
            if ((parts.Length > 1 && !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out count)) ||
                (parts.Length > 2 && !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out stars)))
            {
                Plugin.Log.LogWarning($"Forge guardians: can't parse '{entry.Trim()}', expected Prefab:count[:stars].");
                continue;
            }
            // The count is clamped to 0–10 and stars to 0–2, so "Troll:50:5" yields 10 copies with
            // 2 base stars.
            yield return (parts[0], Mathf.Clamp(count, 0, 10), Mathf.Clamp(stars, 0, MaxStars));
        }
    }

    /// <summary>
    /// A random spot on dry ground around the forge, near its height; if none is found, a spot
    /// near the fallback position.
    /// </summary>
    private static Vector3 FindSpawnPosition(Vector3 forge, Vector3 fallback)
    {
        ZoneSystem zones = ZoneSystem.instance;
        // Up to 30 random tries on a ring 6 to 10 units from the forge.
        for (int attempt = 0; attempt < 30; attempt++)
        {
            Vector2 direction = UnityEngine.Random.insideUnitCircle.normalized;
            float distance = UnityEngine.Random.Range(MinSpawnDistance, MaxSpawnDistance);
            Vector3 spot = forge + new Vector3(direction.x, 0f, direction.y) * distance;
            // A spot is accepted only if solid ground is found, lies above water level, and is
            // within 4 units of the forge's height.
            if (zones.GetSolidHeight(spot, out float ground, 10) &&
                ground > zones.m_waterLevel &&
                Mathf.Abs(ground - forge.y) <= MaxSpawnHeightDifference)
            {
                // Raised half a unit so the creature does not start inside the ground.
                spot.y = ground + 0.5f;
                return spot;
            }
        }
        // If no try succeeds, the creature is placed 6 units out and 1 unit up from the fallback,
        // which Spawn passes as the player's position, without checking the ground.
        Vector2 fallbackDirection = UnityEngine.Random.insideUnitCircle.normalized * 6f;
        return fallback + new Vector3(fallbackDirection.x, 1f, fallbackDirection.y);
    }

    /// <summary>
    /// Indexed by tier alongside DefaultGuardians, whose defaults each keep to a single faction.
    /// BindConfig reads both with the same index, so the two arrays must stay the same length.
    /// </summary>
    private static readonly string[] TierNames = { "Wooden", "Bronze", "Iron", "Silver", "BlackMetal", "BlackMarble", "Flametal", "Bloodgold" };

    // One faction per tier, so the guardians don't fight each other.
    private static readonly string[] DefaultGuardians =
    {
        "Greydwarf_Elite:2",
        "Troll:1",
        "Abomination:1, Draugr_Elite:1",
        "StoneGolem:1",
        "GoblinBrute:1, Goblin:2",
        "SeekerBrute:1, Seeker:2",
        "FallenValkyrie:1, Charred_Melee:1",
        "JotunWarrior:1, JotunWitch:1",
    };
}
