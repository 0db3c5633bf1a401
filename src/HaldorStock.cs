/*
 * Inserts the belt right after the megingjord's entry, reusing one trade entry whose price is
 * refreshed from settings on every call. Nothing is added if the megingjord isn't listed or the
 * belt wasn't created.
 */
using System.Collections.Generic;
using HarmonyLib;
using ValheimMods.Shared;

namespace UtilityBelt;

// Lists the belt right after the megingjord wherever a trader sells that.
[HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
internal static class HaldorStock
{
    private const string Megingjord = "BeltStrength";

    private static Trader.TradeItem s_belt;

    private static void Postfix(List<Trader.TradeItem> __result)
    {
        var index = __result.FindIndex(t => t.m_prefab && t.m_prefab.name == Megingjord);
        if (index < 0 || !Belt.Prefab) return;

        var megingjord = __result[index];

        s_belt ??= new Trader.TradeItem
        {
            m_prefab = Belt.Prefab,
            m_stack = 1,
            m_name = "",
            m_tooltip = "",
            // The megingjord's own buy effects, carried over.
            m_buyPlayerEffects = megingjord.m_buyPlayerEffects ?? new EffectList(),
            m_levelUpEffect = megingjord.m_levelUpEffect
        };

        s_belt.m_price = Settings.Price.Value;

        // The reused entry may already be in the list, so it is inserted only once.
        if (!__result.Contains(s_belt)) __result.Insert(index + 1, s_belt);
    }

    private static System.Exception Finalizer(System.Exception __exception) =>
        PatchGuard.Contain(__exception, "Haldor's belt listing");
}
