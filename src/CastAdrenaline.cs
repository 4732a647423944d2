using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace EquipmentExperience
{
    // Sets how much adrenaline each attack with a listed item gives, in place of the vanilla amount.
    // Items that aren't listed are untouched.
    public static class CastAdrenaline
    {
        private const string Name = "Adrenaline per cast";

        /// <summary>
        /// Null until BindConfig runs, and until then Prefix changes nothing.
        /// </summary>
        private static PrefabValues _values;

        public static void BindConfig(ConfigFile config)
        {
            _values = new PrefabValues(config.Bind("Adrenaline", "ItemAdrenalinePerCast", "StaffThunderBlood:3",
                "Comma-separated Prefab:adrenaline entries setting how much adrenaline each attack with the item gives when it's used, replacing the vanilla amount (e.g. StaffThunderBlood:3 gives Lightning Strike 3 per cast, like the Staff of Embers; vanilla gives it none). Use the item's prefab name, as used by the spawn command. Leave empty for vanilla."));
        }

        // Attack.Start takes the attacker's rigidbody. Its type is read from the field, and the patch
        // is left out when the field can't be found.
        private static readonly Type RigidbodyType = AccessTools.Field(typeof(Attack), "m_body")?.FieldType;

        public static PatchGroup Group()
        {
            // These must match Attack.Start's parameters in order and type.
            var startParameters = new[]
                { typeof(Humanoid), RigidbodyType, typeof(ZSyncAnimation), typeof(CharacterAnimEvent), typeof(VisEquipment), typeof(ItemDrop.ItemData), typeof(Attack), typeof(float), typeof(float) };

            var group = new PatchGroup(Name)
                .RequireField(typeof(Attack), "m_body")
                .RequireField(typeof(Attack), "m_attackUseAdrenaline")
                .RequireField(typeof(ItemDrop.ItemData), "m_dropPrefab");
            // Without the rigidbody type the signature can't be built, so only the requirements
            // are returned and no patch is added.
            return RigidbodyType == null
                ? group
                : group.Patch(typeof(CastAdrenaline), typeof(Attack), "Start", startParameters, HarmonyPatchType.Prefix, nameof(Prefix));
        }

        private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
        {
            try
            {
                // Only players are affected. Other attackers keep the value they already have.
                if (character is Player && _values != null &&
                    _values.TryGet(weapon, out float adrenaline))
                {
                    // Written in the prefix so that Start reads the configured value.
                    __instance.m_attackUseAdrenaline = adrenaline;
                }
            }
            catch (Exception exception)
            {
                Guard.Report(Name, exception);
            }
        }
    }
}
