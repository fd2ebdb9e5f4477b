using System;
using System.Collections.Generic;
using System.Linq;
using Burst2Flame;
using HarmonyLib;
using UnityEngine;

namespace HelldiverTree;

// ────────────────────────────────────────────────────────────────────────
//  The R-36 Eruptor, a bolt-action explosive rifle.
//  A clone of a two-handed gun of the game, with the Excalibur's damage
//  ratio, rarity and attributes, its DamageMod effects turned into physical
//  ones plus as many fire ones, and a shot skill whose action hits
//  everything within BlastRadius hexes of the target.
// ────────────────────────────────────────────────────────────────────────
[HarmonyPatch(typeof(IconSettings), nameof(IconSettings.GetItemIcon), typeof(ItemInfo))]
static class Eruptor_GetItemIcon_Patch
{
    private static void Postfix(ItemInfo itemInfo, ref IconResult __result)
    {
        // Tints both the rifle's and the Helldiver armor's icons; a null icon is left as it is.
        if (itemInfo == null || __result.icon == null) return;
        if (itemInfo != Eruptor.Info && itemInfo != HelldiverArmor.Info) return;
        __result.icon = IconTint.SuperEarth(__result.icon);
    }
}

static class Eruptor
{
    internal static readonly Guid  ItemGuid = new("e7a1d3c5-36f0-4b8e-9c21-5d0e7f3a8b61");

    private const string SkillGuid = "e7a1d3c5-36f0-4b8e-9c21-5d0e7f3a8b62";

    internal const string Name = "R-36 Eruptor";
    private const string ShotName = "R-36 Eruptor Shot";

    // hexes around the impact that the shot hits
    internal const int BlastRadius = 1;

    // The preferred templates, in order; any other two-handed gun with a
    // basic skill comes after them.
    private static readonly string[] Templates = ["Musketoon", "Musket", "Flintlock Rifle"];

    internal static WeaponInfo? Info { get; private set; }
    internal static WeaponInfo? Template { get; private set; }  // the gun the R-36 Eruptor is cloned from

    private static bool _failed;
    private static readonly AccessTools.FieldRef<Game, Dictionary<Guid, ItemInfo>> ItemsDict
        = AccessTools.FieldRefAccess<Game, Dictionary<Guid, ItemInfo>>("_Items_Dict");

    internal static void EnsureRegistered(Game game)
    {
        // Once building has failed it isn't retried; an empty item list means the game's items
        // aren't loaded yet.
        if (_failed || game == null || game.Items == null || game.Items.Count == 0) return;

        if (Info == null)
        {
            try { Info = Build(game.Items); }
            catch (Exception e) { Plugin.ModLog.LogError($"Couldn't build the {Name}: {e}"); }
            if (Info == null) { _failed = true; return; }
        }

        // May run more than once; the Contains check keeps the item from being listed twice, while
        // the lookup dictionary is always pointed at it by guid.
        if (!game.Items.Contains(Info))
        {
            game.Items.Add(Info);
            Plugin.ModLog.LogInfo($"Registered the {Name} as item #{game.Items.Count - 1}.");
        }

        var dict = ItemsDict(game);
        if (dict != null) dict[ItemGuid] = Info;
    }

