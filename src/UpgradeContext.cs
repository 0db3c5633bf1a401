/*
 * Holds the belt a crafting UI step works on, and for a target quality returns it or else the
 * first belt one quality below in the local player's inventory.
 */
using System.Linq;

namespace UtilityBelt;

// Finds which belt an upgrade is working on.
internal static class UpgradeContext
{
    public static ItemDrop.ItemData Item;

    public static ItemDrop.ItemData Resolve(int targetQuality)
    {
        if (Belt.IsBelt(Item) && Item.m_quality == targetQuality - 1) return Item;

        var player = Player.m_localPlayer;
        if (!player) return null;

        return player.GetInventory().GetAllItems()
            .FirstOrDefault(item => Belt.IsBelt(item) && item.m_quality == targetQuality - 1);
    }

    public static Tier? NextTier(ItemDrop.ItemData belt) => belt != null ? Settings.Rules.Next(Belt.Owned(belt)) : null;
}
