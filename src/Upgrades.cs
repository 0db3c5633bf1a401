/*
 * Makes the belt's single recipe act as a tiered upgrade. Requirement amounts and whether an
 * upgrade is allowed come from the rules for the belt's next tier, and the station level is fixed.
 * Game calls that get only a quality rely on UpgradeContext.Item, set by the UI patches, or on
 * Resolve's inventory search. DoCrafting's prefix builds the new tier data, and its postfix finds
 * the upgraded belt and stores it there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ValheimMods.Shared;

namespace UtilityBelt;

// The amount an upgrade costs comes from the rules for the belt's next tier.
[HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
internal static class RequirementAmount
{
    private static bool Prefix(Piece.Requirement __instance, int qualityLevel, ref int __result)
    {
        // Quality 1 and other recipes' requirements are left to the game.
        if (qualityLevel <= 1 || !Belt.IsBeltRequirement(__instance)) return true;

        // Upgrading to quality 3, for example, resolves a belt at quality 2.
        var next = UpgradeContext.NextTier(UpgradeContext.Resolve(qualityLevel));

        // Each item costs the rules' amount for the next tier; with no next tier or belt every
        // amount is 0.
        __result = next != null && __instance.m_resItem
            ? Settings.Rules.Amount(next.Value, __instance.m_resItem.gameObject.name)
            : 0;
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[]
{
    typeof(Recipe), typeof(bool), typeof(int), typeof(int)
})]
internal static class UpgradeAllowed
{
    private static bool Prefix(Recipe recipe, bool discover, int qualityLevel, ref bool __result)
    {
        if (discover || !Belt.IsBeltRecipe(recipe)) return true;

        // Only an upgrade of a belt with a tier left goes on to the game's item check; anything
        // else is refused.
        if (qualityLevel > 1 && UpgradeContext.NextTier(UpgradeContext.Resolve(qualityLevel)) != null) return true;

        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
internal static class StationLevel
{
    private static bool Prefix(Recipe __instance, ref int __result)
    {
        if (!Belt.IsBeltRecipe(__instance)) return true;

        // The quality being crafted is ignored, so every upgrade needs the same station level, at
        // least 1.
        __result = Math.Max(1, __instance.m_minStationLevel);
        return false;
    }
}

// A belt with no tier left is not listed; otherwise whether it can be upgraded is asked with the
// belt itself resolved.
[HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
internal static class UpgradeList
{
    private static bool Prefix(Player player, Recipe recipe, ItemDrop.ItemData item, ref bool canCraft)
    {
        if (item == null || !Belt.IsBeltRecipe(recipe)) return true;

        // False leaves a fully upgraded belt out of the list.
        if (UpgradeContext.NextTier(item) == null) return false;

        // Lets the nested HaveRequirements and GetAmount calls resolve this belt; cleared in
        // finally so it can't leak.
        UpgradeContext.Item = item;
        try
        {
            canCraft = player.HaveRequirements(recipe, false, item.m_quality + 1)
                    || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        }
        finally
        {
            UpgradeContext.Item = null;
        }

        return true;
    }

    private static Exception Finalizer(Exception __exception) =>
        PatchGuard.Contain(__exception, "the belt's upgrade list");
}

// The selected item is made the upgrade context while the recipe panel is updated.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
internal static class UpgradePanel
{
    private static void Prefix(InventoryGui __instance)
    {
        // The finalizer runs after every call, even without an exception, so this is always
        // cleared.
        UpgradeContext.Item = __instance.m_selectedRecipe.ItemData;
    }

    private static Exception Finalizer(Exception __exception)
    {
        UpgradeContext.Item = null;
        return PatchGuard.Contain(__exception, "the belt's upgrade panel");
    }
}

// Records the next tier on the belt that the upgrade produced.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class Upgrade
{
    internal sealed class Pending
    {
        public ItemDrop.ItemData Old;
        public Vector2i Position;
        public int Quality;
        public Dictionary<string, string> Data;

        /// <summary>
        /// Matches a belt at the new quality that is a different instance from the one upgraded.
        /// </summary>
        public bool IsUpgraded(ItemDrop.ItemData item) =>
            Belt.IsBelt(item) && item.m_quality == Quality && item != Old;

        /// <summary>
        /// True when the candidate has upgrade data differing from the old belt's.
        /// </summary>
        public bool HasOtherRecord(ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue(Tiers.UpgradesKey, out var mine)
            && (!Old.m_customData.TryGetValue(Tiers.UpgradesKey, out var theirs) || mine != theirs);
    }

    private static bool Prefix(InventoryGui __instance, out Pending __state)
    {
        __state = null;

        var item = __instance.m_craftUpgradeItem;
        if (item == null || !Belt.IsBeltRecipe(__instance.m_craftRecipe)) return true;

        UpgradeContext.Item = item;

        // Copied because Owned returns the shared cached set.
        var owned = new HashSet<Tier>(Belt.Owned(item));
        var tier = Settings.Rules.Next(owned);
        // No tier left: crafting is skipped.
        if (tier == null) return false;

        owned.Add(tier.Value);

        __state = new Pending
        {
            Old = item,
            Position = item.m_gridPos,
            Quality = item.m_quality + 1,
            Data = new Dictionary<string, string>(item.m_customData)
            {
                [Tiers.UpgradesKey] = Tiers.Format(owned)
            }
        };

        return true;
    }

    private static void Postfix(Player player, Pending __state)
    {
        if (__state == null) return;

        var inventory = player.GetInventory();

        // The upgraded belt is looked for first where the old one sat.
        var item = inventory.GetItemAt(__state.Position.x, __state.Position.y);

        if (!__state.IsUpgraded(item))
        {
            var upgraded = inventory.GetAllItems().Where(__state.IsUpgraded).ToList();

            // Otherwise a match without differing upgrade data is preferred, then any match.
            item = upgraded.FirstOrDefault(item => !__state.HasOtherRecord(item)) ?? upgraded.FirstOrDefault();
        }

        if (item == null) return;

        item.m_customData = __state.Data;

        // Refreshes effects so a worn belt's new tier applies at once.
        if (item.m_equipped) player.UpdateEquipmentStatusEffects();
    }

    private static Exception Finalizer(Exception __exception)
    {
        // Clears the context even if the prefix returned false; returning the exception rethrows
        // it.
        UpgradeContext.Item = null;
        return __exception;
    }
}
