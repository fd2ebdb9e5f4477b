using System;
using System.Collections.Generic;
using System.Linq;
using Burst2Flame;
using HarmonyLib;
using UnityEngine;

namespace HelldiverTree
{
    /// <summary>
    /// Clone factory: <c>Object.Instantiate</c> a vanilla <c>SkillInfo</c>/<c>ActionInfo</c>/
    /// <c>ActionStatusInfo</c> asset, then swap the identifiers the registry keys on
    /// (<c>Guid</c>, asset name) and the readable fields the button draws from.
    /// Reference lists the clone must not share with its template are cleared, and each
    /// granted action is cloned so that every node owns its own actions.
    /// </summary>
    internal static class Factory
    {
        private static readonly AccessTools.FieldRef<ActionInfo, ActionProperties> ActionProps =
            AccessTools.FieldRefAccess<ActionInfo, ActionProperties>("properties");
        private static readonly AccessTools.FieldRef<ActionStatusInfo, ActionProperties> StatusProps =
            AccessTools.FieldRefAccess<ActionStatusInfo, ActionProperties>("properties");
        private static readonly AccessTools.FieldRef<ActionInfo, bool?> DealsDamageCache =
            AccessTools.FieldRefAccess<ActionInfo, bool?>("dealsTargetDamageOrHealingCache");
        private static readonly AccessTools.FieldRef<Game, Dictionary<string, CharacterAttribute>> AttributesByName =
            AccessTools.FieldRefAccess<Game, Dictionary<string, CharacterAttribute>>("CharacterAttributeDictionary");

        /// <summary>Nodes that grant actions sit on a tighter column spacing.</summary>
        private const float ActiveColumnSpacing = 0.75f;

        private static Dictionary<string, SkillInfo> _vanillaSkills;
        private static Dictionary<string, ActionInfo> _vanillaActions;
        private static Dictionary<string, ActionStatusInfo> _vanillaStatuses;

        /// <summary>Vanilla skill by asset name, cached on first use; the mod's own skills
        /// are skipped and the first asset of a name wins.</summary>
        internal static SkillInfo VanillaSkill(string assetName)
        {
            // Built once from the game's list at first call; skills registered later are never
            // added, so the cache must not be filled before the stock skills are loaded.
            if (_vanillaSkills == null)
                _vanillaSkills = new((from s in Game.Instance.Skills
                                      where s != null && !Registry.IsOurs(s)
                                      group s by s.name).ToDictionary(g => g.Key, g => g.First()));
            // An unknown name throws rather than returning null, so a renamed template fails
            // loudly at setup instead of producing a half-built node.
            return _vanillaSkills.TryGetValue(assetName, out var t)
                ? t
                : throw new InvalidOperationException($"Vanilla skill '{assetName}' not found (game update?)");
        }

        internal static ActionInfo VanillaAction(string name)
        {
            // Same first-call cache as the skills, but "ours" means present in Registry.Actions,
            // so clones made before this first call are excluded and later ones are not.
            if (_vanillaActions == null)
                _vanillaActions = new((from s in Game.Instance.Actions
                                       where s != null && !Registry.Actions.Contains(s)
                                       group s by s.name).ToDictionary(g => g.Key, g => g.First()));
            return _vanillaActions.TryGetValue(name, out var t)
                ? t
                : throw new InvalidOperationException($"Vanilla action '{name}' not found (game update?)");
        }

        internal static ActionStatusInfo VanillaStatus(string assetName)
        {
            if (_vanillaStatuses == null)
                _vanillaStatuses = new((from s in Game.Instance.ActionStatuses
                                        where s != null && !Registry.Statuses.Contains(s)
                                        group s by s.name).ToDictionary(g => g.Key, g => g.First()));
            return _vanillaStatuses.TryGetValue(assetName, out var t)
                ? t
                : throw new InvalidOperationException($"Vanilla status '{assetName}' not found (game update?)");
        }

        /// <summary>Icon of a stock tree node, by its readable name; the mod's own nodes
        /// are skipped.</summary>
        internal static Sprite IconOf(string skillName)
        {
            // Matches by readable name, unlike the asset-name lookups, and skips nodes hidden from
            // the tree, so a hidden asset with the same name is never picked.
            var skill = Game.Instance.Skills.FirstOrDefault(
                s => s != null && s.SkillName == skillName && !s.DontIncludeInTree && !Registry.IsOurs(s));
            return skill == null
                ? throw new InvalidOperationException($"Vanilla skill named '{skillName}' not found (game update?)")
                : IconTint.SuperEarth(skill.Icon);
        }

        /// <summary>Character attribute by name, from the game's attribute dictionary.</summary>
        internal static CharacterAttribute Attribute(string name) =>
            AttributesByName(Game.Instance) is { } byName && byName.TryGetValue(name, out var attr)
                ? attr
                : throw new InvalidOperationException($"Character attribute '{name}' not found (game update?)");

