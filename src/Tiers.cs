using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EquipmentExperience
    {
    /// <summary>
    ///     Biome tiers for the Forge of Potential: an item's tier comes from its own biome-specific
    ///     crafting idol, and enemies (roughly) come from the biome they're in.
    /// </summary>
    public static class Tiers
        {
        /// <summary>
        /// Marks an unknown tier; any comparison involving it gives a multiplier of 1.
        /// </summary>
        public const int Unknown = -1;

        // An item's biome tier is the number in the name of the upgrader idol its recipe requires.
        private static readonly Regex IdolPrefab = new(@"^Upgrader(\d+)");

        /// <summary>
        ///     Tiers for enemies whose faction alone is decisive, checked before the biome at the
        ///     enemy's position.
        /// </summary>
        private static readonly Dictionary<string, int> FactionTiers = new()
            {
            ["MountainMonsters"] = 3,
            ["PlainsMonsters"] = 4,
            ["MistlandsMonsters"] = 5,
            ["Demon"] = 6,
            ["DeepNorth"] = 7,
            };

        private static ConfigEntry<float> _lowerTierMultiplier;
        private static ConfigEntry<float> _higherTierMultiplier;
        private static ConfigEntry<string> _enemyTierOverrides;
        private static string _parsedOverridesSource;
        private static Dictionary<string, int> _parsedOverrides = new();
        /// <summary>
        /// The highest enemy tier noted during frame _targetFrame; it is valid only while that
        /// frame is current.
        /// </summary>
        private static int _targetTier = Unknown;
        private static int _targetFrame = -1;

        /// <summary>
        ///     Whether tier tracking is available at all; the tier multiplier reads 1 (tiers off) otherwise.
        /// </summary>
        private static bool _available;

        public static void BindConfig( ConfigFile config )
            {
            _lowerTierMultiplier = config.Bind( "Tiers", "LowerTierMultiplier", 0.8f, new ConfigDescription(
                "Experience multiplier for each biome the enemy is below the item's tier " +
                "(0.8 = a Plains weapon earns 0.8^4 = 41% against Meadows enemies).",
                new AcceptableValueRange<float>( 0f, 1f ) ) );
            _higherTierMultiplier = config.Bind( "Tiers", "HigherTierMultiplier", 1.2f, new ConfigDescription(
                "Experience multiplier for each biome the enemy is above the item's tier.",
                new AcceptableValueRange<float>( 1f, 3f ) ) );
            _enemyTierOverrides = config.Bind( "Tiers", "EnemyTierOverrides", "Surtling:2, GoblinDeepNorth:7",
                "Comma-separated Prefab:tier entries for creatures whose tier isn't the biome they're " +
                "in or their faction's home. Tiers: 0 Meadows, 1 Black Forest, 2 Swamp, 3 Mountains, " +
                "4 Plains, 5 Mistlands, 6 Ashlands, 7 Deep North." );
            }

        public static PatchGroup Group()
            {
            return new PatchGroup( "Enemy tier tracking" )
                // Everything behind this is optional: with it off, EnemyTier returns Unknown and
                // the tier multiplier is always 1.
                .RequireField( typeof(Character), "m_faction" )
                .RequireMethod( typeof(WorldGenerator), "GetBiome", new[] { typeof(Vector3) } )
                .Patch( typeof(Tiers), typeof(Character), "Damage", new[] { typeof(HitData) },
                    HarmonyPatchType.Prefix, nameof(DamagePrefix) )
                // BlockAttack's attacker parameter may be null.
                .Patch( typeof(Tiers), typeof(Humanoid), "BlockAttack",
                    new[] { typeof(HitData), typeof(Character) }, HarmonyPatchType.Prefix,
                    nameof(BlockAttackPrefix) );
            }

        /// <summary>
        ///     Turns tier tracking on or off. Where it is off, EnemyTier returns Unknown, so the tier
        ///     multiplier is always 1.
        /// </summary>
        public static void SetAvailable( bool available ) => _available = available;

        /// <summary>
        ///     The experience multiplier for an enemy of the given tier: lower-tier enemies count
        ///     for less, higher-tier for more, and untiered enemies count the same.
        /// </summary>
        public static float Multiplier( ItemDrop.ItemData item, int enemyTier )
            {
            // When tracking is off, the item is treated as untiered, so the result is always 1.
            var itemTier = _available ? ItemTier( item ) : Unknown;
            if ( itemTier == Unknown || enemyTier == Unknown )
                return 1;
            // Example with both multipliers at their defaults: a tier-4 item against a tier-0
            // enemy gives 0.8^4 ≈ 0.41, and against a tier-6 enemy gives 1.2^2 = 1.44.
            var difference = enemyTier - itemTier;
            return difference >= 0
                ? Mathf.Pow( _higherTierMultiplier.Value, difference )
                : Mathf.Pow( _lowerTierMultiplier.Value, -difference );
            }

        /// <summary>
        ///     The biome tier of a recipe's idol, or Unknown if the idol isn't a biome idol.
        /// </summary>
        public static int IdolTier( Recipe recipe )
            {
            foreach ( var requirement in recipe.m_resources )
            {
                // Only the first upgrader resource decides the tier; the loop returns on it
                // whether or not its name matches.
                if ( !requirement.m_upgraderResource || requirement.m_resItem == null )
                    continue;
                var match =
                    IdolPrefab.Match( requirement.m_resItem.gameObject.name );
                return match.Success ? int.Parse( match.Groups[1].Value, CultureInfo.InvariantCulture ) : Unknown;
            }

            return Unknown;
            }
        public static int ItemTier( ItemDrop.ItemData item )
            {
            var recipe = Experience.GetForgeRecipe( item );
            return recipe != null ? IdolTier( recipe ) : Unknown;
            }

        public static int EnemyTier( Character enemy )
            {
            if ( !_available || enemy == null )
                return Unknown;
            // Overrides are checked first, so the config can replace both faction and biome tiers.
            if ( Overrides().TryGetValue( PrefabName( enemy.gameObject ), out var tierOverride ) )
                return tierOverride;
            if ( FactionTiers.TryGetValue( enemy.m_faction.ToString(), out var tier ) )
                return tier;
            return LocationTier( enemy.transform.position );
            }

        public static int LocationTier( Vector3 position )
            {
            if ( !_available || WorldGenerator.instance == null )
                return Unknown;
            return WorldGenerator.instance.GetBiome( position ) switch
            {
                Heightmap.Biome.Meadows => 0,
                Heightmap.Biome.BlackForest => 1,
                Heightmap.Biome.Swamp => 2,
                Heightmap.Biome.Mountain => 3,
                Heightmap.Biome.Plains => 4,
                Heightmap.Biome.Mistlands => 5,
                Heightmap.Biome.AshLands => 6,
                Heightmap.Biome.DeepNorth => 7,
                _ => Unknown
            };
            }

        /// <summary>
        ///     The tier of the enemy hit or blocked this frame, or else of the biome at the player's
        ///     position; clears the noted target.</summary>
        public static int TakeTargetTier( Vector3 playerPosition )
            {
            // A noted tier from an earlier frame is stale and falls back to the biome at the
            // player's position.
            var tier = _targetFrame == Time.frameCount && _targetTier != Unknown ? _targetTier :
                LocationTier( playerPosition );
            // Reading the tier clears it, so a later gain in the same frame falls back to the
            // location unless a new target is noted.
            _targetTier = Unknown;
            _targetFrame = -1;
            return tier;
            }

        private static void DamagePrefix( Character __instance, HitData hit )
            {
            try
            {
                var player = Player.m_localPlayer;
                // Only damage the local player deals to someone else is noted; other hits must not
                // affect the tier.
                if ( player != null && __instance != player && hit.GetAttacker() == player )
                    NoteTarget( EnemyTier( __instance ) );
            }
            catch ( Exception e )
            {
                Guard.Report( "Enemy tier tracking", e );
            }
            }

        private static void BlockAttackPrefix( Humanoid __instance, Character attacker )
            {
            try
            {
                if ( __instance == Player.m_localPlayer && attacker != null )
                    NoteTarget( EnemyTier( attacker ) );
            }
            catch ( Exception e )
            {
                Guard.Report( "Enemy tier tracking", e );
            }
            }

        private static void NoteTarget( int tier )
            {
            // The first note in a new frame discards the previous frame's value before taking the
            // maximum.
            if ( _targetFrame != Time.frameCount )
            {
                _targetFrame = Time.frameCount;
                _targetTier = Unknown;
            }

            // If several enemies are hit in one frame, the highest tier wins.
            _targetTier = Math.Max( _targetTier, tier );
            }

        /// <summary>
        ///     The tier overrides parsed from config, re-read whenever the config changes.
        /// </summary>
        private static Dictionary<string, int> Overrides()
            {
            var source = _enemyTierOverrides.Value;
            // Re-parses only when the config string changes, which keeps per-hit lookups cheap.
            if ( source == _parsedOverridesSource )
                return _parsedOverrides;
            var parsed = new Dictionary<string, int>();
            foreach ( var entry in source.Split( ',' ) )
            {
                var parts = entry.Trim().Split( ':' );
                // On a duplicate prefab, the later entry wins. Blank entries, such as those left
                // by a trailing comma, are skipped without a warning.
                if ( parts.Length == 2 && parts[0].Length > 0 &&
                     int.TryParse( parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var tier ) )
                    parsed[parts[0]] = tier;
                else if ( entry.Trim().Length > 0 )
                    Plugin.Log.LogWarning( $"EnemyTierOverrides: can't parse '{entry.Trim()}', expected Prefab:tier." );
            }

            // The source is recorded even when some entries failed to parse, so the same warning
            // is not repeated on every hit.
            _parsedOverridesSource = source;
            _parsedOverrides = parsed;
            return parsed;
            }

        public static string PrefabName( GameObject go )
            {
            var name = go.name;
            var clone = name.IndexOf( "(Clone)", StringComparison.Ordinal );
            // Spawned instances carry a "(Clone)" suffix; stripping it lets override keys use the
            // plain prefab name.
            return clone < 0 ? name : name.Substring( 0, clone ).TrimEnd();
            }
        }
    }
