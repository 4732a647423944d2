using System;
using System.Collections.Generic;
using UnityEngine;

namespace EquipmentExperience
{
    // The highest quality an item may be crafted or upgraded to, limited by how far the station that
    // makes it has been extended.
    //
    // Everything derived from the recipes and the station scene is kept until that data changes, so
    // the result is worked out once per item rather than on every call.
    public static class CraftingLevel
    {
        private const string Name = "Max crafting level";

        /// <summary>
        /// Item levels are keyed by shared item name, and station levels by the station's m_name.
        /// </summary>
        private static readonly Dictionary<string, int> ItemLevels = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> StationLevels = new Dictionary<string, int>();

        private static ObjectDB _cachedDb;
        private static int _cachedRecipeCount;
        private static ZNetScene _cachedScene;
        private static int _cachedPrefabCount;

        public static PatchGroup Require(PatchGroup group)
        {
            return group
                .RequireField(typeof(Recipe), "m_craftingStation")
                .RequireMethod(typeof(Recipe), "GetRequiredStationLevel", typeof(int))
                .RequireMethod(typeof(Recipe), "GetRequiredStation", typeof(int))
                .RequireField(typeof(ZNetScene), "m_prefabs")
                .RequireField(typeof(StationExtension), "m_craftingStation")
                .RequireField(typeof(StationExtension), "m_stack");
        }

        public static int Max(ItemDrop.ItemData item)
        {
            // Read before the try so that a failure falls back to the item's uncapped max quality.
            int maxQuality = item.m_shared.m_maxQuality;
            try
            {
                return Compute(item, maxQuality);
            }
            catch (Exception exception)
            {
                Guard.Report(Name, exception);
                return maxQuality;
            }
        }

        private static int Compute(ItemDrop.ItemData item, int maxQuality)
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            // Items with at most one quality level are returned unchanged.
            if (db == null || scene == null || maxQuality <= 1) return maxQuality;

            // Station levels hang off the prefab list and item levels off both it and the recipes,
            // so a change to either rebuilds what depends on it.
            if (scene != _cachedScene || scene.m_prefabs.Count != _cachedPrefabCount)
            {
                RebuildStations(scene);
                ItemLevels.Clear();
            }

            if (db != _cachedDb || db.m_recipes.Count != _cachedRecipeCount)
            {
                ItemLevels.Clear();
                _cachedDb = db;
                _cachedRecipeCount = db.m_recipes.Count;
            }

            string itemName = item.m_shared.m_name;
            // Results are cached per item name until the recipes or the prefab list change.
            if (!ItemLevels.TryGetValue(itemName, out int cached))
            {
                cached = Reachable(db, itemName, maxQuality);
                ItemLevels[itemName] = cached;
            }

            return cached;
        }

        private static int Reachable(ObjectDB db, string itemName, int maxQuality)
        {
            Recipe craft = CraftingRecipe(db, itemName);
            CraftingStation requiredStation = craft != null ? craft.GetRequiredStation(maxQuality) : null;
            // With no crafting recipe, no required station, a station with no extensions, or a
            // stacking station (0), the item is left unlimited.
            if (requiredStation == null || !StationLevels.TryGetValue(requiredStation.m_name, out int reachableLevel) || reachableLevel <= 0)
                return maxQuality;

            int quality = maxQuality;
            while (quality > 1 && craft.GetRequiredStationLevel(quality) > reachableLevel) quality--;
            return quality;
        }

        // The first recipe for the item made at a station that isn't an upgrader.
        private static Recipe CraftingRecipe(ObjectDB db, string itemName)
        {
            // Only the first matching recipe is used. Recipes made at upgrader stations are
            // excluded.
            foreach (Recipe recipe in db.m_recipes)
                if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == itemName
                    && recipe.m_craftingStation != null && !recipe.m_craftingStation.m_upgrader)
                    return recipe;
            return null;
        }

        // A station's reachable level is one plus the number of distinct extensions that exist for
        // it. A station with stacking extensions gets 0, which leaves its items unlimited.
        private static void RebuildStations(ZNetScene scene)
        {
            StationLevels.Clear();

            var paths = new Dictionary<string, HashSet<string>>();
            var stacking = new HashSet<string>();

            foreach (GameObject prefab in scene.m_prefabs)
            {
                StationExtension extension = prefab != null ? prefab.GetComponent<StationExtension>() : null;
                if (extension == null || extension.m_craftingStation == null) continue;

                string station = extension.m_craftingStation.m_name;
                // One stacking extension is enough to mark the whole station as stacking.
                if (extension.m_stack) stacking.Add(station);

                if (!paths.TryGetValue(station, out HashSet<string> pieces))
                    paths[station] = pieces = new HashSet<string>();

                Piece piece = prefab.GetComponent<Piece>();
                // Extensions are counted by piece name, or by prefab name when the prefab has no
                // Piece, so duplicate prefabs of one piece count once.
                pieces.Add(piece != null ? piece.m_name : prefab.name);
            }

            foreach (KeyValuePair<string, HashSet<string>> path in paths)
                StationLevels[path.Key] = stacking.Contains(path.Key) ? 0 : 1 + path.Value.Count;

            _cachedScene = scene;
            _cachedPrefabCount = scene.m_prefabs.Count;
        }
    }
}
