using HarmonyLib;
using ValheimMods.Shared;

namespace UtilityBelt;

// Appends the belt's tiers, and which of them are wanted, to its tooltip.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[]
{
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)
})]
internal static class Tooltip
{
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        if (!Belt.IsBelt(item)) return;

        // The prefab's own item stands in for the belt being upgraded while there is one.
        var belt = Belt.Prefab && item == Belt.Prefab.m_itemData && Belt.IsBelt(UpgradeContext.Item)
            ? UpgradeContext.Item
            : item;

        __result += Settings.Rules.Describe(Belt.Owned(belt), Settings.Wanted);
    }

    private static System.Exception Finalizer(System.Exception __exception) =>
        PatchGuard.Contain(__exception, "the belt's tooltip");
}
