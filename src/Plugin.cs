/*
 * BepInEx entry point that binds settings and applies the Harmony patches. Only if patching
 * succeeds does it register the belt, refresh the local player's equipment effects on setting
 * changes, reload settings after server sync and add the Toggles component.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using ValheimMods.Shared;

namespace UtilityBelt;

[BepInPlugin("ralletro.UtilityBelt", "UtilityBelt", "1.0.0")]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    private void Awake()
    {
        Settings.Bind(Config);

        if (!SafePatching.PatchAll(new Harmony("ralletro.UtilityBelt"), Logger)) return;

        Belt.Register();

        Settings.Changed += RefreshEffects;

        SynchronizationManager.OnConfigurationSynchronized += (_, _) => Settings.Reload();

        gameObject.AddComponent<Toggles>();

        Logger.LogInfo($"{ModInfo.Name} {ModInfo.Version} loaded");
    }

    private static void RefreshEffects()
    {
        if (Player.m_localPlayer) Player.m_localPlayer.UpdateEquipmentStatusEffects();
    }
}
