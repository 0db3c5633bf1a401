/*
 * Runs after the game rebuilds a character's equipment effects and reconciles them with the
 * effects wanted from the worn belt's active, wanted tiers. Hashes from the last run are kept per
 * character in a weak table, so they go with the character. An effect no longer wanted is removed
 * unless equipment still grants it, and a wanted one is added if missing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ValheimMods.Shared;

namespace UtilityBelt;

// Adds the effects of the belt's active tiers on top of the game's own, and removes only those
// this patch added before.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects))]
internal static class EquipmentEffects
{
    private static readonly ConditionalWeakTable<Humanoid, HashSet<int>> s_added = new();

    private static void Postfix(Humanoid __instance)
    {
        var added = s_added.GetOrCreateValue(__instance);

        var wanted = new List<StatusEffect>();
        var belt = __instance.m_utilityItem;

        if (Belt.IsBelt(belt))
        {
            var owned = Belt.Owned(belt);
            foreach (var t in Tiers.All)
            {
                // A tier needs both the rules to count it active and the player to want it.
                if (!Settings.Rules.IsActive(owned, t) || !Settings.Wanted(t)) continue;
                var effect = Belt.EffectFor(t);
                if (effect) wanted.Add(effect);
            }
        }

        var wantedHashes = new HashSet<int>(wanted.Select(e => e.NameHash()));

        // ToList snapshots the hashes, since the set is changed inside the loop.
        foreach (var hash in added.Where(h => !wantedHashes.Contains(h)).ToList())
        {
            added.Remove(hash);
            if (!__instance.m_equipmentStatusEffects.Any(e => e.NameHash() == hash))
                __instance.m_seman.RemoveStatusEffect(hash, false);
        }

        foreach (var effect in wanted)
        {
            added.Add(effect.NameHash());
            if (!__instance.m_seman.HaveStatusEffect(effect.NameHash()))
                __instance.m_seman.AddStatusEffect(effect, false);
        }
    }

    private static System.Exception Finalizer(System.Exception __exception) =>
        PatchGuard.Contain(__exception, "the belt's effects");
}
