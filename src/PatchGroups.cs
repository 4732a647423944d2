namespace EquipmentExperience;

/// <summary>
///     The intercepted methods the mod depends on. Keeping them declared in one place is what lets
///     <see cref="PatchGroup" /> turn a game update into "feature X is disabled" instead of a
///     crash: each patch class only defines what the mod <i>does</i>, never what it <i>needs</i>.
/// </summary>
public static class PatchGroups
{
    /// <summary>
    ///     Every validatable group.
    /// </summary>
    public static PatchGroup[] All() =>
    [
        Tiers.Group(),
        CraftingUpgradeCarryOverPatch.Group(),
        WeaponExperiencePatch.Group(),
        ArmorExperiencePatch.Group(),
        SummonExperiencePatch.Group(),
        ProtectionExperiencePatch.Group(),
        RetaliationExperiencePatch.Group(),
        CastAdrenaline.Group(),
        TooltipPatch.Group(),
        ForgeUpgradePatch.Group(),
        ForgePanelPatch.Group(),
        Guardians.Requirements()
    ];
}