    /// <summary>
    /// Makes the gun from a clone of one of the game's own two-handed guns.
    /// </summary>
    private static WeaponInfo? Build(List<ItemInfo> items)
    {
        // Its rarity, damage ratio, attributes and growth effects are copied, so without it
        // there's nothing to build on.
        var excalibur = items.OfType<WeaponInfo>().FirstOrDefault(i => i != null && i.name == "Excalibur");
        if (excalibur == null) { Plugin.ModLog.LogError("No 'Excalibur' (game update?): the R-36 Eruptor isn't built."); return null; }

        // preferring a gun without skill triggers and attribute effects of its own
        var template = items.OfType<WeaponInfo>()
            .Where(w => w != null && w.EquipmentType == EquipmentType.TwoHanded && w.BasicSkill != null)
            .OrderBy(w => Array.IndexOf(Templates, w.name) is var i && i < 0 ? 99 : i)
            .ThenByDescending(w => (w.SkillTriggers?.Count ?? 0) == 0 && (w.AttributeEffects?.Count ?? 0) == 0)
            .FirstOrDefault();
        if (template == null) { Plugin.ModLog.LogError("No two-handed gun to base the R-36 Eruptor on (game update?)."); return null; }
        Template = template;

        var w = UnityEngine.Object.Instantiate(template);
        w.name = Name;
        w.hideFlags = HideFlags.DontUnloadUnusedAsset;
        w.Guid = ItemGuid;
        w.OptionalDescription = "Super Earth's bolt-action explosive rifle. Each round bursts " +
                        "on impact, hitting everything within 1 hex of the target (friend or foe). Its Physical and " +
                        "Fire Power grow with your Might.";
        w.AllowInAllShops = false;
        w.AllowedShops = [];
        w.RemoveFromUnassignedPool = true;
        w.ItemSourcingInfo = [];
        w.Rarity = excalibur.Rarity;
        w.DamageRatio = excalibur.DamageRatio;
        w.Might = excalibur.Might;
        w.Dexterity = excalibur.Dexterity;
        w.Intelligence = excalibur.Intelligence;
        w.Vitality = excalibur.Vitality;
        w.Reflex = excalibur.Reflex;

        w.DamageType  = DamageType.Physical;

        w.SkillTriggers = [];
        // Works on a clone so that re-pointing its effects to physical leaves the Excalibur's own
        // effects untouched.
        var excaliburCopy = UnityEngine.Object.Instantiate(excalibur);
        var effects = excaliburCopy.AttributeEffects ?? [];
        
        // the Excalibur's DamageMod effects, all turned physical
        var physical = Factory.Attribute("DamageModPhysical");
        var converted = 0;
        foreach (var e in effects)
            if (e?.CharacterAttribute != null && e.CharacterAttribute.name.StartsWith("DamageMod"))
            { e.CharacterAttribute = physical; converted++; }

        if (converted == 0)
        {
            Plugin.ModLog.LogWarning("Excalibur has no DamageMod effect (game update?): the R-36 Eruptor grows with Might by its own formula.");
            // Fallback growth: for example, 50 Might gives 50 * .2 = 10 physical damage mod.
            effects = [Factory.Effect("DamageModPhysical", CharacterEffectMethod.Add, "Source[\"Might\"] * .2f", true)];
            // One scaling flag per effect, so the list stays the same length as effects.
            w.AttributeEffectsScaling = [false];
        }
        else
        {
            w.AttributeEffectsScaling = excaliburCopy.AttributeEffectsScaling != null
                ? [.. excaliburCopy.AttributeEffectsScaling]
                : [];
        }

        // a fire effect for each physical one, scaling as it does
        foreach (var e in effects.Where(e => e?.CharacterAttribute == physical).ToList())
        {
            effects.Add(Factory.Effect("DamageModFire", e.CharacterEffectMethod, e.Amount, e.Infinite));
            // The new fire effect takes over its physical twin's scaling flag, or false when the
            // list has no entry at that index.
            w.AttributeEffectsScaling.Add(w.AttributeEffectsScaling.Count > effects.IndexOf(e)
                && w.AttributeEffectsScaling[effects.IndexOf(e)]);
        }
            
        // the growth effects are calculated on the first pass
        foreach (var effect in effects.Where(e => e?.CharacterAttribute != null && e.CharacterAttribute.name.StartsWith("DamageMod")))
        {
            Plugin.ModLog.LogInfo($"{Name} growth on {effect.CharacterAttribute.name}: '{effect.Amount}', second pass {effect.CalculateOnSecondPass} " +
                $"(attribute NeedsSecondPass {effect.CharacterAttribute.NeedsSecondPass}) -> first pass.");
            // Forced onto the first pass for every DamageMod effect, fire ones included; the log
            // records what was there before.
            effect.CalculateOnSecondPass = false;
        }

        w.AttributeEffects = effects;

        UnityEngine.Object.Destroy(excaliburCopy);
        var recalcAttributes = Game.Instance?.AttributesToCheckItemRecalculationFor;
        if (recalcAttributes != null && !recalcAttributes.Any(a => a != null && a.name == "Might"))
            Plugin.ModLog.LogWarning("Might isn't in AttributesToCheckItemRecalculationFor: the R-36 Eruptor's growth only updates on re-equip.");

        // the template's skills, its basic skill swapped for the shot
        var basic = template.BasicSkill;
        var shot = BasicShot(basic);
        // Every other granted skill is kept as it is; only the basic one is replaced by the shot.
        w.GrantedSkills = [.. (template.GrantedSkills ?? []).Select(s => s == basic ? shot : s)];

        // Runs after Factory.Attribute and Factory.Effect have been used above.
        Factory.ResetCaches();
        Plugin.ModLog.LogInfo($"{Name}: built on '{template.name}' with Excalibur's ratio {w.DamageRatio}, rarity {w.Rarity}, " +
                              $"{converted} growth effect(s).");
        return w;
    }

