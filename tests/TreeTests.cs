using System;
using System.Linq;
using Burst2Flame;
using HelldiverTree;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>The tree in the game's tables, the starter preset, the test hero, the skill tree screen and analytics.</summary>
    public class TreeTests
    {
        [Fact]
        public void TreeIsRegisteredIntoTheGamesTables()
        {
            // Starting a battle is what registers the tree, so Registry.Ready and the log line are
            // checked right after it.
            Host.NewBattle();
            var game = StandInGame.Game;
            Assert.True(Registry.Ready);
            // The log line must carry the same counts the Registry holds, and the failure message
            // must be absent.
            Assert.Contains(Host.Log, l => l.Contains($"Helldiver tree registered: {Registry.Skills.Count} skills, {Registry.Actions.Count} actions"));
            Assert.DoesNotContain(Host.Log, l => l.Contains("Couldn't build the Helldiver tree"));
            Assert.Equal(39, Registry.Skills.Count);
            // Assert.Same requires the game's guid lookup to return the registered object itself,
            // not an equal copy.
            Assert.All(Registry.Skills, s => Assert.Same(s, game.GetSkill(s.Guid)));
            Assert.All(Registry.Actions, a => Assert.Contains(a, game.Actions));
            Assert.All(Registry.Statuses, s => Assert.Contains(s, game.ActionStatuses));
            // The six sentry bodies, each dressed and found by its guid.
            Assert.Equal(6, Registry.Characters.Count);
            Assert.All(Registry.Characters, c => { Assert.Same(c, game.GetCharacter(c.Guid)); Assert.True(SentryModel.Bodies.ContainsKey(c)); });

            // Each later trigger (presets read, characters loaded, the screen opened) adds nothing twice.
            int skills = game.Skills.Count, actions = game.Actions.Count, statuses = game.ActionStatuses.Count, characters = game.Characters.Count;
            // Reading the property is itself one of the triggers, so its value is discarded.
            _ = game.CharacterPresetFiles;
            StandInGame.LoadParty();
            StandInGame.SkillTree.Initialize();
            // All four counts are compared as one tuple, so a duplicate added to any table fails
            // the test.
            Assert.Equal((skills, actions, statuses, characters), (game.Skills.Count, game.Actions.Count, game.ActionStatuses.Count, game.Characters.Count));
            var settings = GlobalSettingsManager.instance.miscSettings;
            // The tree's type appears exactly once among the tabs.
            Assert.Single(settings.SkillTabTypes, t => t == Registry.Tree);
            // TreeIcons is parallel to SkillTabTypes, so the icon at the tree's tab index must be
            // the registry's icon.
            Assert.Equal(settings.SkillTabTypes.Count, settings.TreeIcons.Length);
            Assert.Same(Registry.TreeIcon, settings.TreeIcons[settings.SkillTabTypes.IndexOf(Registry.Tree)]);
            Assert.NotNull(Registry.TreeIcon);
        }

        [Fact]
        public void MissingTemplatesThrowNotFound()
        {
            Host.NewBattle();
            // A template the game lacks (or one of the mod's own, which never counts as vanilla) fails the build loudly.
            foreach (var lookup in new Action[]
            {
                () => Factory.VanillaSkill("FIRE_9_A1_Gone"), () => Factory.VanillaSkill(Registry.Skills[0].name),
                () => Factory.VanillaAction("Gone"), () => Factory.VanillaAction(Registry.Actions[0].name),
                () => Factory.VanillaStatus("GL-Gone"), () => Factory.VanillaStatus(Registry.Statuses[0].name),
                () => Factory.IconOf("Gone"), () => Factory.IconOf("Orbital Laser"), () => Factory.Attribute("Gone"),
            })
                Assert.Contains("not found", Assert.Throws<InvalidOperationException>(lookup).Message);
            // The count is captured so the test can show that a rejected duplicate clone leaves
            // Registry.Actions unchanged.
            int count = Registry.Actions.Count;
            Assert.Contains("Duplicate", Assert.Throws<InvalidOperationException>(() => Factory.CloneAction(Registry.Actions[0], Registry.Actions[0].name)).Message);
            Assert.Equal(count, Registry.Actions.Count);
        }

        [Fact]
        public void HelldiverPresetIsOfferedAndItsStratagemsCostNoMana()
        {
            var hero = Host.NewBattle();
            var game = StandInGame.Game;
            // The presets are read once so that the Helldiver preset exists before the
            // single-match lookup.
            _ = game.CharacterPresetFiles;
            var preset = Assert.Single(game.CharacterPresetFiles, p => p.PresetName == "Helldiver");
            Assert.Same(preset, game.GetPreset(Starter.PresetGuid));
            Assert.Equal(5, preset.Tier);
            Assert.Same(Eruptor.Info, preset.MainHand);
            Assert.Equal("R-36 Eruptor", preset.MainHand.name);
            Assert.Equal(new[] { "Reinforce", "Stim Pen", "Eagle Napalm Airstrike", "Orbital Laser" }, preset.StartingSkills.Select(s => s.SkillName));
            Assert.All(preset.StartingSkills, s => Assert.True(Registry.IsOurs(s)));
            Assert.Equal("Super Destroyer Support", Assert.Single(preset.SpecialPresetInfo).Title);
            // The preset it is copied from is left as it was.
            var king = game.CharacterPresetFiles.Single(p => p.name == "T5_The True King");
            // All three fields of the source preset are checked together to show the copy did not
            // write back into it.
            Assert.Equal(("The True King", "Excalibur", "Royal Blood"), (king.PresetName, king.MainHand.name, king.SpecialPresetInfo[0].Title));

            // Only a Helldiver's stratagems go free: another character's cost stays, and so does a vanilla action's.
            var other = StandInGame.AddCharacter("Other", 0, 2, 0);
            var laser = Host.Action(hero, "Orbital Laser");
            var fireball = game.Actions.First(a => a.name == "Fireball");
            // Worked case: the laser costs 0 for the hero and 10 for the other character, and
            // Fireball still costs 10 for the hero.
            Assert.Equal((0, 10, 10), (laser.GetManaCost(hero), laser.GetManaCost(other), fireball.GetManaCost(hero)));
        }

        [Fact]
        public void TestHeroKnowsTheTreeAndGetsExtraActions()
        {
            var hero = Host.NewBattle();
            // Neither extra character should get tree skills or bonus action points.
            var others = new[] { StandInGame.AddCharacter("Other", 0, 2, 0), StandInGame.AddCharacter("tester", 0, 3, 0) };
            StandInGame.LoadParty();
            // Every registry skill is saved at 1 in the hero's map.
            Assert.All(Registry.Skills, s => Assert.Equal(1f, hero.SavedMap[s.Guid]));
            Assert.Contains(hero.KnownActions(), a => a.name == "NUX-223 Hellbomb");
            Host.EndRound();
            // After one round the hero has the base 4 plus 3 extra, 7 in all. The others stay at
            // 4.
            Assert.Equal(4f + 3, hero["ActionPoints"]);
            foreach (var c in others)
            {
                Assert.Empty(c.SavedMap);
                Assert.Equal(4f, c["ActionPoints"]);
            }

            // A test hero joining after the party loaded learns the tree when selected.
            var late = StandInGame.AddCharacter(Host.TestHero, 0, 4, 0);
            var selected = StandInGame.Logic.CurrentlySelectedCharacter;
            // Selecting a character triggers the learning, and the finally block restores the
            // earlier selection so that later tests see the original state.
            try
            {
                Assert.Empty(late.SavedMap);
                StandInGame.Logic.CurrentlySelectedCharacter = late;
                Assert.Equal(Registry.Skills.Count, late.SavedMap.Count);
            }
            finally { StandInGame.Logic.CurrentlySelectedCharacter = selected; }
        }

        [Fact]
        public void SkillTreeScreenShowsTheHelldiverTab()
        {
            var hero = Host.NewBattle();
            var screen = StandInGame.SkillTree;
            screen.Initialize();
            // Initialize runs twice, so the single-tab assert also proves that a second run adds
            // no second tab.
            screen.Initialize();
            // Passing true includes inactive children, so an inactive or duplicate tab would still
            // be found.
            var tab = Assert.Single(screen.TabHolder.GetComponentsInChildren<SkillTreeTab>(true), t => t.name == "Skill Tree Tab (Helldiver)");
            Assert.True(tab.gameObject.activeSelf);
            Assert.Equal(Registry.Tree, tab.SkillType);
            Assert.Equal("Helldiver", tab.GetComponentInChildren<Text>(true).text);
            // Showers are indexed in the same order as SkillTabTypes.
            var shower = screen.Showers[GlobalSettingsManager.instance.miscSettings.SkillTabTypes.IndexOf(Registry.Tree)];
            Assert.Equal("Helldiver Tree", shower.name);
            Assert.Equal(Registry.Skills.Count, shower.transform.childCount);
            // Both sides are sorted by name, so the screen's placement order does not matter.
            Assert.Equal(Registry.Skills.OrderBy(s => s.name), screen.Items[Registry.Tree].Select(i => i.Skill).OrderBy(s => s.name));
            Assert.All(Registry.Skills, s => Assert.Contains(s, screen.EditorSkills));

            var tooltip = StandInGame.Tooltip;
            tooltip.ShowSkillTooltip(Registry.Skills.First(s => s.SkillName == "Orbital Laser"), hero, false, true, false);
            // A tree skill's subtitle names the Helldiver tree, while a vanilla skill keeps its
            // own school.
            Assert.Equal("Tier 4 Helldiver skill", tooltip.Subtitle.text);
            tooltip.ShowSkillTooltip(StandInGame.Game.Skills.First(s => s.SkillName == "Fireball"), hero, false, true, false);
            Assert.Equal("Tier 2 Fire skill", tooltip.Subtitle.text);
        }

        [Fact]
        public void AnalyticsLeaveTheTreeOut()
        {
            var hero = Host.NewBattle();
            // The count of events already sent is a baseline, so only events from this test are
            // compared.
            var sent = GameAnalyticsInitializer.Sent.Count;
            var glory = StandInGame.Game.Skills.First(s => s.name == "LGT_2_P3_Glory");
            // The hero's skills plus Glory make five, so the hero holds four.
            var skills = hero.Skills.Append(glory).ToList();
            GameAnalyticsInitializer.TriggerCreationSkillAddEvent(skills);
            foreach (var s in skills) GameAnalyticsInitializer.TriggerSkillAddEvent(s);
            // Only Glory produces events, one creation event and one add event.
            Assert.Equal(new[] { "creation_skill_add:LGT_2_P3_Glory", "skill_add:LGT_2_P3_Glory" }, GameAnalyticsInitializer.Sent.Skip(sent));
            // The caller's own list keeps the tree's skills.
            Assert.Equal(5, skills.Count);
        }
    }
}
