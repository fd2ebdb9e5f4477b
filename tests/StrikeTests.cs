/*
 * Casts each Eagle and orbital stratagem at hex 3,2 and follows it with Host.Wait and
 * Host.EndRound. It checks when the hit lands, which ground effect and per-hex visuals appear, and
 * which shakes and sounds occur. Snap records every live Object before the cast and Left lists
 * what is new and visible afterwards, so Assert.Empty(Left(before)) is each test's clean-up check.
 * Runs<T> turns live run components into the hexes they stand on, and Shown reads whether a named
 * child of a per-hex ground visual is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Burst2Flame;
using HelldiverTree;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Eagles, orbitals and barrages, each from the cast at a hex to its clean-up.</summary>
    public class StrikeTests
    {
        private static GameLogic Logic => StandInGame.Logic;
        private static List<ShakeIntensity> Shakes => CameraController.instance.Shakes;
        private static HexCell Hex(int x, int y) => StandInGame.Hex(x, y);

        /// <summary>Everything alive now, to tell afterwards what a run left behind.</summary>
        private static HashSet<Object> Snap() => new HashSet<Object>(Object.Live, ReferenceEqualityComparer.Instance);

        /// <summary>Objects in the scene and materials made since the snapshot and still alive (hidden holders aside).</summary>
        private static List<string> Left(HashSet<Object> before) => Object.Live.Where(o => !before.Contains(o)
            && (o is GameObject g ? g.transform.root.gameObject.hideFlags == HideFlags.None : o is Material m && m.hideFlags == HideFlags.None))
            .Select(o => o.name).ToList();

        /// <summary>
        /// The names are space-separated and each gets the HD_ prefix. Each one must be among the
        /// clips played since from, in any order.
        /// </summary>
        private static void Heard(int from, string names)
        {
            var played = Host.SoundsSince(from);
            foreach (var name in names.Split(' ')) Assert.Contains("HD_" + name, played);
        }

        private static bool Has(Character c, string status) => c.Statuses.Any(s => s.Info.Name == status);

        /// <summary>The hexes the live runs of a kind stand on.</summary>
        private static List<HexCell> Runs<T>() where T : Component =>
            Object.FindObjectsOfType<T>().Select(r => HexCellManager.instance.GetHexCellFromPos(r.transform.position)).ToList();

        /// <summary>Whether the part of the ground visual (its own root, off the effect) on the hex shows.</summary>
        private static bool Shown(string root, string part, int x, int y) => Object.Live.OfType<GameObject>()
            .Single(g => g.name == root && (g.transform.position - Hex(x, y).transform.position).sqrMagnitude < 0.01f)
            .transform.Find(part).gameObject.activeSelf;

        [Fact]
        public void NapalmRunSetsTheGroundBurningForThreeTurns()
        {
            var hero = Host.NewBattle();
            var foe = Host.Enemy("Foe", 3, 2);
            // The ally stands on 6,-3, outside the fire, until it is placed inside.
            var ally = StandInGame.AddCharacter("Ally", 0, 6, -3);
            var before = Snap();
            int sounds = AudioSource.Played.Count, shakes = Shakes.Count;
            Assert.True(Host.Cast(hero, "Eagle Napalm Airstrike", 3, 2));
            Host.Wait(0.5f);
            // The jet is in on the call; the hit lands with the middle canister, at 1.5 s.
            Assert.Single(Runs<NapalmRun>());
            Assert.False(Has(foe, "Heat"));
            Assert.Empty(Logic.GroundEffects);
            // At 1.8 s the foe has Heat. One ground effect covers 37 hexes with a NapalmFire each,
            // which is radius 3: 1 + 3·3·4 = 37.
            Host.Wait(1.3f);
            Assert.True(Has(foe, "Heat"));
            Assert.Equal(37, Assert.Single(Logic.GroundEffects).EffectedCells.Count);
            Assert.Equal(37, Host.Live<NapalmFire>());
            Host.Wait(0.5f);
            // Tar shows on 0,2 and 6,2, each 3 hexes from 3,2 along the row, which is the rim of
            // the area.
            Assert.True(Shown("HD_NapalmFire", "Tar", 0, 2) && Shown("HD_NapalmFire", "Tar", 6, 2));
            Assert.Equal(new[] { ShakeIntensity.Medium, ShakeIntensity.Large }, Shakes.Skip(shakes));
            Heard(sounds, "beacon vo_eagle eagle_flyby napalm_incoming napalm_impact");
            // Who walks in burns.
            Logic.Place(ally, Hex(2, 2));
            Assert.True(Has(ally, "Napalm"));
            // The effect is still there after two round ends and gone after the third.
            Host.EndRound();
            Host.EndRound();
            Assert.Single(Logic.GroundEffects);
            Host.EndRound();
            Assert.Empty(Logic.GroundEffects);
            Host.Wait(8f);
            Assert.Empty(Left(before));
        }

        [Theory]
        [InlineData("Eagle 500kg Bomb", typeof(Eagle500Run), 1.8f, "Large Medium", "beacon vo_eagle eagle_flyby bomb500_fall bomb500_blast")]
        [InlineData("Orbital Railcannon Strike", typeof(RailcannonRun), 1.3f, "Large", "vo_orbital rail_laser rail_impact")]
        public void EagleRouteStrikeHitsWithItsRunsImpact(string action, Type run, float impactAt, string shaken, string heard)
        {
            var hero = Host.NewBattle();
            Host.Enemy("Foe", 3, 2);
            var before = Snap();
            int sounds = AudioSource.Played.Count, shakes = Shakes.Count, log = Host.Log.Count;
            Assert.True(Host.Cast(hero, action, 3, 2));
            // The check waits until 0.3 s before impactAt, so the run is on 3,2 with no hit yet;
            // 0.6 s later the hit is logged. For the 500kg bomb that means no hit at 1.5 s and a
            // hit at 2.1 s.
            Host.Wait(impactAt - 0.3f);
            Assert.Single(Object.FindObjectsOfType<EagleRun>(), r => r.GetType() == run && r.transform.position == Hex(3, 2).transform.position);
            Assert.DoesNotContain(action + " hits Foe.", Host.Log.Skip(log));
            Host.Wait(0.6f);
            Assert.Contains(action + " hits Foe.", Host.Log.Skip(log));
            // These strikes lay no ground effect.
            Assert.Empty(Logic.GroundEffects);
            Host.Wait(16f);
            // The shakes, joined by spaces, must match in order, for example Large then Medium for
            // the 500kg bomb.
            Assert.Equal(shaken, string.Join(" ", Shakes.Skip(shakes)));
            Heard(sounds, heard);
            Assert.Empty(Left(before));
        }

        [Fact]
        public void GasShellBurstsAndItsCloudSpreadsOutFromTheBurst()
        {
            var hero = Host.NewBattle();
            var foe = Host.Enemy("Foe", 3, 2);
            var ally = StandInGame.AddCharacter("Ally", 0, 6, -3);
            var before = Snap();
            int sounds = AudioSource.Played.Count, shakes = Shakes.Count;
            Assert.True(Host.Cast(hero, "Orbital Gas Strike", 3, 2));
            Host.Wait(0.5f);
            Assert.Single(Runs<GasRun>());
            Assert.Empty(Logic.GroundEffects);
            // The shell lands at 1 s: the cloud is laid, and shows first where it burst, 3 hexes out 0.8 s later.
            Host.Wait(0.9f);
            Assert.True(Has(foe, "Poisoned"));
            Assert.Equal(37, Assert.Single(Logic.GroundEffects).EffectedCells.Count);
            Assert.Equal(37, Host.Live<GasCloud>());
            Assert.True(Shown("HD_GasCloud", "Stain", 3, 2));
            Assert.False(Shown("HD_GasCloud", "Stain", 6, 2));
            Host.Wait(0.8f);
            Assert.True(Shown("HD_GasCloud", "Stain", 6, 2));
            // The shell's landing gives a single Low shake.
            Assert.Equal(new[] { ShakeIntensity.Low }, Shakes.Skip(shakes));
            Heard(sounds, "vo_orbital gas_whistle gas_impact gas_cloud");
            // Who walks in is gassed, and the gas poisons at their turn start.
            Logic.Place(ally, Hex(4, 2));
            Assert.True(Has(ally, "Gas"));
            Host.EndRound();
            // The gassed ally is poisoned at its next turn start. After the third round end the
            // cloud is gone; a fourth round and 10 s let its objects clear before the leftovers
            // check.
            Assert.True(Has(ally, "Poisoned"));
            Host.EndRound();
            Host.EndRound();
            Assert.Empty(Logic.GroundEffects);
            Host.EndRound();
            Host.Wait(10f);
            Assert.Empty(Left(before));
        }

        [Theory]
        [InlineData("Orbital 120mm HE Barrage", 8, 4, 3, ShakeIntensity.Medium)]
        [InlineData("Orbital 380mm HE Barrage", 3, 6, 4, ShakeIntensity.Large)]
        public void BarrageShellsRandomHexesWithinItsSpreadEachTurn(string action, int shells, int spread, int turns, ShakeIntensity shake)
        {
            var hero = Host.NewBattle();
            hero["ActionPoints"] = 10f;
            var before = Snap();
            int sounds = AudioSource.Played.Count, shakes = Shakes.Count;
            Assert.True(Host.Cast(hero, action, 3, 2));
            // After the call there is only the zone's ground effect, one marker, and the beacon
            // and orbital voice; no shell has fallen yet.
            Host.Wait(1f);
            Assert.Single(Logic.GroundEffects);
            Assert.Equal(1, Host.Live<BarrageMarker>());
            Assert.Empty(Runs<ShellRun>());
            Heard(sounds, "beacon vo_orbital");
            // Runs turns + 1 rounds. Each of the first turns rounds fires shells shells on
            // distinct hexes within spread of 3,2, and the extra round fires none. For the 120mm
            // that means 8 shells within 4 over 3 turns, so 24 impacts and 24 Medium shakes in
            // total.
            for (int turn = 1; turn <= turns + 1; turn++)
            {
                Host.EndRound();
                Host.Wait(2.5f);
                var hexes = Runs<ShellRun>();
                Assert.Equal(turn <= turns ? shells : 0, hexes.Count);
                Assert.All(hexes, h => Assert.InRange(h.Distance(Hex(3, 2)), 0, spread));
                Assert.Equal(hexes.Count, hexes.Distinct().Count());
                // About 12 s per round in all lets each volley land and clear before the next
                // round end.
                Host.Wait(9.5f);
            }
            Assert.Empty(Logic.GroundEffects);
            Assert.Equal(shells * turns, AudioSource.Played.Skip(sounds).Count(p => p.clip == "HD_orbital_impact"));
            Assert.Equal(Enumerable.Repeat(shake, shells * turns), Shakes.Skip(shakes));
            Host.Wait(6f);
            Assert.Empty(Left(before));
        }

        [Fact]
        public void LaserBurnsAnEnemyInReachOnPlacingAndOnTurnsLeft()
        {
            var hero = Host.NewBattle();
            var foe = Host.Enemy("Foe", 5, 2);
            // The ally on 3,3 is inside the zone but must never be aimed at.
            StandInGame.AddCharacter("Ally", 0, 3, 3);
            var before = Snap();
            int sounds = AudioSource.Played.Count, shakes = Shakes.Count;
            Assert.True(Host.Cast(hero, "Orbital Laser", 3, 2));
            Host.Wait(0.5f);
            Assert.Equal(1, Host.Live<LaserMarker>());
            // The beam stands on the foe's hex 5,2, not on the cast hex 3,2.
            Assert.Equal(new[] { Hex(5, 2) }, Runs<LaserRun>());
            Host.Wait(7.5f);
            Assert.True(Has(foe, "Heat"));
            Assert.Equal(new[] { ShakeIntensity.Medium }, Shakes.Skip(shakes));
            Heard(sounds, "beacon vo_orbital laser_charge laser_beam laser_end");
            // No enemy in reach: the turn is spent on nothing (the ally in the zone is never aimed at).
            Logic.Place(foe, Hex(-5, 0));
            Host.EndRound();
            Host.Wait(0.5f);
            Assert.Empty(Runs<LaserRun>());
            Logic.Place(foe, Hex(5, 2));
            Host.EndRound();
            Host.Wait(0.5f);
            Assert.Equal(new[] { Hex(5, 2) }, Runs<LaserRun>());
            Host.Wait(7.5f);
            // Three turns spent: the zone's last turn start burns nothing.
            Host.EndRound();
            Host.Wait(0.5f);
            Assert.Empty(Runs<LaserRun>());
            Assert.Empty(Logic.GroundEffects);
            Host.Wait(1f);
            Assert.Empty(Left(before));
        }

        [Fact]
        public void LaserAndBarrageOnOneHexKeepTheirOwnTurns()
        {
            var hero = Host.NewBattle();
            Host.Enemy("Foe", 5, 2);
            // Both strikes are cast on 3,2 in one turn. In each of the next two rounds both must
            // fire, 8 shells and one beam, so neither zone uses up the other's turns.
            hero["ActionPoints"] = 10f;
            Assert.True(Host.Cast(hero, "Orbital Laser", 3, 2));
            Assert.True(Host.Cast(hero, "Orbital 120mm HE Barrage", 3, 2));
            Host.Wait(8f);
            for (int turn = 1; turn <= 2; turn++)
            {
                Host.EndRound();
                Host.Wait(2.5f);
                Assert.Equal(8, Runs<ShellRun>().Count);
                Assert.Single(Runs<LaserRun>());
                Host.Wait(8f);
            }
        }

        [Fact]
        public void RunEndsWhenTheBattleScreenIsLeft()
        {
            var hero = Host.NewBattle();
            var gui = GUIManager.instance;
            var was = gui.CurrentGuiState;
            try
            {
                var before = Snap();
                Assert.True(Host.Cast(hero, "Eagle 500kg Bomb", 3, 2));
                // On the debug menu the run carries on; once the map screen is shown it is gone
                // within 0.1 s.
                gui.CurrentGuiState = GUIState.DebugMenu;
                Host.Wait(0.5f);
                Assert.Single(Runs<Eagle500Run>());
                gui.CurrentGuiState = GUIState.Map;
                Host.Wait(0.1f);
                Assert.Empty(Runs<Eagle500Run>());
                // The original GUI state is restored before the leftovers check, and again in
                // finally in case an assertion failed.
                gui.CurrentGuiState = was;
                Host.Wait(7f);
                Assert.Empty(Left(before));
            }
            finally { gui.CurrentGuiState = was; }
        }

        [Fact]
        public void NapalmDressBurnsWhicheverGroundVisualThereIs()
        {
            Host.NewBattle();
            // Origin stands in for a ground visual placed on the origin hex.
            var origin = new GameObject("Origin");
            try
            {
                var strike = ScriptableObject.CreateInstance<ActionInfo>();
                strike.GroundEffectPrefabOnOrigin = origin;
                // Dress with radius 2 puts NapalmFire on the action's GroundEffect but leaves the
                // origin prefab without it. The end effect's EagleStrike carries kind Napalm and
                // the radius that was passed.
                Napalm.Dress(strike, 2);
                Assert.NotNull(strike.GroundEffect.GetComponent<NapalmFire>());
                Assert.Null(strike.GroundEffectPrefabOnOrigin.GetComponent<NapalmFire>());
                var run = strike.ActionVisualSet.endEffectTarget.effect.GetComponent<EagleStrike>();
                Assert.Equal((EagleRunKind.Napalm, 2), (run.Kind, run.Radius));
                var bare = ScriptableObject.CreateInstance<ActionInfo>();
                int log = Host.Log.Count;
                // An action with no ground visual gets no GroundEffect and a log line saying so,
                // but it still gets its EagleStrike run.
                Napalm.Dress(bare, 3);
                Assert.Null(bare.GroundEffect);
                Assert.Contains(Host.Log.Skip(log), l => l.Contains("Napalm: Meteor has no ground visual"));
                Assert.NotNull(bare.ActionVisualSet.endEffectTarget.effect.GetComponent<EagleStrike>());
            }
            finally { Object.DestroyImmediate(origin); }
        }
    }
}
