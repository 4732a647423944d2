/*
 * Checks the plugin's patching. Loading applies every patch group with nothing missing, in the
 * order Awake sets. A group whose game members or parameter names are absent stays off with a
 * logged reason, while the others still apply. A throw inside a patch is reported once and the
 * game's method still runs, and unloading removes every patch. PatchedByPlugin reads Harmony's
 * global patch records, filtered by the plugin's GUID.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EquipmentExperience.Tests;

public class PluginTests : GameTest
{
    /// <summary>
    /// Names come out as declaring type and method, so the nested item type appears as ItemData;
    /// they are sorted for a stable compare.
    /// </summary>
    private static string[] PatchedByPlugin() =>
        Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid))
            .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();

    [Fact]
    public void LoadAppliesEveryGroupInAwakesOrder()
    {
        Assert.Equal("jalredor.equipmentexperience", Plugin.PluginGuid);
        Assert.NotNull(Plugin.ShieldStaffExperiencePerShield);
        Assert.DoesNotContain("disabled", LoadLog);
        Assert.All(PatchGroups.All(), group => Assert.Empty(group.Missing));
        Assert.Equal(12, PatchGroups.All().Length);
        Assert.Equal(new[]
        {
            "Attack.Start", "Character.Damage", "Character.RaiseSkill", "HitData.ApplyArmor", "Humanoid.BlockAttack",
            "InventoryGui.DoCrafting", "InventoryGui.UpdateRecipe", "ItemData.GetTooltip", "Player.DamageArmorDurability",
            "Player.GetItemUpgradeChance", "Player.RaiseSkill", "SE_React.OnDamaged", "SE_Shield.OnDamaged",
        }, PatchedByPlugin());
        // The carry-over prefix is applied before the forge's, as Awake orders them.
        var prefixes = Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), "DoCrafting")).Prefixes;
        // Harmony numbers prefixes in the order they were added, so ordering by index gives the
        // order of application.
        Assert.Equal(new[] { "CraftingUpgradeCarryOverPatch", "ForgeUpgradePatch" },
            prefixes.OrderBy(p => p.index).Select(p => p.PatchMethod.DeclaringType.Name));
    }

    /// <summary>
    /// Patch finds this method by name on PluginTests: it is named after its patch type, and asking
    /// for a Postfix below finds none.
    /// </summary>
    private static void Prefix(Player __instance, Skills.SkillType skill, float value) { }
    /// <summary>
    /// Its skillType parameter matches nothing on Player.RaiseSkill, whose parameter is skill, and
    /// Harmony binds patch parameters by name.
    /// </summary>
    private static void Renamed(Player __instance, Skills.SkillType skillType) { }

    [Fact]
    public void GroupNeedingWhatTheGameLacksStaysOffAndTheOthersApply()
    {
        var raise = new[] { typeof(Skills.SkillType), typeof(float) };
        var missingField = new PatchGroup("Needs a field")
            .RequireField(typeof(Player), "m_gone")
            .Patch(typeof(PluginTests), typeof(Player), "RaiseSkill", raise, HarmonyPatchType.Prefix);
        var renamed = new PatchGroup("Renamed parameter")
            .Patch(typeof(PluginTests), typeof(Player), "RaiseSkill", raise, HarmonyPatchType.Prefix, nameof(Renamed));
        var missingTarget = new PatchGroup("Needs a method")
            .RequireMethod(typeof(Player), "Fly")
            .Patch(typeof(PluginTests), typeof(Player), "Fly", [typeof(int)], HarmonyPatchType.Prefix);
        var fine = new PatchGroup("Fine")
            .Patch(typeof(PluginTests), typeof(Player), "RaiseSkill", raise, HarmonyPatchType.Prefix);
        var harmony = new Harmony("tests.validation");

        // Each flawed group returns false and applies nothing, and the log names what is missing.
        Assert.False(missingField.Apply(harmony));
        Assert.False(renamed.Apply(harmony));
        Assert.False(missingTarget.Apply(harmony));
        Assert.Equal(1, Count("Needs a field: disabled"));
        Assert.Contains("is missing: field Player.m_gone", Log);
        Assert.Contains("is missing: parameter 'skillType' of Player.RaiseSkill", Log);
        Assert.Contains("is missing: method Player.Fly; patch target Player.Fly(Int32)", Log);
        Assert.DoesNotContain("tests.validation", Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "RaiseSkill")).Owners);

        Assert.True(fine.Apply(harmony));
        Assert.Contains("tests.validation", Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "RaiseSkill")).Owners);
        // Removes this test's own patch, so later tests see only the plugin's.
        harmony.UnpatchAll("tests.validation");
        // A patch method this mod lacks is its own fault, not the game's.
        Assert.Throws<MissingMethodException>(() => new PatchGroup("Broken")
            .Patch(typeof(PluginTests), typeof(Player), "RaiseSkill", raise, HarmonyPatchType.Postfix));
    }

    [Fact]
    public void ThrowingPatchIsReportedOnceAndTheGameCallGoesOn()
    {
        // A player with no game object makes the weapon patch throw on its position.
        var broken = new Player { m_leftItem = Item("ShieldWood") };
        Player.m_localPlayer = broken;

        broken.RaiseSkill(Skills.SkillType.Blocking, 1f);
        broken.RaiseSkill(Skills.SkillType.Blocking, 1f);

        // The second throw is not reported again.
        Assert.Equal(1, Count("Weapon and shield experience failed (further errors from it are suppressed)"));
        Assert.Contains("NullReferenceException", Log);
        // Both raises still reached the game's skills although the patch threw.
        Assert.Equal(2f, broken.m_skills.m_raised[Skills.SkillType.Blocking]);
    }

    [Fact]
    public void UnloadRemovesEveryPatch()
    {
        // Destroy runs the plugin's OnDestroy, after which no method carries its GUID.
        UnityEngine.Object.Destroy(Plugin.Instance);
        Assert.Empty(PatchedByPlugin());

        // Loaded again for the other tests.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // 13, the same count as on the first load.
        Assert.Equal(13, PatchedByPlugin().Length);
    }
}
