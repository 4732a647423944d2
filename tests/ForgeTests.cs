/*
 * Checks the Forge of Potential. Ordinary crafting upgrades carry an item's experience to the new
 * quality. Refining at the upgrader station raises a ready item past its maximum quality, while
 * refused attempts leave it as it was. The crafting panel reports progress, and a refinement can
 * spawn the tier's guardians around the forge. Each test builds an InventoryGui by hand with just
 * the fields the patches read, then calls DoCrafting or UpdateRecipe as the game would.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EquipmentExperience.Tests;

public class ForgeTests : GameTest
{
    private InventoryGui Gui(ItemDrop.ItemData item, Recipe recipe, CraftingStation station)
    {
        // Sets the station the player crafts at, which decides whether the forge or the workbench
        // handles the recipe.
        Player.m_currentStation = station;
        var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        gui.m_craftRecipe = recipe;
        gui.m_craftUpgradeItem = item;
        gui.m_selectedRecipe = new InventoryGui.RecipeDataPair { Recipe = recipe, ItemData = item };
        gui.m_itemCraftType = new GameObject("craftType").AddComponent<Text>();
        gui.m_craftButton = new GameObject("craftButton").AddComponent<Button>();
        // The craft button gets a UITooltip so the panel can put its refusal text there, as
        // PanelShowsProgressAndBlocksTheButton checks.
        gui.m_craftButton.gameObject.AddComponent<UITooltip>();
        return gui;
    }

    private InventoryGui AtForge(ItemDrop.ItemData item) => Gui(item, Experience.GetForgeRecipe(item), Forge);

    /// <summary>
    /// Reads the slot back, so assertions see whatever item the crafting left there rather than the
    /// object passed in.
    /// </summary>
    private ItemDrop.ItemData InSlot(ItemDrop.ItemData item) =>
        Player.GetInventory().GetItemAt(item.m_gridPos.x, item.m_gridPos.y);

    private ItemDrop.ItemData Ready(string prefab, int quality = 5, int idolTier = 0)
    {
        var item = Item(prefab, quality, idolTier: idolTier);
        // Fills the bar exactly to what the item's current quality requires.
        Experience.SetExperience(item, Experience.GetRequired(item));
        return item;
    }

    [Fact]
    public void CraftingUpgradeKeepsTheExperience()
    {
        var sword = Item("SwordBronze", quality: 3);
        Experience.SetExperience(sword, 300f);
        Gui(sword, new Recipe(), Workbench).DoCrafting(Player);
        Assert.Equal(4, InSlot(sword).m_quality);
        // A plain Recipe at the workbench is an ordinary upgrade, so the 300 carries over to
        // quality 4.
        Assert.Equal(300f, Xp(InSlot(sword)));
    }

    [Fact]
    public void CarriedExperienceIsCappedAndNoneAddsNoEntry()
    {
        var axe = Item("AxeBronze2", quality: 3);
        Experience.SetExperience(axe, 900f);
        Gui(axe, new Recipe(), Workbench).DoCrafting(Player);
        // 900 is more than the 500 that quality 4 requires, so only 500 carries over.
        Assert.Equal(500f, Xp(InSlot(axe)));

        var mace = Item("MaceBronze", quality: 3);
        Gui(mace, new Recipe(), Workbench).DoCrafting(Player);
        Assert.Equal(4, InSlot(mace).m_quality);
        // An item with no experience gets no key written, not a zero.
        Assert.False(InSlot(mace).m_customData.ContainsKey(Experience.ExperienceKey));
    }

    [Fact]
    public void ReadyItemIsAlwaysRefined()
    {
        // At quality 5 the game's own roll always fails.
        var sword = Ready("SwordIron2");
        AtForge(sword).DoCrafting(Player);
        Assert.Equal(6, InSlot(sword).m_quality);
        // Refining spends the whole bar, so the new quality 6 starts at 0.
        Assert.Equal(0f, Xp(InSlot(sword)));
    }

    [Fact]
    public void RefiningIsRefusedUntilReadyAndOtherUpgradesKeepTheGamesRoll()
    {
        var low = Ready("SwordIron3", quality: 3);
        AtForge(low).DoCrafting(Player);
        var empty = Item("SwordIron4", quality: 5);
        AtForge(empty).DoCrafting(Player);
        Assert.Equal(3, InSlot(low).m_quality);
        Assert.Equal(5, InSlot(empty).m_quality);
        // Quality 3 is below the item's maximum of 4, so the forge refuses even with a full bar.
        Assert.Contains("[Message Center] Reach the maximum crafting level before using the Forge of Potential", Log);
        Assert.Contains("[Message Center] Not enough experience to upgrade", Log);

        var other = Ready("SwordIron5");
        // A forge-station recipe other than the item's forge recipe is left to the game's own
        // roll.
        Gui(other, new Recipe { m_item = other.m_dropPrefab.GetComponent<ItemDrop>() }, Forge).DoCrafting(Player);
        Assert.Equal(5, InSlot(other).m_quality);
        // At quality 5 that roll fails, so the item stays at 5.
        Assert.Contains("[Message Center] The upgrade failed", Log);
    }

    [Fact]
    public void PanelShowsProgressAndBlocksTheButton()
    {
        var sword = Item("SwordBlackMetal", quality: 5);
        Experience.SetExperience(sword, 100f);
        var gui = AtForge(sword);
        gui.UpdateRecipe(Player, 0.1f);
        // 100 of 750 is 13.3%, shown rounded as 13%.
        Assert.Equal("Experience: 100 / 750 (13%)\n<color=orange>Not enough experience to upgrade</color>",
            gui.m_itemCraftType.text);
        Assert.False(gui.m_craftButton.interactable);
        Assert.Equal("Not enough experience to upgrade", gui.m_craftButton.GetComponent<UITooltip>().m_text);
    }

    [Fact]
    public void PanelSaysReadyWithTheGuardiansWarningOrTheMaxLevelReason()
    {
        var gui = AtForge(Ready("SwordMistwalker"));
        Setting("Guardians", "SpawnGuardians", true);
        gui.UpdateRecipe(Player, 0.1f);
        Assert.Equal("Experience: 750 / 750 (100%)\nReady. <color=orange>Refining will awaken the forge's guardians.</color>",
            gui.m_itemCraftType.text);
        Assert.True(gui.m_craftButton.interactable);

        Setting("Guardians", "SpawnGuardians", false);
        gui.UpdateRecipe(Player, 0.1f);
        Assert.EndsWith("\nReady.", gui.m_itemCraftType.text);
        // Settings outlive a test, so the switch is put back for the tests that follow.
        Setting("Guardians", "SpawnGuardians", true);

        var low = AtForge(Item("SwordNiedhogg", quality: 2));
        low.UpdateRecipe(Player, 0.1f);
        // Below the maximum quality the panel gives only the reason, with no experience line.
        Assert.Equal("<color=orange>Reach the maximum crafting level before using the Forge of Potential</color>",
            low.m_itemCraftType.text);
    }

    /// <summary>
    /// Spawned guardians are clones, so they are matched by the (Clone) suffix that Instantiate
    /// adds.
    /// </summary>
    private Humanoid[] Spawned(string prefab) =>
        Character.s_characters.OfType<Humanoid>().Where(c => c.name == prefab + "(Clone)").ToArray();

    [Fact]
    public void RefinementAwakensTheTiersGuardiansNearTheForge()
    {
        Setting("Guardians", "SpawnGuardians", true);
        Setting("Guardians", "Tier2Iron", "Draugr:2, Rock");
        // Registers the Draugr prefab in the scene for the guardian list to spawn from.
        Creature<Humanoid>("Draugr", Character.Faction.Undead);
        Scene.m_prefabs.Add(new GameObject("Rock"));
        AtForge(Ready("MaceIron", idolTier: 2)).DoCrafting(Player);

        var guardians = Spawned("Draugr");
        Assert.Equal(2, guardians.Length);
        Assert.All(guardians, g =>
        {
            Assert.Equal(2, g.m_level);
            Assert.True(g.GetComponent<MonsterAI>().m_huntPlayer);
            // A squared distance of 35 to 101 from the forge means about 6 to 10 units away.
            Assert.InRange((g.transform.position - Forge.transform.position).sqrMagnitude, 36f - 1f, 100f + 1f);
        });
        Assert.Contains("[Message Center] The forge's guardians awaken!", Log);
        // 'Rock' is a scene prefab without a creature, so it is skipped with a log line, while the
        // Draugr entry still spawns.
        Assert.Contains("Forge guardians: 'Rock' is not a creature prefab, skipping.", Log);
    }

    [Fact]
    public void GuardiansScaleWithTheForgeLevelPastTheCraftingLimit()
    {
        Setting("Guardians", "SpawnGuardians", true);
        Setting("Guardians", "Tier3Silver", "Fenring, Ulv:0:1, Bat:x");
        Creature<Humanoid>("Fenring");
        Creature<Humanoid>("Ulv");
        // The workbench reaches level 3, so quality 6 is forge level +3 and refining makes it +4:
        // two stars and one extra copy of each entry.
        var staff = Item("StaffIceShards", quality: 6, idolTier: 3);
        Db.m_recipes.Add(new Recipe { m_item = staff.m_dropPrefab.GetComponent<ItemDrop>(), m_craftingStation = Workbench });
        Extension("Cooler");
        Extension("Bellows");
        Experience.SetExperience(staff, Experience.GetRequired(staff));
        AtForge(staff).DoCrafting(Player);

        // Fenring, listed with no count, is spawned twice at level 3.
        Assert.Equal(new[] { 3, 3 }, Spawned("Fenring").Select(g => g.m_level));
        // Ulv's count of 0 still yields the one extra copy.
        Assert.Equal(new[] { 3 }, Spawned("Ulv").Select(g => g.m_level));
        Assert.Contains("Forge guardians: can't parse 'Bat:x', expected Prefab:count[:stars].", Log);
        Assert.Equal((0, 0), Guardians.Scaling(1));
        Assert.Equal((2, 3), Guardians.Scaling(40));
    }

    [Fact]
    public void NoGuardiansWhenSwitchedOffOrRefused()
    {
        Setting("Guardians", "Tier1Bronze", "Troll");
        Creature<Humanoid>("Troll");
        // The axe has no experience, so refining is refused and no Troll spawns.
        AtForge(Item("AxeBronze3", quality: 5, idolTier: 1)).DoCrafting(Player);

        Setting("Guardians", "SpawnGuardians", false);
        AtForge(Ready("AxeBronze4", idolTier: 1)).DoCrafting(Player);
        Setting("Guardians", "SpawnGuardians", true);

        Assert.Empty(Spawned("Troll"));
        // Neither the refused refinement nor the switched-off one logs the awaken message.
        Assert.DoesNotContain("awaken", Log);
    }
}
