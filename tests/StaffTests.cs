/*
 * Tests that staffs gain experience from the effects they cause: their summons raising skills,
 * shield bubbles absorbing hits, retaliation triggers, and adrenaline set per cast. Each test
 * builds a Blood Magic staff whose attack projectile carries a spawner or area effect. It links
 * that effect to a creature prefab or a status-effect name, drives the creature or effect
 * directly, then reads the staff's experience with Xp.
 */
using UnityEngine;
using Xunit;
using static Skills.SkillType;

namespace EquipmentExperience.Tests;

public class StaffTests : GameTest
{
    /// <summary>A staff in the inventory whose projectile carries the given component.</summary>
    private ItemDrop.ItemData Staff<T>(string prefab, out T projectile) where T : Component
    {
        var staff = Item(prefab, skill: Skills.SkillType.BloodMagic);
        // The projectile is a new GameObject named after the prefab, holding a fresh T. The caller
        // configures it through the out parameter before the test acts.
        projectile = new GameObject(prefab + "_projectile").AddComponent<T>();
        staff.m_shared.m_attack = new Attack { m_attackProjectile = projectile.gameObject };
        return staff;
    }

    private Humanoid Follower(Humanoid prefab, GameObject follows)
    {
        // Followers appear at (5, 0, 5), are tamed, and follow the given object, which decides
        // whose follower they count as.
        var follower = Spawn(prefab, new Vector3(5f, 0f, 5f));
        follower.m_tamed = true;
        follower.GetComponent<MonsterAI>().m_follow = follows;
        return follower;
    }

    [Fact]
    public void SummonLevelsTheStaffThatSpawnsIt()
    {
        var skeleton = Creature<Humanoid>("Skeleton_Friendly", Character.Faction.PlayerSpawned);
        var tameable = skeleton.gameObject.AddComponent<Tameable>();
        tameable.m_levelUpOwnerSkill = Skills.SkillType.BloodMagic;
        tameable.m_levelUpFactor = 0.5f;
        var staff = Staff("StaffSkeleton", out SpawnAbility spawner);
        spawner.m_spawnPrefab = [skeleton.gameObject];

        // With a level-up factor of 0.5, raising Swords by 10 should credit the staff 10 × 0.5 =
        // 5.
        Follower(skeleton, Player.gameObject).RaiseSkill(Swords, 10f);
        Assert.Equal(5f, Xp(staff));
    }

    [Fact]
    public void SummonsCountOnlyWhenThePlayersOwn()
    {
        var ghost = Creature<Humanoid>("Ghost_Summoned", Character.Faction.PlayerSpawned);
        var staff = Staff("StaffGhost", out SpawnAbility spawner);
        spawner.m_spawnPrefab = [ghost.gameObject];
        var summon = Spawn(ghost, new Vector3(5f, 0f, 5f));
        summon.RaiseSkill(Swords, 10f);
        summon.RaiseSkill(Jump, 10f);
        // The ghost has no Tameable, and the two raises of 10 on different skills are expected to
        // total 5.
        Assert.Equal(5f, Xp(staff));

        var wolf = Creature<Humanoid>("Wolf");
        wolf.gameObject.AddComponent<Tameable>().m_levelUpOwnerSkill = Skills.SkillType.BloodMagic;
        spawner.m_spawnPrefab = [ghost.gameObject, wolf.gameObject];
        Follower(wolf, new GameObject("Someone else")).RaiseSkill(Swords, 10f);
        Spawn(Creature<Humanoid>("Boar", Character.Faction.PlayerSpawned), default).RaiseSkill(Swords, 10f);
        // The wolf follows another object, and the boar is not in the staff's spawn list. Neither
        // should add anything, so the total stays at 5.
        Assert.Equal(5f, Xp(staff));
    }

    [Fact]
    public void ShieldStaffGainsByTheShareItsBubbleAbsorbed()
    {
        Setting("Experience", "ShieldStaffExperiencePerShield", 100f);
        var staff = Staff("StaffShield", out Aoe aoe);
        aoe.m_statusEffect = "Staff_shield";
        var bubble = new SE_Shield { m_name = "Staff_shield", m_character = Player };
        var troll = Creature<Humanoid>("Troll");
        bubble.OnDamaged(Hit(30f, troll), troll);
        // The troll's 30 damage lands on a bubble named like the staff's status effect. At 100
        // experience per shield the staff should gain 30, compared to three decimal places.
        Assert.Equal(30f, Xp(staff), 3);
    }

    [Fact]
    public void ShieldStaffCountsWhatTheBubbleCouldStillTakeOnYoursOrYourFollowers()
    {
        Setting("Experience", "ShieldStaffExperiencePerShield", 100f);
        var staff = Staff("StaffShield2", out Aoe aoe);
        aoe.m_statusEffectIfPlayer = "Staff_shield2";
        var wolf = Follower(Creature<Humanoid>("Wolf"), Player.gameObject);
        var bubble = new SE_Shield { m_name = "Staff_shield2", m_character = wolf, m_damage = 80f };
        bubble.OnDamaged(Hit(50f, null), null);
        bubble.OnDamaged(Hit(50f, null), null);
        // The bubble starts with 80 capacity and takes two hits of 50 on the player's follower.
        // The expected total is 20.
        Assert.Equal(20f, Xp(staff));

        var strangers = new SE_Shield { m_name = "Staff_shield2", m_character = Creature<Humanoid>("Boar") };
        strangers.OnDamaged(Hit(50f, null), null);
        // A bubble on a creature that follows nobody leaves the total unchanged.
        Assert.Equal(20f, Xp(staff));
    }

    [Fact]
    public void RetaliationStaffGainsPerQualifyingHit()
    {
        var staff = Staff("StaffRetaliation", out Aoe aoe);
        aoe.m_statusEffect = "Staff_react";
        var react = new SE_React
            { m_name = "Staff_react", m_character = Player, m_spawnObj = new GameObject("fx"), m_minSpawnDamage = 10f };
        var troll = Creature<Humanoid>("Troll");
        react.OnDamaged(Hit(15f, troll), troll);
        react.OnDamaged(Hit(10f, troll), troll);
        react.OnDamaged(Hit(5f, troll), troll);
        // Only hits at or above the minimum spawn damage of 10 count: 15 and 10 qualify and 5 does
        // not, giving 2.
        Assert.Equal(2f, Xp(staff));
    }

    [Fact]
    public void AdrenalinePerCastIsSetForListedItemsUsedByPlayers()
    {
        var listed = Item("StaffThunderBlood");
        var attack = new Attack { m_attackUseAdrenaline = 1f };
        attack.Start(Player, null, null, null, null, listed, null, 0f, 1f);
        // The listed staff changes the per-cast cost from 1 to 3, and the player's adrenaline
        // shows the same 3 after one cast.
        Assert.Equal(3f, attack.m_attackUseAdrenaline);
        Assert.Equal(3f, Player.m_adrenaline);

        var unlisted = new Attack { m_attackUseAdrenaline = 1f };
        unlisted.Start(Player, null, null, null, null, Item("StaffFireball"), null, 0f, 1f);
        var byCreature = new Attack { m_attackUseAdrenaline = 1f };
        byCreature.Start(Creature<Humanoid>("Dverger"), null, null, null, null, listed, null, 0f, 1f);
        // An unlisted staff, or a listed one used by a creature, keeps its original value of 1.
        Assert.Equal(1f, unlisted.m_attackUseAdrenaline);
        Assert.Equal(1f, byCreature.m_attackUseAdrenaline);
    }
}
