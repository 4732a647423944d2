/*
 * Console output goes to one shared StringWriter, redirected before the plugin loads so its load
 * messages land in LoadLog; each test then clears it, so Log holds only that test's lines. Config
 * entries and Harmony patches live on the single Plugin and carry over from test to test. That is
 * why the assembly turns off parallel runs and why tests that change a setting put it back.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EquipmentExperience.Tests;

/// <summary>
/// Loads the plugin once per run as BepInEx does, then gives each test a small world of the game's
/// stand-ins: a local player, the item database, the scene, a workbench and the forge.
/// </summary>
public abstract class GameTest
{
    public static readonly StringWriter Output = new();
    public static readonly string LoadLog;

    static GameTest()
    {
        // This must come before the plugin is added, or its load messages would go to the real
        // console.
        Console.SetOut(Output);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        LoadLog = Output.ToString();
    }

    protected readonly Player Player;
    protected readonly ObjectDB Db;
    protected readonly ZNetScene Scene;
    protected readonly CraftingStation Workbench;
    protected readonly CraftingStation Forge;

    protected GameTest()
    {
        Output.GetStringBuilder().Clear();
        // Moves on a frame so that a hit noted in an earlier test is stale.
        Time.frameCount++;
        // Characters registered by earlier tests would otherwise still be found, for example by
        // Spawned in the guardian tests.
        Character.s_characters.Clear();
        Db = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        Scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        WorldGenerator.instance = new WorldGenerator();
        Player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = Player;
        // The workbench's object is named forge, while the Forge of Potential is the station
        // marked m_upgrader.
        Workbench = new GameObject("forge").AddComponent<CraftingStation>();
        Workbench.m_name = "$piece_forge";
        Forge = new GameObject("upgrader").AddComponent<CraftingStation>();
        Forge.m_name = "$piece_upgrader";
        Forge.m_upgrader = true;
        Forge.transform.position = new Vector3(0f, 32f, 0f);
    }

    protected static string Log => Output.ToString();

    /// <summary>
    /// Split gives one piece more than there are matches, so text that is absent gives 1 piece and
    /// a count of 0.
    /// </summary>
    protected static int Count(string text) => Log.Split(text).Length - 1;

    protected static ConfigEntry<T> Setting<T>(string section, string key, T value)
    {
        // For a key that is already bound, Bind hands back the plugin's own entry, so setting
        // Value changes what the plugin reads; an unbound key is created with this value.
        var entry = Plugin.Instance.Config.Bind(section, key, value);
        entry.Value = value;
        return entry;
    }

    /// <summary>An item in the player's inventory with a forge recipe whose idol is UpgraderN.</summary>
    protected ItemDrop.ItemData Item(string prefab, int quality = 4, int maxQuality = 4, int idolTier = 0,
        Skills.SkillType skill = Skills.SkillType.Swords)
    {
        var drop = new GameObject(prefab).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
            { m_name = "$item_" + prefab, m_maxQuality = maxQuality, m_skillType = skill };
        // The idol's prefab name carries the tier, UpgraderN, and the forge recipe lists it as its
        // upgrader resource.
        var idol = new GameObject("Upgrader" + idolTier).AddComponent<ItemDrop>();
        Db.m_recipes.Add(new Recipe
        {
            m_item = drop, m_craftingStation = Forge,
            m_resources = [new Piece.Requirement { m_resItem = idol, m_upgraderResource = true }],
        });
        var item = drop.m_itemData.Clone();
        item.m_quality = quality;
        item.m_dropPrefab = drop.gameObject;
        // Each new item takes the next free column of row 0, so InSlot finds it by its grid
        // position.
        item.m_gridPos = new Vector2i(Player.GetInventory().GetAllItems().Count, 0);
        Player.GetInventory().GetAllItems().Add(item);
        return item;
    }

    /// <summary>A creature prefab in the scene.</summary>
    protected T Creature<T>(string prefab, Character.Faction faction = Character.Faction.ForestMonsters) where T : Character
    {
        var creature = new GameObject(prefab).AddComponent<T>();
        creature.m_faction = faction;
        // Every creature gets a MonsterAI, which the guardian tests read.
        creature.gameObject.AddComponent<MonsterAI>();
        Scene.m_prefabs.Add(creature.gameObject);
        return creature;
    }

    protected static T Spawn<T>(T prefab, Vector3 position) where T : Character =>
        UnityEngine.Object.Instantiate(prefab.gameObject, position, Quaternion.identity).GetComponent<T>();

    protected static HitData Hit(float physical, Character attacker) => new() { m_physical = physical, m_attacker = attacker };

    protected StationExtension Extension(string name)
    {
        var extension = new GameObject(name).AddComponent<StationExtension>();
        // Every extension belongs to the workbench, and each one counts toward its level in the
        // crafting-limit tests.
        extension.m_craftingStation = Workbench;
        extension.gameObject.AddComponent<Piece>().m_name = "$piece_" + name;
        Scene.m_prefabs.Add(extension.gameObject);
        return extension;
    }

    protected static float Xp(ItemDrop.ItemData item) => Experience.GetExperience(item);
}
