// Stand-in for the game's world, scene, text and messaging classes (the game's own assembly): only
// the members the plugin uses, public as in the publicized assembly the plugin is built against. The
// world is plain: biomes in rings around the centre, ground rising gently from the water's edge. Not
// the game itself.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    public void Awake() => instance = this;

    /// <summary>Solid ground everywhere, two metres above the water at the centre, rising a metre every 100.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = m_waterLevel + 2f + new Vector2(p.x, p.z).magnitude / 100f;
        return true;
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    private static readonly Heightmap.Biome[] Rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };

    /// <summary>The biome of the 1000-metre ring around the world's centre that holds the point.</summary>
    public Heightmap.Biome GetBiome(Vector3 point) =>
        Rings[System.Math.Min(Rings.Length - 1, (int)(new Vector2(point.x, point.z).magnitude / 1000f))];
}

public class Heightmap
{
    public enum Biome
    {
        None,
        Meadows,
        Swamp,
        Mountain,
        BlackForest,
        Plains,
        AshLands,
        DeepNorth,
        Ocean,
        Mistlands,
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    /// <summary>Item names here are plain text already.</summary>
    public string Localize(string text) => text;
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

public static class Version
{
    public static string GetVersionString(bool includeMergeInfo = false) => "0.0.0 (stand-in)";
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and machines (FNV-1a over the characters).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}
