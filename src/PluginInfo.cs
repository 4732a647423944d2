/*
 * Exposes the plugin version under a second name as a constant.
 */
namespace EquipmentExperience;

internal static class PluginInfo
{
    public const string Version = Plugin.PluginVersion;
}