        /// <summary>
        /// New node from a vanilla skill template. Presence, tier, and position are
        /// per-node roster decisions.
        /// </summary>
        internal static SkillInfo CloneSkill(string template, string guid, string assetName,
            string displayName, int tier, float column)
        {
            var src = VanillaSkill(template);
            // Instantiate copies every serialized field, including the lists cleared below;
            // anything not reset here is still shared with or copied from the template.
            var skill = UnityEngine.Object.Instantiate(src);
            skill.name = assetName;
            skill.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Parsing throws a FormatException on a malformed guid string, and a repeated guid
            // gives two nodes the same registry key.
            skill.Guid = new Guid(guid);
            skill.SkillName = displayName;
            skill.SkillType = Registry.Tree;
            skill.Tier = tier;
            skill.xVal = column;
            skill.Level = 0;
            skill.UpgradeText = "";

            skill.Disabled = false;
            skill.DontIncludeInTree = false;
            skill.FullReleaseMode = FullReleaseMode.None;
            skill.Dependency = null;
            // Fresh empty arrays, so the clone never keeps the template's dependency, replacement
            // and link relations.
            skill.DisablingSkills = [];
            skill.SkillsThatReplace = [];
            skill.SkillChangeLinks = [];
            skill.TooltipDamageInfoRefAction = null;
            skill.TooltipDamageInfoRefStatus = null;

            skill.Icon = IconTint.SuperEarth(src.Icon);

            // A new list copied from the template's, so the clone's tags never reach the
            // template's list; a null list becomes empty.
            skill.SkillTags = new(src.SkillTags ?? []);

            // Each node owns its actions: one clone per granted action.
            var srcActions = src.ActionsGranted ?? [];
            // One clone per granted action, named after the node; with several, they are numbered
            // from 1, e.g. "Gas Strike 1", "Gas Strike 2".
            skill.ActionsGranted = srcActions.Select((a, i) => CloneAction(a, srcActions.Length == 1
                ? displayName : $"{displayName} {i + 1}")).ToArray();
            if (skill.ActionsGranted.Length != 0)
                skill.xVal = column * ActiveColumnSpacing;
            Registry.Skills.Add(skill);
            return skill;
        }

        /// <summary>
        /// New action from a vanilla template: own name, tooltip references cleared and
        /// no weapon requirements.
        /// </summary>
        internal static ActionInfo CloneAction(ActionInfo source, string name)
        {
            // Checked before instantiating, because action names are the lookup key; a second node
            // with the same display name throws here.
            if (Registry.Actions.Any(a => a.name == name)) throw new InvalidOperationException($"Duplicate action name '{name}'");
            var action = UnityEngine.Object.Instantiate(source);
            action.name = name;
            action.hideFlags = HideFlags.DontUnloadUnusedAsset;

            action.SkillType = Registry.Tree;
            action.OverrideActionName = false;
            action.OverrideSkillType = false;
            action.TooltipDamageInfoRefAction = null;
            action.TooltipDamageInfoRefStatus = null;

            action.SkillTags = new(source.SkillTags ?? []);
            // A template's weapon requirement would block the action for other weapons.
            action.RequiredWeaponTags = [];
            action.RequiredWeaponTypes = [];
            action.AddWeaponCost = false;

            Registry.Actions.Add(action);
            return action;
        }

        /// <summary>New status effect from a vanilla status template (same clearing rule).</summary>
        internal static ActionStatusInfo CloneStatus(string template, string guid, string assetName,
            string displayName)
        {
            var status = UnityEngine.Object.Instantiate(VanillaStatus(template));
            status.name = assetName;
            status.hideFlags = HideFlags.DontUnloadUnusedAsset;
            status.Guid = new Guid(guid);
            status.Name = displayName;

            status.SkillChangeLinks = [];
            status.TooltipDamageInfoRefAction = null;
            status.TooltipDamageInfoRefStatus = null;

            Registry.Statuses.Add(status);
            return status;
        }

        internal static CharacterEffectInfo Effect(string attribute, CharacterEffectMethod method,
            string amount, bool infinite = true) => new()
        {
            CharacterAttribute = Attribute(attribute),
            CharacterEffectMethod = method,
            Amount = Expr.Use(amount),
            Infinite = infinite
        };

        /// <summary>
        /// New passive stat node from a vanilla passive template, with a borrowed icon,
        /// the given attribute effects and no passive statuses or triggers.
        /// </summary>
        internal static SkillInfo Passive(string guid, string assetName, string displayName,
            int tier, float column, string iconOf, string description,
            params CharacterEffectInfo[] effects)
        {
            // Every passive starts from this one stock template, so its removal from the game
            // breaks all passives at once.
            var node = CloneSkill("COLD_1_P2_Crystalize I", guid, assetName, displayName, tier, column);
            node.Icon = IconOf(iconOf);
            node.AttributeEffects = effects;

            // Emptied after cloning so the template's own statuses and triggers do not come along
            // with the new stat effects.
            node.PassiveActionStatuses = [];
            node.SkillTriggers = [];

            Describe(node, description);
            return node;
        }

        /// <summary>
        /// Sets the description; every expression goes through <see cref="Expr.Use"/>.
        /// </summary>
        internal static void Describe(SkillInfo skill, string description, params string[] expressions)
        {
            skill.Description = description;
            // An empty expression list gives an empty array, not null.
            skill.DescriptionExpressions = expressions.Select(Expr.Use).ToArray();
        }

        /// <summary>
        /// Clears the derived property caches of the mod's actions and statuses, and the
        /// IgnoreMultipliers flag a template may have passed on.
        /// </summary>
        internal static void ResetCaches()
        {
            foreach (var action in Registry.Actions)
            {
                // Cleared so the mod's actions scale with multipliers; the log names each action
                // whose template carried the flag.
                if (action.IgnoreMultipliers)
                {
                    Plugin.ModLog.LogInfo(
                        $"'{action.name}': IgnoreMultipliers from its template cleared (Might scaling).");
                    action.IgnoreMultipliers = false;
                }
                // Resetting the derived properties and damage cache makes the game recompute them
                // from the edited fields instead of keeping values cached from the template.
                ActionProps(action) = default;
                DealsDamageCache(action) = null;
            }
            foreach (var status in Registry.Statuses)
            {
                if (status.IgnoreMultipliers)
                {
                    Plugin.ModLog.LogInfo(
                        $"'{status.name}': IgnoreMultipliers from its template cleared (Might scaling).");
                    status.IgnoreMultipliers = false;
                }
                // Statuses only have the properties cache to reset.
                StatusProps(status) = default;
            }
        }
    }
}
