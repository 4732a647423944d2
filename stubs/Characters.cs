// Stand-in for the game's creature, player, combat and status-effect classes (the game's own
// assembly): only the members the plugin uses, public as in the publicized assembly the plugin is
// built against, doing plain work. Every method the plugin patches is NoInlining, so calls reach
// Harmony's patch. Not the game itself.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills
{
    public readonly Dictionary<SkillType, float> m_raised = new Dictionary<SkillType, float>();

    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Axes,
        Blocking,
        Pickaxes,
        ElementalMagic,
        BloodMagic,
        Jump,
        Run,
    }

    public void RaiseSkill(SkillType skill, float value) =>
        m_raised[skill] = (m_raised.TryGetValue(skill, out float raised) ? raised : 0f) + value;
}

public class HitData
{
    public float m_physical;
    public float m_elemental;
    public float m_poison;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;

    public float GetTotalPhysicalDamage() => m_physical;

    public float GetTotalElementalDamage() => m_elemental;

    public float GetTotalDamage() => m_physical + m_elemental + m_poison;

    /// <summary>Armor takes up to its value off the physical and elemental damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyArmor(float ac)
    {
        m_physical = Math.Max(0f, m_physical - ac);
        m_elemental = Math.Max(0f, m_elemental - ac);
    }
}

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();

    public Faction m_faction;
    public float m_maxHealth = 100f;
    public float m_health = 100f;
    public int m_level = 1;
    public bool m_tamed;

    public enum Faction
    {
        Players,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        PlainsMonsters,
        MistlandsMonsters,
        PlayerSpawned,
    }

    public void Awake() => s_characters.Add(this);

    public float GetMaxHealth() => m_maxHealth;

    public bool IsTamed() => m_tamed;

    public void SetLevel(int level) => m_level = level;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.GetTotalDamage();

    /// <summary>A creature's own skill gains; they count for nothing here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;
    public float m_adrenaline;
    public Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    /// <summary>The shield in the left hand, or else the weapon.</summary>
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    /// <summary>Blocks with the current blocker, if any, and trains Blocking by one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (GetCurrentBlocker() == null)
            return false;
        RaiseSkill(Skills.SkillType.Blocking, 1f);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Skills m_skills = new Skills();
    public CraftingStation m_currentStation;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    /// <summary>Each worn armor piece loses durability by a tenth of the hit's damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageArmorDurability(HitData hit)
    {
        foreach (ItemDrop.ItemData armor in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem })
            if (armor != null)
                armor.m_durability = Math.Max(0f, armor.m_durability - hit.GetTotalDamage() / 10f);
    }

    /// <summary>The chance that an upgrade at the upgrader fails: a quarter more per quality past the first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetItemUpgradeChance(int quality) => Mathf.Clamp01((quality - 1) * 0.25f);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        Console.WriteLine($"[Message {type}] {msg}");
}

public class Attack
{
    public Skills.SkillType m_specialHitSkill;
    public GameObject m_attackProjectile;
    public float m_attackUseAdrenaline;
    public Rigidbody m_body;

    /// <summary>Starts the attack, which gives the attacker its adrenaline.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent,
        VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack,
        float attackDrawPercentage)
    {
        m_body = body;
        character.m_adrenaline += m_attackUseAdrenaline;
        return true;
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_huntPlayer;
    public bool m_alerted;

    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;

    public void Alert() => m_alerted = true;
}

public class MonsterAI : BaseAI
{
    public GameObject m_follow;
    public Character m_targetCreature;

    public GameObject GetFollowTarget() => m_follow;

    public Character GetTargetCreature() => m_targetCreature;
}

public class Tameable : MonoBehaviour
{
    public Skills.SkillType m_levelUpOwnerSkill;
    public float m_levelUpFactor = 1f;
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
}

public class Aoe : MonoBehaviour
{
    public string m_statusEffect = "";
    public string m_statusEffectIfPlayer = "";
}

public class StatusEffect : UnityEngine.Object
{
    public string m_name = "";
    public Character m_character;

    public int NameHash() => m_name.GetStableHashCode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }
}

public class SE_Shield : StatusEffect
{
    public float m_totalAbsorbDamage = 100f;
    public float m_damage;
    public Skills.SkillType m_levelUpSkillOnBreak = Skills.SkillType.BloodMagic;
    public float m_levelUpSkillFactor = 1f;

    /// <summary>Adds the hit to the damage the bubble has absorbed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamaged(HitData hit, Character attacker) => m_damage += hit.GetTotalDamage();
}

public class SE_React : StatusEffect
{
    public GameObject m_spawnObj;
    public float m_minSpawnDamage = 1f;

    /// <summary>Spawns the reaction at the wearer for every hit of at least m_minSpawnDamage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamaged(HitData hit, Character attacker)
    {
        if (m_spawnObj != null && hit.GetTotalDamage() >= m_minSpawnDamage)
            UnityEngine.Object.Instantiate(m_spawnObj, m_character.transform.position, Quaternion.identity);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
}

public class CharacterAnimEvent : MonoBehaviour
{
}

public class VisEquipment : MonoBehaviour
{
}
