using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace EquipmentExperience
    {
    /// <summary>
    ///     Validates a set of planned Harmony patches against the installed game before applying.
    ///     <para>
    ///     Game updates rename fields and methods far more often than they change behavior, and a
    ///     failed patch makes Harmony throw while it's half-applied, at which point the rest of the
    ///     mod is dead until the mod is updated. Rather than crashing at startup, each feature is
    ///     checked as a unit: if anything it needs is missing, it logs what's missing and stays off,
    ///     and the rest of the mod keeps working.
    ///     </para>
    /// </summary>
    public sealed class PatchGroup
        {
        /// <summary>
        /// Group name, used as the prefix of every log line this group writes.
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// Everything the installed game lacks; any entry here keeps Apply from patching anything
        /// at all.
        /// </summary>
        private readonly List<string> _missing = new();

        /// <summary>
        /// Patches validated so far, applied in insertion order by Apply.
        /// </summary>
        private readonly List<(MethodBase Target, MethodInfo Method, HarmonyPatchType Type)> _patches = new();

        public PatchGroup( string name ) => _name = name;

        public string Name => _name;
        public IReadOnlyList<string> Missing => _missing;

        /// <summary>
        /// Lets a group's requirements be written inline in a fluent chain; the callback must
        /// return the group it was handed.
        /// </summary>
        public PatchGroup With( Func<PatchGroup, PatchGroup> requirements ) => requirements( this );

        public PatchGroup RequireField( Type type, string name )
            {
            if ( AccessTools.Field( type, name ) is null )
                _missing.Add( $"field {type.Name}.{name}" );
            return this;
            }

        public PatchGroup RequireMethod( Type type, string name, params Type[] args )
            {
            // An empty argument list is passed as null so AccessTools matches by name alone, which
            // is ambiguous if the method is overloaded.
            if ( AccessTools.Method( type, name, args.Length == 0 ? null : args ) is null )
                _missing.Add( $"method {type.Name}.{name}" );
            return this;
            }

        public PatchGroup Patch( Type patchClass, Type type, string method, Type[] args, HarmonyPatchType kind,
            string patchMethod = null )
            {
            // Without a name, the patch method is the one named after its kind (Prefix, Postfix, ...).
            patchMethod ??= kind.ToString();
            // The target is looked up with its exact argument types, so a changed signature counts
            // as missing rather than patching some other overload.
            var target = AccessTools.Method( type, method, args );
            if ( target is null )
                {
                _missing.Add(
                    $"patch target {type.Name}.{method}({string.Join( ", ", Array.ConvertAll( args, a => a.Name ) )})" );
                return this;
                }

            // A missing patch method is a fault in this mod, not a game change, so it throws
            // instead of being logged as missing.
            var patch = AccessTools.Method( patchClass, patchMethod ) ??
                        throw new MissingMethodException( patchClass.Name, patchMethod );
            var targetParameters = target.GetParameters();
            foreach ( var parameter in patch.GetParameters() )
            {
                // Injected parameters (__instance, __result, ...) aren't matched to the target by
                // name; only the others can have been renamed by a game update.
                if ( parameter.Name.StartsWith( "__", StringComparison.Ordinal ) )
                    continue;
                // A non-injected parameter with no same-named parameter on the target is recorded
                // as missing, but the patch is still queued; Apply refuses the whole group because
                // of it.
                if ( Array.TrueForAll( targetParameters, p => p.Name != parameter.Name ) )
                    _missing.Add( $"parameter '{parameter.Name}' of {type.Name}.{method}" );
            }

            _patches.Add( (target, patch, kind) );
            return this;
            }

        public bool Apply( Harmony harmony )
            {
            // Nothing is patched once a single requirement is missing, so a feature is never
            // partly on.
            if ( _missing.Count > 0 )
                {
                Plugin.Log.LogError( $"{_name}: disabled, game version {Version.GetVersionString( false )} is missing: " +
                                     string.Join( "; ", _missing ) );
                return false;
                }

            // Only the patches that succeeded are tracked, so a failure can roll back exactly
            // those.
            var applied = new List<(MethodBase, MethodInfo)>();
            try
            {
                foreach ( var (target, method, type) in _patches )
                {
                    var harmonyMethod = new HarmonyMethod( method );
                    harmony.Patch( target,
                        prefix: type == HarmonyPatchType.Prefix ? harmonyMethod : null,
                        postfix: type == HarmonyPatchType.Postfix ? harmonyMethod : null,
                        finalizer: type == HarmonyPatchType.Finalizer ? harmonyMethod : null );
                    applied.Add( (target, method) );
                }
            }
            catch ( Exception e )
            {
                // Undoes this group's earlier patches in the same call, leaving the feature fully
                // off rather than half-applied.
                foreach ( var (appliedTarget, appliedMethod) in applied )
                    harmony.Unpatch( appliedTarget, appliedMethod );
                Plugin.Log.LogError( $"{_name}: disabled, patching failed on game version {Version.GetVersionString( false )}.\n{e}" );
                return false;
            }

            return true;
            }
        }
    }
