using System;
using System.Collections.Generic;

namespace EquipmentExperience;

/// <summary>
///     Last-resort protection around <i>Harmony</i> patches for when the game changes under us.
///     The main feature simply stops running when the game changes (see <see cref="PatchGroup" />),
///     so these are just defense in depth: a crash inside a per-hit handler or the menu panel would
///     otherwise lock the mod (or the menu) out until the player updates.
/// </summary>
public static class Guard
{
    /// <summary>
    ///     The first failure of each patch. If a patch throws once it will throw many times a frame
    ///     (every attack, every menu refresh), and spamming that would bury the original exception.
    /// </summary>
    private static readonly HashSet<string> Reported = new();

    /// <summary>
    /// Only the first failure from each location is logged; later ones are dropped silently,
    /// because the set is never cleared.
    /// </summary>
    public static void Report( string where, Exception e )
    {
        // HashSet.Add returns false for a location that is already present, so this is the
        // suppression test.
        if ( !Reported.Add( where ) )
            return;
        Plugin.Log.LogError( $"{where} failed (further errors from it are suppressed), " +
                             $"game version {Version.GetVersionString( false )}.\n{e}" );
    }
}
