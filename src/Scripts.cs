using System;
using System.Collections.Generic;
using System.Diagnostics;
using Burst2Flame;
using HarmonyLib;
using ModNet;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HelldiverTree
{
    // The Helldiver tree: its checks, constants, and its kit in the skill tree.
    internal static class Registry
    {
        // The tree itself, on the unused extension block - see TreeCompat.
        internal const SkillType Tree = SkillType.SkillType15;
        internal const string TreeName = "Helldiver";

        private static bool _built;
        private static bool _failed;

        // Set once the final kit exists in Game.Instance and the engine's own
        // lists (which Build reads when an actor is created) have been given it.
        internal static bool Ready { get; private set; }

        internal static Sprite TreeIcon;

        // The lists Game.Awake reads into the engine's tables, so the kit is
        // in place before any actor - the visuals, any host, the server - is made.
        internal static readonly List<SkillInfo> Skills = new List<SkillInfo>();
        internal static readonly List<ActionInfo> Actions = new List<ActionInfo>();
        internal static readonly List<ActionStatusInfo> Statuses = new List<ActionStatusInfo>();
        internal static readonly List<CharacterInfo> Characters = new List<CharacterInfo>();

        // The doctrines live here too, so SkillSync's copy dictionaries hold them
        // (a loadout cannot reference an entity that is not in the tables), but
        // not in GetSkills - the list most of the game enumerates. A chosen
        // doctrine then renders like any skill and is told apart on its own: no
        // Minimised tab picks its research up, no pool shuffle stocks the skill
        // bar with it, and the replays and the game's change-log keep theirs as
        // an unknown reference rather than an unknown skill.
        internal static readonly List<SkillInfo> HiddenSkills = new List<SkillInfo>();

        /// <summary>
        /// A null skill counts as not ours.
        /// </summary>
        internal static bool IsOurs(SkillInfo skill) => skill != null && skill.SkillType == Tree;

        // The three places the game keeps a SkillInfo, all keyed by the Guid:
        // Game.GetSkill reads one of them exactly, so every skill of the tree
        // must be in each.
        private static readonly AccessTools.FieldRef<Game, Dictionary<Guid, SkillInfo>> SkillDict =
            AccessTools.FieldRefAccess<Game, Dictionary<Guid, SkillInfo>>("_SkillInfo_Dict");

        private static readonly AccessTools.FieldRef<Game, Dictionary<string, SkillInfo>> SkillGuidDict =
            AccessTools.FieldRefAccess<Game, Dictionary<string, SkillInfo>>("skillGuidDict");

        private static readonly AccessTools.FieldRef<Game, Dictionary<Guid, CharacterInfo>> CharacterDict =
            AccessTools.FieldRefAccess<Game, Dictionary<Guid, CharacterInfo>>("_Character_Dict");

        internal static void EnsureRegistered()
        {
            // A build that threw stays out for the rest of the process; later calls return here
            // and never retry it.
            if (_failed) return;

            Game game = Game.Instance;
            // Until the game has filled its own tables this returns without doing anything, so it
            // is meant to be called again later.
            if (game == null || Empty(game.Skills) || Empty(game.Actions) || Empty(game.ActionStatuses)) return;

            if (!_built)
            {
                try
                {
                    var sw = Stopwatch.StartNew();
                    SkillBook.Build();
                    // This is set only after Build returns, so a throw leaves the tree unbuilt and
                    // it is marked failed instead.
                    _built = true;
                    Plugin.ModLog.LogInfo($"Built the Helldiver tree in {sw.ElapsedMilliseconds} ms.");
                }
                catch (Exception ex)
                {
                    _failed = true;
                    Plugin.ModLog.LogError("Couldn't build the Helldiver tree, so it is left out of the game: " + ex);
                    return;
                }
            }

            Eruptor.EnsureRegistered(game);
            HelldiverArmor.EnsureRegistered(game);

            // The engine's own lists first: Game.Awake read them into the
            // tables when the process loaded, so each one from here is the rule
            // for anyone - host, client, server - making an actor.
            bool fresh = Append(game.ActionStatuses, Statuses) | Append(game.Actions, Actions)
                       | Append(game.Skills, Skills) | Append(game.Skills, HiddenSkills)
                       | Append(game.Characters, Characters);

            var skillDict = SkillDict(game);
            var guidDict = SkillGuidDict(game);
            foreach (SkillInfo skill in Skills)
            {
                // The indexer overwrites an existing entry, so calling this again neither throws
                // nor duplicates.
                if (skillDict != null) skillDict[skill.Guid] = skill;
                // A name-keyed dictionary that is still empty is left alone; only one the game has
                // already filled gets our entries.
                if (guidDict != null && guidDict.Count > 0) guidDict[skill.Guid.ToString()] = skill;
            }
            foreach (SkillInfo hidden in HiddenSkills)
            {
                if (skillDict != null) skillDict[hidden.Guid] = hidden;
                if (guidDict != null && guidDict.Count > 0) guidDict[hidden.Guid.ToString()] = hidden;
            }

            var characterDict = CharacterDict(game);
            if (characterDict != null)
            {
                foreach (CharacterInfo character in Characters)
                    characterDict[character.Guid] = character;
            }

            AddTab();
            Expr.AllowAll();

            // This is reached on every call that gets past the checks above, not only the first.
            Ready = true;

            if (fresh)
            {
                Plugin.ModLog.LogInfo(
                    $"Helldiver tree registered: {Skills.Count} skills, {Actions.Count} actions (from #{game.Actions.IndexOf(Actions[0])}), " +
                    $"{Statuses.Count} statuses (from #{(Statuses.Count > 0 ? game.ActionStatuses.IndexOf(Statuses[0]) : -1)}).");
            }
        }

        private static bool Empty<T>(List<T> list) => list == null || list.Count == 0;

        // Admits entries the list does not hold yet, returning whether any were.
        private static bool Append<T>(List<T> target, List<T> ours) where T : class
        {
            bool added = false;
            foreach (T entry in ours)
            {
                // The check is by reference, so repeated registration adds each entry once and
                // returns false once everything is in.
                if (!target.Contains(entry))
                {
                    target.Add(entry);
                    added = true;
                }
            }
            return added;
        }

        private static void AddTab()
        {
            // SkillTabTypes and TreeIcons are kept parallel - TreeIconFor reads
            // them by index - so the icon goes in at the same position the tab
            // does. New games rebuild the array when the client honours the
            // host's settings; this one is for the toolbar drawn already.
            MiscSettings settings = GlobalSettingsManager.instance?.miscSettings;
            if (settings == null || settings.SkillTabTypes is null) return;

            // The tab is added only once; a tab that is already present keeps its place.
            if (!settings.SkillTabTypes.Contains(Tree))
                settings.SkillTabTypes.Add(Tree);

            int position = settings.SkillTabTypes.IndexOf(Tree);
            Sprite[] icons = settings.TreeIcons ?? Array.Empty<Sprite>();
            // The icon array is widened to the tab count when it is too short. With 16 tabs, our
            // tab at position 15 and 15 icons, the icons are copied into a new array of 16 and
            // slot 15 takes TreeIcon.
            if (icons.Length <= position)
            {
                var wider = new Sprite[settings.SkillTabTypes.Count];
                Array.Copy(icons, wider, icons.Length);
                icons = wider;
            }
            icons[position] = TreeIcon;
            // This is assigned back even when the array was not widened, so settings with no
            // TreeIcons end up with an array.
            settings.TreeIcons = icons;
        }
    }

    // Target the operator where their gun can hit, firing at their feet when
    // they are close enough and where they are heading when they are not.
    internal sealed class SentryAim : AITargetChoice
    {
        /// <summary>
        /// This one list is shared by every SentryAim. Its contents only hold during a single
        /// ChooseTarget call.
        /// </summary>
        private static readonly List<Character> Candidates = new List<Character>();

        private readonly ActionInfo gun;

        internal SentryAim(ActionInfo gun) => this.gun = gun;

        public override HexCell ChooseTarget(Character character, HexCell characterPosition)
        {
            PlayerMovement movement = character?.PlayerMovement;
            if (movement == null || gun == null) return null;

            // When no position is given, the sentry's current cell is used as the firing origin.
            HexCell origin = characterPosition != null ? characterPosition : character.Cell;
            Candidates.Clear();
            Candidates.AddRange(ActionInfo.GetEnemies(character, false, false, false));

            // The same test the weapon renders its aim with, so the straw drawn
            // from the sentry sits where the turret points.
            for (int i = Candidates.Count - 1; i >= 0; i--)
            {
                // A null entry or an enemy with no cell is dropped rather than tested.
                HexCell cell = Candidates[i] is null ? null : Candidates[i].Cell;
                if (cell == null || !movement.CanCast(Single(cell), gun, false, origin, false).CanCast)
                    Candidates.RemoveAt(i);
            }

            // Random.Range excludes its integer maximum, so each remaining enemy is equally
            // likely. When none is in reach the result is null.
            return Candidates.Count == 0 ? null : Candidates[UnityEngine.Random.Range(0, Candidates.Count)].Cell;
        }

        private static Burst2Flame.Observable.StructList<HexCell> Single(HexCell cell)
        {
            var targets = new Burst2Flame.Observable.StructList<HexCell>();
            targets.Add(cell);
            return targets;
        }

        // The gun carries the choice itself, so everything that picks an
        // operator's target by the gun he has out - the loadout at start and
        // the change-weapon rule - aims the sentry the same way.
        internal static void Apply(SkillAndAI loadout, ActionInfo gun)
        {
            var choices = new AITargetChoice[] { new SentryAim(gun) };
            gun.AITargetChoices = choices;
            // The loadout's own choices are replaced only when it overrides behaviour. Otherwise
            // the gun's choices alone apply.
            if (loadout.AIOverrideInfo.OverrideBehavior)
                loadout.AIOverrideInfo.AITargetChoices = choices;
        }
    }
}
