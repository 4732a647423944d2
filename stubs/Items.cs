// Stand-in for the game's item, recipe and crafting classes (the game's own assembly): only the
// members the plugin uses, public as in the publicized assembly the plugin is built against, doing
// plain work. Not the game itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public float m_durability = 100f;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icon;

        /// <summary>The item's base tooltip: its name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel,
            int stackOverride = -1, bool extended = false) => item.m_shared.m_name;

        public class SharedData
        {
            public string m_name = "";
            public int m_maxQuality = 1;
            public float m_upgradeChance;
            public Skills.SkillType m_skillType;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public Sprite m_icon;
        }
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y) =>
        m_inventory.FirstOrDefault(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<Recipe> m_recipes = new List<Recipe>();

    public void Awake() => instance = this;
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>Each quality above the first needs one more station level.</summary>
    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + quality - 1;

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";

    public class Requirement
    {
        public ItemDrop m_resItem;
        public bool m_upgraderResource;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public bool m_stack;
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

public class InventoryGui : MonoBehaviour
{
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public RecipeDataPair m_selectedRecipe;
    public Text m_itemCraftType;
    public Button m_craftButton;

    public struct RecipeDataPair
    {
        public Recipe Recipe;
        public ItemDrop.ItemData ItemData;
    }

    /// <summary>
    /// Upgrades m_craftUpgradeItem: a copy one quality higher, without its custom data, takes its
    /// place. At an upgrader it fails when the roll falls below the chance the player's
    /// GetItemUpgradeChance gives, so a chance of 0 always succeeds.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        ItemDrop.ItemData item = m_craftUpgradeItem;
        if (m_craftRecipe == null || item == null)
            return;
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station != null && station.m_upgrader && UnityEngine.Random.value < player.GetItemUpgradeChance(item.m_quality))
        {
            player.Message(MessageHud.MessageType.Center, "The upgrade failed");
            return;
        }
        List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
        ItemDrop.ItemData upgraded = item.Clone();
        upgraded.m_quality++;
        upgraded.m_customData = new Dictionary<string, string>();
        items[items.IndexOf(item)] = upgraded;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        m_itemCraftType.text = m_selectedRecipe.ItemData != null
            ? "Upgrade to quality " + (m_selectedRecipe.ItemData.m_quality + 1)
            : "Craft";
        m_craftButton.interactable = true;
    }
}
