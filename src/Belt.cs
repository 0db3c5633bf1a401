/*
 * Defines the utility belt item. Registration adds English strings and waits for the vanilla
 * prefabs. A workbench upgrade-only item is then cloned from the megingjord prefab, recoloured
 * when a graphics device exists, and given carry-weight effects copied from the megingjord's. The
 * stored recipe lets patches recognise the belt's recipe and requirements, and Owned parses the
 * tiers recorded in a belt's custom data, caching the last result. HasActive, EffectFor and
 * SharedOf let patches test a worn belt's tiers and borrow vanilla items' effects and data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMods.Shared;

namespace UtilityBelt;

internal static class Belt
{
    public const string PrefabName = "UtilityBelt";
    /// <summary>
    /// Prefab the belt is cloned from, whose equip status effect the two carry effects copy.
    /// </summary>
    private const string Megingjord = "BeltStrength";
    /// <summary>
    /// IsBelt compares against this shared name, so every copy and quality of the item counts as a
    /// belt.
    /// </summary>
    private const string SharedName = "$item_utilitybelt";

    /// <summary>
    /// Both carry effects set their added max carry weight to this.
    /// </summary>
    public const float CarryWeight = 150f;

    /// <summary>
    /// Multiplied into each material colour per channel: white (1, 1, 1) becomes (0.55, 0.78, 1).
    /// </summary>
    private static readonly Color s_tint = new(0.55f, 0.78f, 1f);

    /// <summary>
    /// Added to each icon pixel's hue and wrapped by % 1, so a hue of 0.1 becomes 0.6 and 0.7
    /// becomes 0.2.
    /// </summary>
    private const float IconHueShift = 0.5f;

    // The base effect is worn by default; the reinforced one is handed out for the extra-carry tier.
    private static StatusEffect s_baseEffect;
    /// <summary>
    /// Its name differs from the base effect's, so its name hash differs and both can be on at
    /// once.
    /// </summary>
    private static StatusEffect s_extraCarryEffect;

    /// <summary>
    /// Null until Create gets through every step; the trader and tooltip patches check it first.
    /// </summary>
    public static ItemDrop Prefab { get; private set; }

    /// <summary>
    /// Item creation is deferred because cloning the megingjord needs the vanilla prefabs loaded.
    /// </summary>
    public static void Register()
    {
        LocalizationManager.Instance.GetLocalization().AddTranslation("English", new Dictionary<string, string>
        {
            ["item_utilitybelt"] = "Utility Belt",
            ["item_utilitybelt_description"] = "A sturdy belt with a pouch for everything. " +
                                                "Upgrade it at a workbench to carry the gear you'd otherwise have to swap between.",
            ["se_utilitybelt"] = "Utility Belt",
        });

        PrefabManager.OnVanillaPrefabsAvailable += Create;
    }

    private static void Create()
    {
        // Unsubscribing first makes creation run at most once, even if it throws.
        PrefabManager.OnVanillaPrefabsAvailable -= Create;

        // Failures are logged and shown to the player instead of thrown; Prefab is set last, so it
        // stays null.
        try
        {
            var config = new ItemConfig
            {
                Name = SharedName,
                Description = "$item_utilitybelt_description",
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1
            };
            // Zero to craft and one per level, but RequirementAmount supplies the real upgrade
            // amounts.
            config.AddRequirement(new RequirementConfig("Coins", 0, 1));

            // Every tier's item is listed in the recipe, so each can be charged for its own upgrade.
            foreach (var name in Tiers.All.Select(Tiers.UpgradeItem).Where(i => i != null))
                config.AddRequirement(new RequirementConfig(name, 0, 1));

            var item = new CustomItem(PrefabName, Megingjord, config);
            var shared = item.ItemDrop.m_itemData.m_shared;
            // Each upgrade raises quality by one and records one tier, so this bounds the number
            // of upgrades.
            shared.m_maxQuality = Tiers.MaxQuality;

            if (item.Recipe == null)
                throw new InvalidOperationException("Jotunn made no upgrade recipe for the belt");

            s_recipe = item.Recipe.Recipe;
            // The workbench only upgrades an existing belt; new belts come from the trader
            // listing.
            s_recipe.m_noCraftOnlyUpgrade = true;

            // Without a graphics device, as on a server run without graphics, textures and blits
            // can't be made.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                Tint(item.ItemPrefab, shared);

            // Read after Tint, so the base effect gets the recoloured icon when tinting ran.
            s_baseEffect = CarryEffect(shared.m_equipStatusEffect, "SE_UtilityBelt", shared.m_icons.FirstOrDefault());
            s_extraCarryEffect = CarryEffect(shared.m_equipStatusEffect, "SE_UtilityBeltReinforced", null);

            // Replaced only after both copies are made, since each copies the old value.
            shared.m_equipStatusEffect = s_baseEffect;

            ItemManager.Instance.AddItem(item);
            Prefab = item.ItemDrop;
        }
        catch (Exception e)
        {
            ModInfo.Log.LogError($"Couldn't create the utility belt: {e}");
            PlayerNotice.Show(ModInfo.Name + ": couldn't create the " +
                              "belt item. Details are in BepInEx/LogOutput.log.");
        }
    }

    // A copy of the megingjord's effect where there is one, with the belt's carry bonus.
    private static SE_Stats CarryEffect(StatusEffect megingjord, string name, Sprite icon)
    {
        // Instantiate copies all the megingjord's stats; without an SE_Stats a blank one gives
        // only the carry weight.
        var effect = megingjord is SE_Stats copy ? UnityEngine.Object.Instantiate(copy) : ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = name;
        effect.m_name = "$se_utilitybelt";
        effect.m_tooltip = "";
        effect.m_icon = icon;
        // Set rather than added, so the copy grants CarryWeight whatever the megingjord's own
        // bonus.
        effect.m_addMaxCarryWeight = CarryWeight;

        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
        return effect;
    }

    private static void Tint(GameObject prefab, ItemDrop.ItemData.SharedData shared)
    {
        // Maps each original material to its tinted copy, so a material used by several renderers
        // is copied once.
        var materials = new Dictionary<Material, Material>();

        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // sharedMaterials rather than materials: the latter hands every renderer its own copy.
            var mats = renderer.sharedMaterials;

            for (var i = 0; i < mats.Length; i++)
            {
                // Null slots and shaders without a _Color property are kept as they are.
                if (!mats[i] || !mats[i].HasProperty("_Color")) continue;

                if (!materials.TryGetValue(mats[i], out var tinted))
                {
                    // Copying rather than editing keeps the megingjord and anything else using
                    // that material unchanged.
                    tinted = new Material(mats[i]) { name = mats[i].name + "_UtilityBelt" };
                    tinted.color = mats[i].color * s_tint;
                    materials[mats[i]] = tinted;
                }

                mats[i] = tinted;
            }

            // Assigned back because the sharedMaterials getter returns a copy of the array.
            renderer.sharedMaterials = mats;
        }

        // The icon is what the inventory grid and the hotkey bar show, so it can't be left alone.
        shared.m_icons = shared.m_icons.Select(TintSprite).ToArray();
    }

    private static Sprite TintSprite(Sprite sprite)
    {
        // Null or destroyed sprites pass through, so the icon array keeps its length.
        if (!sprite) return sprite;

        // The icon is a slice of an atlas, so it's cut out, recoloured, and kept as its own texture.
        var rect = sprite.textureRect;
        var source = sprite.texture;

        // The whole atlas is blitted into a readable render texture, since the source may not be
        // CPU-readable.
        var blit = RenderTexture.GetTemporary(source.width, source.height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // Kept so the finally block can restore whatever render target was active.
        var previous = RenderTexture.active;

        try
        {
            Graphics.Blit(source, blit);
            // ReadPixels reads from the active render texture, so this must come first.
            RenderTexture.active = blit;

            var result = new Texture2D((int)rect.width, (int)rect.height,
                TextureFormat.RGBA32, false) { name = "UtilityBeltIcon" };
            // Copies only the sprite's slice, to the new texture's origin.
            result.ReadPixels(rect, 0, 0);

            var pixels = result.GetPixels();

            for (var i = 0; i < pixels.Length; i++)
            {
                // Only hue moves; saturation, value and alpha are kept, so grey and transparent
                // pixels look unchanged.
                Color.RGBToHSV(pixels[i], out var h, out var s, out var v);
                var shifted = Color.HSVToRGB((h + IconHueShift) % 1f, s, v);
                shifted.a = pixels[i].a;
                pixels[i] = shifted;
            }

            result.SetPixels(pixels);
            result.Apply();

            // Same pixels per unit as the source, so the icon keeps its size.
            return Sprite.Create(result, new Rect(0, 0, rect.width, rect.height),
                new Vector2(0.5f, 0.5f), sprite.pixelsPerUnit);
        }
        finally
        {
            // Runs even if reading fails, so the render target and temporary texture are never
            // left behind.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(blit);
        }
    }

    public static bool IsBelt(ItemDrop.ItemData item) => item != null && item.m_shared.m_name == SharedName;

    /// <summary>
    /// Set in Create; until then IsBeltRecipe and IsBeltRequirement return false.
    /// </summary>
    private static Recipe s_recipe;

    public static bool IsBeltRecipe(Recipe recipe) => recipe && recipe == s_recipe;

    /// <summary>
    /// Reference match against this recipe's own requirement objects, not by item.
    /// </summary>
    public static bool IsBeltRequirement(Piece.Requirement requirement) =>
        s_recipe && Array.IndexOf(s_recipe.m_resources, requirement) >= 0;

    // Parsed out of the item's own data, and cached against that data.
    private static string s_ownedText;
    private static int s_ownedQuality;
    private static HashSet<Tier> s_owned;

    /// <summary>
    /// One cache for all belts: it is reused while text and quality match the last call, and
    /// callers that change the set copy it first.
    /// </summary>
    public static HashSet<Tier> Owned(ItemDrop.ItemData item)
    {
        // text is null without an upgrades entry; the null s_owned check still forces the first
        // parse.
        item.m_customData.TryGetValue(Tiers.UpgradesKey, out var text);

        if (s_owned == null || text != s_ownedText || item.m_quality != s_ownedQuality)
        {
            s_owned = Tiers.Owned(item.m_customData, item.m_quality);
            s_ownedText = text;
            s_ownedQuality = item.m_quality;
        }

        return s_owned;
    }

    // Whether the character wears a belt on which the tier is owned and active.
    public static bool HasActive(Humanoid character, Tier tier)
    {
        // A null or destroyed character counts as wearing nothing.
        var item = character ? character.m_utilityItem : null;
        return IsBelt(item) && Settings.Rules.IsActive(Owned(item), tier);
    }

    /// <summary>
    /// Three tiers borrow a vanilla item's equip effect, ExtraCarry uses the reinforced copy, and
    /// any other tier gets null.
    /// </summary>
    public static StatusEffect EffectFor(Tier tier)
    {
        return tier switch
        {
            Tier.Wishbone => EquipEffectOf("Wishbone"),
            Tier.Wisplight => EquipEffectOf("Demister"),
            Tier.FeatherFall => EquipEffectOf("CapeFeather"),
            Tier.ExtraCarry => s_extraCarryEffect,
            _ => null
        };
    }

    public static ItemDrop.ItemData.SharedData SharedOf(string prefabName)
    {
        // Null when ObjectDB isn't loaded, the prefab is unknown or it has no ItemDrop.
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop ? drop.m_itemData.m_shared : null;
    }

    private static StatusEffect EquipEffectOf(string prefabName) => SharedOf(prefabName)?.m_equipStatusEffect;
}
