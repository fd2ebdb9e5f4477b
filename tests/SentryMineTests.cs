using System.Collections.Generic;
using System.Linq;
using Burst2Flame;
using HelldiverTree;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The minefields and the sentries, from the cast to their clean-up.</summary>
    public class SentryMineTests
    {
        private static GameLogic Logic => StandInGame.Logic;


        /// <summary>
        /// A line counts only if it starts with the action name followed by " hits " and names who
        /// anywhere in the rest of the line.
        /// </summary>
        private static int Hits(int from, string action, string who) =>
            Host.Log.Skip(from).Count(l => l.StartsWith(action + " hits ") && l.Contains(who));

        /// <summary>
        /// These are the ground effects whose action has the given name, that is, every mine one
        /// field has laid.
        /// </summary>
        private static List<GroundEffect> Mines(string action) => Logic.GroundEffects.Where(g => g.Action.name == action).ToList();

        [Theory]
        [InlineData("MD-6 Anti-Personnel Minefield", "mine_blast_ap")]
        [InlineData("MD-I4 Incendiary Mines", "mine_blast_fire")]
        [InlineData("MD-8 Gas Mines", "mine_blast_gas")]
        public void MinefieldLaysMinesThatGoOffUnderfoot(string field, string blast)
        {
            var hero = Host.NewBattle();
            // The foe starts at -9,0, well away from the target -4,0, so no mine lands under it
            // before it is moved.
            var foe = Host.Enemy("Foe", -9, 0);
            var target = StandInGame.Hex(-4, 0);
            int heard = AudioSource.Played.Count;
            Assert.True(Host.Cast(hero, field, -4, 0));
            Host.Wait(3f);
            // 7 to 12 mines on distinct hexes within 3, each shown by its marker, brought in by one pod.
            var mines = Mines(field);
            Assert.InRange(mines.Count, 7, 12);
            Assert.Equal(mines.Count, mines.Select(g => g.Origin).Distinct().Count());
            Assert.All(mines, g => Assert.InRange(g.Origin.Distance(target), 0, 3));
            Assert.Equal(mines.Count, Host.Live<MineMarker>());
            Assert.Equal(1, Host.Live<MineDispenser>());

            var mine = mines[0];
            int from = Host.Log.Count;
            // Placing the foe on a mine sets it off at once: exactly one hit from the mine's
            // ActionOnEnter, and that mine's ground effect is removed.
            Logic.Place(foe, mine.Origin);
            Assert.Equal(1, Hits(from, mine.ActionOnEnter.name, "Foe"));
            Assert.DoesNotContain(mine, Logic.GroundEffects);
            Host.Wait(1f);
            // The blast plays as one MineBlastRun with the field's own blast sound, alongside the
            // pod's dispense sound, and the spent mine's marker is gone.
            Assert.Equal(1, Host.Live<MineBlastRun>());
            Assert.Contains("HD_" + blast, Host.SoundsSince(heard));
            Assert.Contains("HD_mine_dispense", Host.SoundsSince(heard));
            Assert.Equal(mines.Count - 1, Host.Live<MineMarker>());
            // After 16 more seconds no blast run, dispenser or scrap remains.
            Host.Wait(16f);
            Assert.Equal(0, Host.Live<MineBlastRun>() + Host.Live<MineDispenser>() + Host.Live<Scrap>());
        }

        [Fact]
        public void MinesLandOnOpenHexesOnlyAndSetOffWhatIsAlreadyThere()
        {
            var hero = Host.NewBattle();
            var target = StandInGame.Hex(-4, 0);
            // Five open hexes, one of them the target. Every other hex within 3 is made unwalkable
            // below, so only five hexes can take mines even though a field lays at least 7.
            var open = new[] { (-4, 0), (-5, 1), (-3, -1), (-6, 2), (-2, 0) }.Select(p => StandInGame.Hex(p.Item1, p.Item2)).ToList();
            var shut = HexCellManager.instance.cells.GetCells().Where(c => c.Distance(target) <= 3 && !open.Contains(c)).ToList();
            Host.Enemy("Foe", -4, 0);
            const string field = "MD-6 Anti-Personnel Minefield", blast = "Anti-Personnel Mine Blast";
            try
            {
                // The shut hexes are reopened in finally, since the board is reused by later
                // battles.
                foreach (var c in shut) c.IsWalkable = false;
                // Fewer open hexes than mines: one on each, and the one laid under the foe goes off at once.
                int from = Host.Log.Count;
                Assert.True(Host.Cast(hero, field, -4, 0));
                Host.Wait(3f);
                var first = Mines(field);
                // The mines lie on the four open hexes other than the foe's: the mine laid under
                // the foe went off on landing, giving one hit. Ordering both lists by name
                // compares them as sets.
                Assert.Equal(open.Skip(1).OrderBy(c => c.name), first.Select(g => g.Origin).OrderBy(c => c.name));
                Assert.Equal(1, Hits(from, blast, "Foe"));

                // A second field on the same hexes: each new mine sets off the old one there (four of
                // them next to the foe), and the new one under the foe goes off again.
                from = Host.Log.Count;
                Assert.True(Host.Cast(hero, field, -4, 0));
                Host.Wait(3f);
                // None of the first field's ground effects survives the second field.
                Assert.Empty(first.Intersect(Logic.GroundEffects));
                Assert.Equal(first.Select(g => g.Origin).OrderBy(c => c.name), Mines(field).Select(g => g.Origin).OrderBy(c => c.name));
                Assert.Equal(5, Hits(from, blast, "Foe"));
            }
            finally { foreach (var c in shut) c.IsWalkable = true; }
        }

        [Theory]
        [InlineData("A/MG-43 Machine Gun Sentry", "MachineGun", 4, "mg_fire", null)]
        [InlineData("A/G-16 Gatling Sentry", "Gatling", 4, "gatling_fire", null)]
        [InlineData("A/M-12 Mortar Sentry", "Mortar", 6, "mortar_fire", "mortar_impact")]
        [InlineData("A/MLS-4X Rocket Sentry", "Rocket", 4, "rocket_fire", "mine_blast_ap")]
        [InlineData("A/ARC-3 Tesla Tower", "Tesla", 4, "tesla_zap", null)]
        [InlineData("A/FLAM-40 Flame Sentry", "Flame", 4, "flame_fire", null)]
        public void SentryDropsInAimsAndFires(string skill, string kind, int foeX, string fire, string hit)
        {
            var hero = Host.NewBattle();
            // The hero's ability power of 23 must be copied onto the sentry.
            hero["AbilityPower"] = 23f;
            Host.Enemy("Foe", foeX, 0);
            int heard = AudioSource.Played.Count;
            Assert.True(Host.Cast(hero, skill, 1, 0));
            // The sentry is the one battle character whose SummonMaster is the hero.
            var sentry = Logic.CharactersInBattle.Single(c => c.SummonMaster == hero);
            var rig = sentry.PlayerMovement.GetComponent<SentryRig>();
            Assert.Equal(kind, rig.Kind.ToString());
            // The sentry's prefab must be the body registered for its CharacterInfo in
            // SentryModel.Bodies.
            Assert.Same(SentryModel.Bodies[sentry.CharacterInfo], sentry.CharacterInfo.Prefab);
            Assert.Equal(23f, sentry.AbilityPower);
            // It rides down in a hellpod, its rig still, and the pod is gone once it has landed.
            Host.Wait(0.2f);
            Assert.NotNull(sentry.PlayerMovement.GetComponent<HellpodDrop>());
            Assert.False(rig.enabled);
            Host.Wait(4f);
            Assert.Null(sentry.PlayerMovement.GetComponent<HellpodDrop>());
            Assert.True(rig.enabled);
            // The Tesla Tower's call-in uses the structure voice line; every other sentry uses the
            // sentry line.
            Assert.Contains(kind == "Tesla" ? "HD_vo_structure" : "HD_vo_sentry", Host.SoundsSince(heard));

            // On its turn it aims at the foe, fires its burst and the shots hit.
            var gun = sentry.Skills[0].ActionsGranted[0];
            int from = Host.Log.Count;
            Host.EndRound();
            Assert.Contains($"{sentry.CharacterName} (AI) uses {gun.name} on {foeX},0.", Host.Log.Skip(from));
            Host.Wait(0.2f);
            // The burst travels as ShotRun objects, and the hits are logged a few seconds later.
            Assert.True(Host.Live<ShotRun>() > 0);
            Host.Wait(3f);
            Assert.True(Hits(from, gun.name, "Foe") > 0);
            Assert.Contains("HD_" + fire, Host.SoundsSince(heard));
            // Only the mortar and rocket sentries have an impact sound; the rocket's reuses the
            // anti-personnel mine blast.
            if (hit != null) Assert.Contains("HD_" + hit, Host.SoundsSince(heard));
            Host.Wait(10f);
            Assert.Equal(0, Host.Live<ShotRun>() + Host.Live<HellpodDrop>() + Host.Live<Scrap>());
        }

        [Fact]
        public void DeadSentryBlowsUpIntoScrapOnceAndKeepsItsBody()
        {
            var hero = Host.NewBattle();
            Assert.True(Host.Cast(hero, "A/MG-43 Machine Gun Sentry", 1, 0));
            // Waiting 17 s first lets the landing's pod and scrap clear, so the counts below start
            // from zero.
            Host.Wait(17f);
            var sentry = Logic.CharactersInBattle.Single(c => c.SummonMaster == hero);
            var rig = sentry.PlayerMovement.GetComponent<SentryRig>();
            Assert.Equal(0, Host.Live<Scrap>());
            int heard = AudioSource.Played.Count;
            // Killing the sentry leaves one Scrap, hides the rig's visual, and plays only the
            // game's Barrel Explosion.
            sentry.SetHealth(0f);
            Host.Wait(1f);
            Assert.Equal(1, Host.Live<Scrap>());
            Assert.False(rig.Visual.gameObject.activeSelf);
            Assert.Equal(new[] { "Barrel Explosion" }, Host.SoundsSince(heard));
            // Alive again, it stands again; the game's clear leaves its body alone.
            sentry.SetHealth(30f);
            Host.Wait(0.1f);
            Assert.True(rig.Visual.gameObject.activeSelf);
            // The game's ClearPrefabs must leave the registered sentry body in place.
            sentry.CharacterInfo.ClearPrefabs();
            Assert.Same(SentryModel.Bodies[sentry.CharacterInfo], sentry.CharacterInfo.Prefab);
            Host.Wait(16f);
            Assert.Equal(0, Host.Live<Scrap>());
        }

        [Fact]
        public void SentryAimsOnlyAtLivingEnemiesItsGunReaches()
        {
            var hero = Host.NewBattle();
            Host.Enemy("Near", 3, 0);
            var far = Host.Enemy("Far", 7, 0);
            Assert.True(Host.Cast(hero, "A/M-12 Mortar Sentry", 1, 0));
            Host.Wait(4f);
            int from = Host.Log.Count;
            Host.EndRound();
            // With Near on 3,0 and Far on 7,0, the mortar shoots at 7,0. Once Far is dead it
            // reports no target even though Near still lives.
            Assert.Contains("Mortar Sentry (AI) uses Mortar Sentry Shell on 7,0.", Host.Log.Skip(from));
            Logic.Kill(far);
            from = Host.Log.Count;
            Host.EndRound();
            Assert.Contains("Mortar Sentry (AI) has no target.", Host.Log.Skip(from));
        }

        [Fact]
        public void VanillaArcherKeepsItsOwnAiBodyAndPower()
        {
            var hero = Host.NewBattle();
            var raise = StandInGame.Game.Skills.First(s => s.name == "SHD_1_A4_Raise Skeletal Archer");
            // This reads the AI override of the first summon of the archer-raising action: it
            // overrides behaviour and has no SentryAim among its target choices.
            var ai = raise.ActionsGranted[0].Summons[0].SkillsAndAI[0].AIOverrideInfo;
            Assert.True(ai.OverrideBehavior);
            Assert.DoesNotContain(ai.AITargetChoices, c => c is SentryAim);
            hero.Skills.Add(raise);
            Assert.True(Host.Cast(hero, raise.ActionsGranted[0].name, 1, 0));
            var archer = Logic.CharactersInBattle.Single(c => c.SummonMaster == hero);
            // The summoned archer gets no SentryRig and keeps 0 ability power, unlike a sentry,
            // which takes the hero's.
            Assert.Null(archer.PlayerMovement.GetComponent<SentryRig>());
            Assert.Equal(0f, archer.AbilityPower);
        }
    }
}
