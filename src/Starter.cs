/*
 * Adds a Helldiver starting preset to the game's preset list at runtime and makes the tree's own
 * actions free for characters built from it. A Harmony postfix on the CharacterPresetFiles getter
 * calls Inject on every read. Inject builds the preset once by cloning the baseline preset,
 * appends it to the array the caller receives and writes it back into the game's private array and
 * dictionary. A second postfix on GetManaCost zeroes the cost when both IsHelldiver and
 * IsStratagem hold. Shared static state (Preset, _failed and the _stratagems cache) lives in
 * Starter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Burst2Flame;
using HarmonyLib;
using UnityEngine;

namespace HelldiverTree
{
    /// <summary>
    /// The Helldiver starter preset: a runtime copy of the Tier-5 "The True King" preset, appended to
    /// Game.CharacterPresetFiles.
    /// </summary>
    internal static class Starter
    {
        /// <summary>
        /// The preset's fixed identity: it is stored on the cloned preset, used as its dictionary
        /// key and matched by IsHelldiver.
        /// </summary>
        internal static readonly Guid PresetGuid = new Guid("e7a1d3c5-36f0-4b8e-9c21-5d0e7f3a8b60");
        /// <summary>
        /// Cached text form, because CharacterPresetFileGuid is compared as a string, ignoring
        /// case.
        /// </summary>
        private static readonly string PresetGuidText = PresetGuid.ToString();

        /// <summary>The starting skills, looked up in the registry by guid.</summary>
        private static readonly string[] SkillGuids =
        {
            "140e1d95-5845-4113-a773-4f2e7f4a8533", // Reinforce
            "bb7f60ce-0bd8-4d62-a0e9-53efc6313dc0", // Stim Pen
            "78ac5d89-3e76-4e06-883d-fb6974d67c31", // Eagle Napalm Airstrike
            "4a088bfb-3eb5-4d6e-8b2e-7271a87e61fa"  // Orbital Laser
        };

        /// <summary>
        /// Direct references to the game's private backing fields, so Inject can replace the array
        /// and update the lookup dictionary.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, CharacterPresetFile[]> PresetArray =
            AccessTools.FieldRefAccess<Game, CharacterPresetFile[]>("_CharacterPresetFiles");
        private static readonly AccessTools.FieldRef<Game, Dictionary<Guid, CharacterPresetFile>> PresetDict =
            AccessTools.FieldRefAccess<Game, Dictionary<Guid, CharacterPresetFile>>("_CharacterPresetFile_Dict");

        internal static CharacterPresetFile Preset { get; private set; }

        /// <summary>Gameplay patches gate on this: only Helldiver characters get the perks.</summary>
        internal static bool IsHelldiver(Character c)
        {
            // A null character is never treated as a Helldiver.
            return c != null
                   && string.Equals(c.CharacterPresetFileGuid, PresetGuidText, StringComparison.OrdinalIgnoreCase);
        }

        private static bool _failed;
        private static HashSet<ActionInfo> _stratagems;
        /// <summary>True for the tree's own actions.</summary>
        internal static bool IsStratagem(ActionInfo a)
        {
            if (a == null || !Registry.Ready) return false;
            // Only the count is checked: a set built from 3 actions is rebuilt once the registry
            // holds 4.
            if (_stratagems is null || _stratagems.Count != Registry.Actions.Count)
                _stratagems = new HashSet<ActionInfo>(Registry.Actions);
            return _stratagems.Contains(a);
        }

        /// <summary>
        /// Runs on every getter read; the ref lets it swap in the extended array the caller
        /// receives.
        /// </summary>
        internal static void Inject(Game game, ref CharacterPresetFile[] presets)
        {
            // Once _failed is set, every later call returns here without rebuilding.
            if (_failed || game == null || presets == null || presets.Length == 0) return;

            // The array already holds our preset, so there is nothing left to do.
            if (Preset != null && Array.IndexOf(presets, Preset) >= 0) return; // done

            Registry.EnsureRegistered();
            // _failed stays unset here, so the next getter read tries again.
            if (!Registry.Ready || Eruptor.Info == null) return; // the bundle isn't in yet: try again later

            if (Preset == null)
            {
                try { Preset = Build(presets); }
                catch (Exception ex) { Plugin.ModLog.LogError($"Couldn't build the Helldiver starter: {ex}"); }
                // Covers both a null result from Build and a thrown exception.
                if (Preset == null) { _failed = true; return; } // don't try again
            }

            // Append to the freshest presets array and remember it: other mods may rebuild it after us.
            if (Array.IndexOf(presets, Preset) < 0)
            {
                // Builds a new array with ours last, for example 20 presets become 21.
                presets = presets.Concat(new[] { Preset }).ToArray();
                PresetArray(game) = presets;
            }
            var dict = PresetDict(game);
            // The indexer overwrites an existing entry instead of throwing on a duplicate key.
            if (dict != null) dict[PresetGuid] = Preset;
            Plugin.ModLog.LogInfo("Helldiver roguelike starter added (Tier 5, unlocks with Difficulty V).");
        }

        private static CharacterPresetFile Build(CharacterPresetFile[] presets)
        {
            // Start from the Tier-5 "The True King" preset: its gear, model and stats.
            var baseline = presets.FirstOrDefault(p => p != null && p.name == "T5_The True King");
            // Without the baseline there is nothing to copy gear, model or stats from.
            if (baseline == null)
            {
                Plugin.ModLog.LogError("No 'T5_The True King' preset (game update?): no Helldiver starter.");
                return null;
            }

            // Each guid is matched against the registry; an unmatched one yields null, which the
            // check below rejects.
            var skills = SkillGuids.Select(g => Registry.Skills.FirstOrDefault(s => s.Guid == new Guid(g))).ToArray();
            if (skills.Any(s => s == null))
            {
                Plugin.ModLog.LogError("A Helldiver starting skill is missing: no Helldiver starter.");
                return null;
            }

            // Clones the baseline so the game's own preset stays unchanged.
            var p = UnityEngine.Object.Instantiate(baseline);
            p.name = "T5_Helldiver";
            p.hideFlags = HideFlags.DontUnloadUnusedAsset; // kept alive across asset unloads

            p.Guid = PresetGuid;
            p.PresetName = "Helldiver";
            p.PresetDescription = "A Helldiver is a stratagem-calling soldier of Super Earth who brings orbital fire, " +
                                  "Eagles and sentries to bear on friend and foe alike, and gets reinforced when it " +
                                  "all goes wrong.";

            p.MainHand = Eruptor.Info;
            if (HelldiverArmor.Info != null) p.Armor = HelldiverArmor.Info;
            p.OffHand = null;
            p.StartingWeaponIndex = 0;
            p.StartingSkills = skills;

            // Inner caches of the base preset (its item lists): rebuild from ours instead of its own.
            AccessTools.Field(typeof(CharacterPresetFile), "_CreatedEquippedStartingItems")?.SetValue(p, null);
            // The ?. skips the reset if the field isn't found.
            AccessTools.Field(typeof(CharacterPresetFile), "_CreatedUnequippedStartingItems")?.SetValue(p, null);

            // The baseline's first perk is used only as the icon fallback below.
            var perk = baseline.SpecialPresetInfo?.FirstOrDefault();
            p.SpecialPresetInfo = new[]
            {
                new SpecialPresetInfo
                {
                    // The tree icon is preferred; the baseline perk icon is used only when the
                    // tree icon is null.
                    Icon = Registry.TreeIcon != null ? Registry.TreeIcon : perk?.Icon,
                    Title = "Super Destroyer Support",
                    Description = "Helldiver stratagems cost no mana to call in.",
                    SkillTriggers = Array.Empty<SkillTrigger>(),
                    CharacterEffects = Array.Empty<CharacterEffectInfo>()
                }
            };

            // Tier, stats and unlock text are inherited unchanged from the baseline, so they are
            // logged for checking.
            Plugin.ModLog.LogInfo(
                $"Helldiver starter: Tier {p.Tier}, stats M{p.Might} D{p.Dexterity} V{p.Vitality} " +
                $"I{p.Intelligence} R{p.Reflex}, " +
                $"unlock '{p.UnlockDescription?.Trim()}', skills {string.Join(", ", skills.Select(s => s.SkillName))}.");
            return p;
        }
    }

    /// <summary>
    /// Patches the property getter, so the preset is injected lazily when the list is read.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.CharacterPresetFiles), MethodType.Getter)]
    internal static class Game_CharacterPresetFiles_Patch
    {
        private static void Postfix(Game __instance, ref CharacterPresetFile[] __result)
            => Starter.Inject(__instance, ref __result);
    }

    /// <summary>
    /// Helldiver stratagems cost nothing to call in for Helldiver characters.
    /// </summary>
    [HarmonyPatch(typeof(ActionInfo), nameof(ActionInfo.GetManaCost), typeof(Character))]
    internal static class ActionInfo_GetManaCost_Patch
    {
        private static void Postfix(ActionInfo __instance, Character character, ref int __result)
        {
            // Zero and negative costs pass through untouched; for example, a cost of 3 on a tree
            // action cast by a Helldiver becomes 0.
            if (__result > 0 && Starter.IsHelldiver(character) && Starter.IsStratagem(__instance)) __result = 0;
        }
    }
}
