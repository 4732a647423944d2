/*
 * Reads per-item experience multipliers from the ItemExperienceMultipliers setting, which
 * BindConfig binds from the plugin's config, and For hands each item's multiplier to the code that
 * scales its award.
 */
using BepInEx.Configuration;

namespace EquipmentExperience
{
    // Scales the experience of listed items; items that aren't listed gain at 1.
    public static class ItemMultipliers
    {
        private static PrefabValues _values;

        public static void BindConfig(ConfigFile config)
        {
            _values = new PrefabValues(config.Bind("Experience", "ItemExperienceMultipliers", "",
                "Comma-separated Prefab:multiplier entries scaling the experience the item gains (e.g. SwordIron:2 doubles it). Use the item's prefab name, as used by the spawn command. Items not listed gain at 1."));
        }

        public static float For(ItemDrop.ItemData item)
        {
            // Before BindConfig has run, _values is null and the lookup is skipped, so every item
            // gets 1 instead of failing on the null.
            return _values != null && _values.TryGet(item, out float multiplier) ? multiplier : 1f;
        }
    }
}