    /// <summary>
    /// Makes the shot skill: a clone of the basic skill whose action hits everything
    /// within <see cref="BlastRadius"/> of the target.
    /// </summary>
    private static SkillInfo BasicShot(SkillInfo basic)
    {
        var skill = UnityEngine.Object.Instantiate(basic);
        skill.name = "HDGun_R-36 Eruptor";
        skill.hideFlags = HideFlags.DontUnloadUnusedAsset;
        skill.Guid = new Guid(SkillGuid);
        skill.DontIncludeInTree = true;
        skill.Dependency = null;
        skill.SkillChangeLinks = [];
        // Tier is at least 1.
        if (skill.Tier < 1) skill.Tier = 1;

        var first = basic.ActionsGranted?.FirstOrDefault();
        if (first == null)
            throw new InvalidOperationException($"'{basic.name}' grants no action (game update?)");

        // Action names must be unique in Registry.Actions, so a second build throws here instead
        // of adding a second shot.
        if (Registry.Actions.Any(a => a.name == ShotName))
            throw new InvalidOperationException($"Duplicate action name '{ShotName}'");

        var action = UnityEngine.Object.Instantiate(first);
        action.name = ShotName;
        action.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // Blast radius first, then DangerClose, so the blast hits allies as well, as the
        // description says.
        Stratagems.Radius(action, BlastRadius);
        Stratagems.DangerClose(action);
        TurretShots.Dress(action, SentryKind.Rocket, VisualEffectPosition.WeaponOrCasterHand, "Eruptor", true);

        skill.ActionsGranted = [action];

        var icon = IconArt.Load(skill.name);
        if (icon != null) { skill.Icon = icon; action.IconOverride = icon; }

        Registry.Actions.Add(action);
        Registry.HiddenSkills.Add(skill);
        return skill;
    }
}

/// <summary>
/// The expressions the mod uses, checked against the game's compiled expressions.
/// </summary>
static class Expr {
    private static readonly HashSet<string> Used = [];

    private static readonly Dictionary<Type, Dictionary<string, object>> Compiled =
        (Dictionary<Type, Dictionary<string, object>>)AccessTools.Field(typeof(CompiledDynamicExpresso), "CompiledExpressions").GetValue(null);

    private static readonly HashSet<string> Missing =
        (HashSet<string>)AccessTools.Field(typeof(CompiledDynamicExpresso), "MissingExpressions").GetValue(null);

    /// <summary>
    /// Records an expression as used and returns it.
    /// </summary>
    internal static string Use(string expression) { if (!string.IsNullOrEmpty(expression)) Used.Add(expression); return expression; }

    /// <summary>
    /// Adds every used expression that no compiled set holds to the missing ones.
    /// </summary>
    internal static void AllowAll()
    {
        foreach (var expression in Used)
        {
            var allowed = false;
            foreach (var e in Compiled.Values)
                if (e.ContainsKey(expression)) { allowed = true; break; }
            // An expression no compiled set holds is added to MissingExpressions.
            if (!allowed) Missing.Add(expression);
        }
    }

    /// <summary>
    /// A float literal for an expression, culture-independent.
    /// </summary>
    internal static string F(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "f";

    /// <summary>
    /// Stores the damage of a type on the target: the source's spell power of that type times the ratio.
    /// </summary>
    internal static string Hit(DamageType type, float ratio) =>
        Use($"TargetStored[\"{type}Damage\"] = Source.SpellPower(\"{type}\") * {F(ratio)}");

    /// <summary>
    /// The damage of a type as shown in texts.
    /// </summary>
    internal static string HitText(DamageType type, float ratio) =>
        Use($"Source.SpellPower() * {F(ratio)} * Source.DamageMod{type}");
}
