/*
 * Checks how equipped items earn experience from the local player's skill raises, blocks and armor
 * hits, how an enemy tier scales each award against the item's idol tier, how listed multipliers
 * scale it, and what happens when the bar fills. Tests only drive the game's calls on the shared
 * Player; the plugin's patches do the awarding, and Xp reads back the result.
 */
using UnityEngine;
using Xunit;
using static Skills.SkillType;

namespace EquipmentExperience.Tests;

public class ExperienceTests : GameTest
{
    [Fact]
    public void WeaponGainsFromItsSkill()
    {
        Player.m_rightItem = Item("SwordIron");
        Player.RaiseSkill(Swords, 10f);
        // The raise counts one to one: 10 skill points give the sword 10.
        Assert.Equal(10f, Xp(Player.m_rightItem));
    }

    [Fact]
    public void WeaponCountsOnlyItsOwnAndSpecialHitSkills()
    {
        var mace = Player.m_rightItem = Item("MaceIron", skill: Clubs);
        mace.m_shared.m_secondaryAttack = new Attack { m_specialHitSkill = Knives };
        Player.RaiseSkill(Knives, 3f);
        Player.RaiseSkill(Run, 5f);
        // Only the Knives raise counts, as the secondary attack's special hit skill; the Run raise
        // adds nothing.
        Assert.Equal(3f, Xp(mace));

        // A tier-4 pickaxe in the Meadows isn't scaled down: mining has no enemy tier.
        var pickaxe = Player.m_rightItem = Item("PickaxeBlackMetal", idolTier: 4, skill: Pickaxes);
        Player.RaiseSkill(Pickaxes, 10f);
        Assert.Equal(10f, Xp(pickaxe));

        var other = new GameObject("Other").AddComponent<Player>();
        other.m_rightItem = pickaxe;
        other.RaiseSkill(Pickaxes, 10f);
        // Only the local player set up by GameTest earns: the other player's raise leaves the
        // shared pickaxe at 10.
        Assert.Equal(10f, Xp(pickaxe));
    }

    [Fact]
    public void ShieldGainsPerBlockAndParryAndArmorItsShare()
    {
        var shield = Player.m_leftItem = Item("ShieldBronzeBuckler");
        var chest = Player.m_chestItem = Item("ArmorBronzeChest");
        Player.RaiseSkill(Blocking, 1f);
        // The shield gains double each Blocking raise (1 gives 2, then 2 gives 4 more), while the
        // chest gains 1 per raise whatever its size.
        Assert.Equal(2f, Xp(shield));
        Assert.Equal(1f, Xp(chest));

        Player.RaiseSkill(Blocking, 2f);
        Assert.Equal(6f, Xp(shield));
        Assert.Equal(2f, Xp(chest));
    }

    [Fact]
    public void ArmorGainsFromDamageBeforeArmorPerMaxHealth()
    {
        var helmet = Player.m_helmetItem = Item("HelmetBronze");
        Player.m_maxHealth = 120f;
        var hit = Hit(30f, Creature<Humanoid>("Greydwarf"));
        hit.ApplyArmor(20f);
        Player.DamageArmorDurability(hit);
        // 30 is a quarter of the 120 max health, and a quarter of the 12 a full max-health hit
        // gives is 3; the 20 armor takes off does not lower it.
        Assert.Equal(3f, Xp(helmet));
    }

    [Fact]
    public void ArmorHitIsCappedAtMaxHealthAndNeedsAnotherAttacker()
    {
        var legs = Player.m_legItem = Item("ArmorBronzeLegs");
        Player.DamageArmorDurability(Hit(500f, Creature<Humanoid>("Troll")));
        // 500 is more than the player's max health, so it counts as one full max health and gives
        // 12.
        Assert.Equal(12f, Xp(legs));

        Player.DamageArmorDurability(Hit(50f, null));
        Player.DamageArmorDurability(Hit(50f, Player));
        // A hit with no attacker or from the player itself adds nothing.
        Assert.Equal(12f, Xp(legs));
    }

    [Fact]
    public void EnemyTierOfTheTargetHitThisFrameScalesTheAward()
    {
        var sword = Player.m_rightItem = Item("SwordIron", idolTier: 2);
        Creature<Humanoid>("Fenring", Character.Faction.MountainMonsters).Damage(Hit(10f, Player));
        Player.RaiseSkill(Swords, 10f);
        // The Fenring was hit this frame, so its tier counts: 10 × 1.2 = 12.
        Assert.Equal(12f, Xp(sword), 3);

        // The next frame the note is stale: the Meadows around the player count.
        Creature<Humanoid>("Wolf", Character.Faction.MountainMonsters).Damage(Hit(10f, Player));
        Time.frameCount++;
        Player.RaiseSkill(Swords, 10f);
        // The Meadows scale this raise to 10 × 0.8 × 0.8 = 6.4, which is added to the earlier 12.
        Assert.Equal(18.4f, Xp(sword), 3);

        var shield = Player.m_leftItem = Item("ShieldSerpentscale", idolTier: 2);
        Player.BlockAttack(Hit(10f, null), Creature<Humanoid>("Lox", Character.Faction.PlainsMonsters));
        // For a block the blocked attacker's tier counts: 2 × 1.2 × 1.2 = 2.88.
        Assert.Equal(2.88f, Xp(shield), 3);
    }

