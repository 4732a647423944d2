/*
 * Sets up the mod when the game loads it. Awake binds the shared config entries that the other
 * classes read through these static fields, lets those classes bind their own sections, then
 * applies each patch group to one Harmony instance, one after another. A group that fails is
 * logged and stays off while the rest still load. Only some results are kept: the tier and
 * carry-over results set static switches, and the forge result decides whether the forge panel and
 * Guardians groups are tried at all. OnDestroy removes every patch made under this plugin's id.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace EquipmentExperience
{
    [BepInPlugin( PluginGuid, PluginName, PluginVersion )]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Doubles as the Harmony instance id, so UnpatchAll in OnDestroy removes only this
        /// plugin's patches.
        /// </summary>
        public const string PluginGuid = "jalredor.equipmentexperience";
        public const string PluginName = "Equipment Experience";
        /// <summary>
        /// PluginInfo.Version reads this value, so the version is kept in one place.
        /// </summary>
        public const string PluginVersion = "1.0.1";

        public static ConfigEntry<float> ExperienceRate;
        public static ConfigEntry<float> WeaponExperienceRate;
        public static ConfigEntry<float> ShieldExperienceRate;
        public static ConfigEntry<float> ParryExperienceMultiplier;
        public static ConfigEntry<float> ArmorExperiencePerMaxHealth;
        public static ConfigEntry<float> ArmorShareOfBlockExperience;
        public static ConfigEntry<float> ShieldStaffExperiencePerShield;

        public static ConfigEntry<float> BaseExperience;
        public static ConfigEntry<float> ExperienceGrowth;
        public static ConfigEntry<bool> NotifyWhenReady;

        public static ManualLogSource Log;
        public static Plugin Instance;
        private Harmony _harmony;

        private void Awake()
        {
            // Set before anything else because Guard and PatchGroup write their errors through
            // Plugin.Log, and it stays null until this line.
            Log = Logger;
            Instance = this;

            ExperienceRate = Config.Bind( "Experience", "ExperienceRate", 1f, new ConfigDescription(
                "Global multiplier applied to all experience gained by items.",
                new AcceptableValueRange<float>( 0f, 100f ) ) );
            WeaponExperienceRate = Config.Bind( "Experience", "WeaponExperienceRate", 1f, new ConfigDescription(
                "Experience a weapon or tool gains per point of skill experience it earns you " +
                "(i.e. every hit that would raise your weapon/tool skill).",
                new AcceptableValueRange<float>( 0f, 100f ) ) );
            ShieldExperienceRate = Config.Bind( "Experience", "ShieldExperienceRate", 2f, new ConfigDescription(
                "Experience the blocking item (shield, or weapon if no shield) gains per block.",
                new AcceptableValueRange<float>( 0f, 100f ) ) );
            // The range starts at 1 so a parry never earns less than a plain block.
            ParryExperienceMultiplier = Config.Bind( "Experience", "ParryExperienceMultiplier", 2f,
                new ConfigDescription(
                    "Multiplier on the blocking item's experience for a parry (perfect block).",
                    new AcceptableValueRange<float>( 1f, 100f ) ) );
            // By this description, with 100 max health a 25 damage hit gives each armor piece 12 ×
            // 0.25 = 3 experience, and a 150 damage hit is capped at 12.
            ArmorExperiencePerMaxHealth = Config.Bind( "Experience", "ArmorExperiencePerMaxHealth", 12f,
                new ConfigDescription(
                    "Experience each equipped armor piece gains from a hit by an attacker that deals your " +
                    "full max health in damage; smaller hits give a proportional share (a hit for 25% of your " +
                    "health gives a quarter). Damage is measured after any block but before armor, and capped " +
                    "at your max health. Scaling by max health keeps armor leveling at a similar pace in every biome.",
                    new AcceptableValueRange<float>( 0f, 1000f ) ) );
            ArmorShareOfBlockExperience = Config.Bind( "Experience", "ArmorShareOfBlockExperience", 0.5f,
                new ConfigDescription(
                    "Fraction of a block's experience (before the parry bonus) that each equipped armor piece " +
                    "also gains.",
                    new AcceptableValueRange<float>( 0f, 10f ) ) );
            ShieldStaffExperiencePerShield = Config.Bind( "Experience", "ShieldStaffExperiencePerShield", 1f,
                new ConfigDescription(
                    "Experience the staff that cast a protective bubble gains when the bubble absorbs its full " +
                    "capacity, times the bubble's skill factor; each hit gives the share of the capacity it absorbed.",
                    new AcceptableValueRange<float>( 0f, 100f ) ) );
            // By this and the growth description, the first forge level needs 500 and the next 500
            // × 1.5 = 750.
            BaseExperience = Config.Bind( "Leveling", "BaseExperience", 500f,
                new ConfigDescription(
                    "Experience needed to fill the bar for the first Forge of Potential upgrade (an item at its " +
                    "maximum crafting level).",
                    new AcceptableValueRange<float>( 1f, 1000000f ) ) );
            ExperienceGrowth = Config.Bind( "Leveling", "ExperienceGrowth", 1.5f, new ConfigDescription(
                "Multiplier applied to the required experience for each further forge level.",
                new AcceptableValueRange<float>( 1f, 10f ) ) );

            NotifyWhenReady = Config.Bind( "General", "NotifyWhenReady", true,
                "Show a message when an item's experience bar becomes full." );

            // These bindings come before any patching because the patched code reads their
            // entries; Tiers.Overrides, for one, reads its config value on every enemy lookup.
            Guardians.BindConfig(Config);
            Tiers.BindConfig( Config );
            ItemMultipliers.BindConfig( Config );
            CastAdrenaline.BindConfig( Config );

            _harmony = new Harmony( PluginGuid );

            // Each feature is patched as a unit: if any of its patches fails to apply, it's skipped
            // and explained instead of half-applied (which throws and halts patching entirely).
            Tiers.SetAvailable( Tiers.Group().Apply( _harmony ) );
            // Experience.GainBeforeMaxLevel is set from whether the carry-over patch applied, so
            // items only gain experience before max crafting level when that patch is active.
            Experience.GainBeforeMaxLevel = CraftingUpgradeCarryOverPatch.Group().Apply( _harmony );
            // The results from here on are not kept, because Apply already logs why a group was
            // disabled.
            WeaponExperiencePatch.Group().Apply( _harmony );
            ArmorExperiencePatch.Group().Apply( _harmony );
            SummonExperiencePatch.Group().Apply( _harmony );
            ProtectionExperiencePatch.Group().Apply( _harmony );
            RetaliationExperiencePatch.Group().Apply( _harmony );
            CastAdrenaline.Group().Apply( _harmony );
            TooltipPatch.Group().Apply( _harmony );
            // The forge panel and Guardians groups are only applied once the forge upgrade patch
            // is in, so they are never active without it.
            if ( ForgeUpgradePatch.Group().Apply( _harmony ) )
            {
                ForgePanelPatch.Group().Apply( _harmony );
                Guardians.SetAvailable(Guardians.Requirements().Apply(_harmony));
            }
            else
            {
                Log.LogError( "The Forge of Potential is using the vanilla random upgrade mechanic." );
            }
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that threw before the Harmony instance was created.
            _harmony?.UnpatchAll( PluginGuid );
        }
    }
}
