using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace EquipmentExperience
{
    // A number per item, read from a setting of comma-separated Prefab:value entries and looked up by
    // the item's prefab name.
    public sealed class PrefabValues
    {
        private readonly ConfigEntry<string> _setting;
        private string _parsedSource;
        private Dictionary<string, float> _parsed = new Dictionary<string, float>();

        public PrefabValues(ConfigEntry<string> setting)
        {
            _setting = setting;
        }

        public bool TryGet(ItemDrop.ItemData item, out float value)
        {
            value = 0f;
            GameObject prefab = item?.m_dropPrefab;
            return prefab != null && Values().TryGetValue(prefab.name, out value);
        }

        // Re-parsed only when the setting changes, so a bad entry is warned about once.
        private Dictionary<string, float> Values()
        {
            string source = _setting.Value;
            if (source == _parsedSource) return _parsed;

            var parsed = new Dictionary<string, float>();
            foreach (string entry in source.Split(','))
            {
                string[] parts = entry.Trim().Split(':');
                if (parts.Length == 2 && parts[0].Length > 0 &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    parsed[parts[0]] = value;
                else if (entry.Trim().Length > 0)
                    Plugin.Log.LogWarning($"{_setting.Definition.Key}: can't parse '{entry.Trim()}', expected Prefab:value.");
            }

            _parsedSource = source;
            _parsed = parsed;
            return parsed;
        }
    }
}