    [Fact]
    public void EnemyTierOverrideBeatsFactionBeatsBiome()
    {
        var chest = Player.m_chestItem = Item("ArmorIronChest", idolTier: 2);
        Setting("Tiers", "EnemyTierOverrides", "Surtling:2, Bad");
        // Demons are tier 6, but the override names this one tier 2.
        var surtling = Spawn(Creature<Humanoid>("Surtling", Character.Faction.Demon), new Vector3(0f, 0f, 0f));
        // The spawned copy is named Surtling(Clone), yet the Surtling override still applies to
        // it, keeping the award at 12.
        Player.DamageArmorDurability(Hit(100f, surtling));
        Assert.Equal(12f, Xp(chest), 3);

        var imp = Creature<Humanoid>("Imp", Character.Faction.Demon);
        Player.DamageArmorDurability(Hit(10f, imp));
        // With no override for the Imp, the expected award is 1.2 scaled by 1.2 four more times.
        Assert.Equal(12f + 1.2f * 1.2f * 1.2f * 1.2f * 1.2f, Xp(chest), 3);

        // No faction tier: the Swamp it stands in counts.
        var chest2 = Player.m_chestItem = Item("ArmorIronChest2", idolTier: 2);
        var draugr = Creature<Humanoid>("Draugr");
        draugr.transform.position = new Vector3(2500f, 0f, 0f);
        Player.DamageArmorDurability(Hit(100f, draugr));
        Assert.Equal(12f, Xp(chest2), 3);
        // The malformed entry is logged once, and the rest of the list still applies.
        Assert.Equal(1, Count("EnemyTierOverrides: can't parse 'Bad'"));
    }

    [Fact]
    public void MaxCraftingLevelIsWhatTheStationsExtensionsReach()
    {
        var helmet = Player.m_helmetItem = Item("HelmetDrake", quality: 3);
        Extension("ForgeCooler");
        Extension("ForgeBellows");
        // Without a crafting recipe there is no station to limit it.
        Assert.False(Experience.IsAtMaxCraftingLevel(helmet));

        // The new recipe's station reaches level 3, so quality 3 is the most it can be crafted to.
        Db.m_recipes.Add(new Recipe { m_item = helmet.m_dropPrefab.GetComponent<ItemDrop>(), m_craftingStation = Workbench });
        // The recipe's station reaches level 3, so quality 3 is at its limit, and the hit's award
        // brings up the ready message.
        Experience.SetExperience(helmet, 490f);
        Player.DamageArmorDurability(Hit(100f, Creature<Humanoid>("Troll")));
        Assert.Contains("$item_HelmetDrake is ready to be upgraded at the Forge of Potential", Log);

        Extension("ForgeAnvils");
        // A third extension lifts the station's limit past quality 3.
        Assert.False(Experience.IsAtMaxCraftingLevel(helmet));

        // A stacking extension leaves the station unlimited.
        Extension("ForgeCooler").m_stack = true;
        helmet.m_quality = 4;
        Assert.True(Experience.IsAtMaxCraftingLevel(helmet));
        Assert.Equal(500f, Experience.GetRequired(helmet));
    }

    [Fact]
    public void ListedItemsScaleTheirExperience()
    {
        Setting("Experience", "ItemExperienceMultipliers", "AxeBronze:2.5, Junk");
        var axe = Player.m_rightItem = Item("AxeBronze", skill: Axes);
        Player.RaiseSkill(Axes, 4f);
        Player.RaiseSkill(Axes, 4f);
        // Two raises of 4 make 8, and 8 × 2.5 = 20.
        Assert.Equal(20f, Xp(axe));

        var unlisted = Player.m_rightItem = Item("AxeIron", skill: Axes);
        Player.RaiseSkill(Axes, 4f);
        Assert.Equal(4f, Xp(unlisted));
        // 'Junk' is logged once and does not stop AxeBronze's entry from working.
        Assert.Equal(1, Count("ItemExperienceMultipliers: can't parse 'Junk'"));
    }

    [Fact]
    public void FullBarMessagesOnceAndGrowsPastTheCraftingLimit()
    {
        var sword = Player.m_rightItem = Item("SwordSilver", quality: 5);
        Player.RaiseSkill(Swords, 700f);
        Player.RaiseSkill(Swords, 100f);
        Player.RaiseSkill(Swords, 100f);
        // 900 was raised, but the bar stops at the 750 that quality 5 requires.
        Assert.Equal(750f, Xp(sword));
        // The message comes once, although two more raises arrive after the bar is full.
        Assert.Equal(1, Count("[Message TopLeft] $item_SwordSilver is ready to be upgraded at the Forge of Potential"));

        var knife = Player.m_rightItem = Item("KnifeFlint", quality: 2, skill: Knives);
        Player.RaiseSkill(Knives, 600f);
        // Below the crafting limit, a full bar points to ordinary upgrades instead of the forge.
        Assert.Contains("$item_KnifeFlint has a full experience bar. Upgrade it to max level", Log);
    }

    [Fact]
    public void TooltipShowsTheBarForItemsThatCanGain()
    {
        var bow = Item("BowFineWood");
        Experience.SetExperience(bow, 125.5f);
        // 125.5 shows as 125, and 25.1% as 25%.
        Assert.Equal("$item_BowFineWood\nExperience: <color=orange>125 / 500 (25%)</color>",
            ItemDrop.ItemData.GetTooltip(bow, 4, false, 0f));
        Assert.Equal("$item_BowFineWood", ItemDrop.ItemData.GetTooltip(bow, 4, true, 0f));

        var plain = new ItemDrop.ItemData { m_shared = { m_name = "$item_Club", m_maxQuality = 4 }, m_quality = 4 };
        // An item built without a forge recipe gets the plain tooltip.
        Assert.Equal("$item_Club", ItemDrop.ItemData.GetTooltip(plain, 4, false, 0f));
    }
}
