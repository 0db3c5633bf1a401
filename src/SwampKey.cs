using HarmonyLib;

namespace UtilityBelt;

// Only doors that want the tier's key item are opened by the belt.
[HarmonyPatch(typeof(Door), nameof(Door.HaveKey))]
internal static class SwampKey
{
    private static void Postfix(Door __instance, Humanoid player, ref bool __result)
    {
        // A result that is already true is kept, and doors with no key item or a different one are
        // left alone.
        if (__result || !__instance.m_keyItem || __instance.m_keyItem.gameObject.name != Tiers.UpgradeItem(Tier.SwampKey)) return;

        if (Belt.HasActive(player, Tier.SwampKey)) __result = true;
    }
}
