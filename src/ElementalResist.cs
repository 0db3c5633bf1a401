using HarmonyLib;
using ValheimMods.Shared;

namespace UtilityBelt;

// While the tier is active on the worn belt, the tier item's damage modifiers are applied on top
// of the armour's.
[HarmonyPatch(typeof(Player), nameof(Player.ApplyArmorDamageMods))]
internal static class FrostResistance
{
    /// <summary>
    /// The tier item's modifiers are merged into the armour's through the ref parameter.
    /// </summary>
    private static void Postfix(Player __instance, ref HitData.DamageModifiers mods)
    {
        if (!Belt.HasActive(__instance, Tier.FrostResist)) return;

        // When the item's data can't be found, no modifier is added.
        var shared = Belt.SharedOf(Tiers.UpgradeItem(Tier.FrostResist));
        if (shared != null) mods.Apply(shared.m_damageModifiers);
    }

    private static System.Exception Finalizer(System.Exception __exception) =>
        PatchGuard.Contain(__exception, "the belt's frost resistance");
}
