/*
 * Drives each beacon and self stratagem through a battle built by Host.NewBattle: cast at a hex,
 * move the clock with Host.Wait and the turns with Host.EndRound, then check markers, runs, sound
 * clips, log lines and camera shakes at set moments. Each test first snapshots the root objects
 * and marks the current sound and log counts, so later checks see only what that test produced.
 * Timed checks bracket an event with one wait just before it and one just after, so both early and
 * late firing fail. Each test ends with a long wait and AllGone, which requires everything the
 * stratagem made to be gone.
 */
using System.Collections.Generic;
using System.Linq;
using HelldiverTree;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The beacon and self stratagems, from the cast to the clean-up.</summary>
    public class BeaconTests
    {
        /// <summary>
        /// Tests record Shakes.Count just before an impact and then read Shakes[thatCount], so the
        /// check looks at the first shake queued after the mark rather than whatever came earlier.
        /// </summary>
        private static List<ShakeIntensity> Shakes => CameraController.instance.Shakes;

        /// <summary>The names of the sounds played since the mark.</summary>

        private static bool Logged(int since, string line) => Host.Log.Skip(since).Contains(line);

        /// <summary>
        /// World position of a board hex, compared with where markers, runs and blasts end up.
        /// </summary>
        private static Vector3 At(int x, int y) => StandInGame.Hex(x, y).transform.position;

        /// <summary>Every root object made since the scene was taken is gone, and so are the ground effects.</summary>
        private static void AllGone(GameObject[] before)
        {
            // Projecting to names means a failing assertion lists the leftover root objects, not
            // just a count.
            Assert.Empty(Engine.Roots().Except(before).Select(g => g.name));
            Assert.Empty(StandInGame.Logic.GroundEffects);
        }

        [Fact]
        public void PrecisionStrikeShellLandsOnItsBeaconNextTurn()
        {
            var hero = Host.NewBattle();
            Host.Enemy("Grunt", 3, 2);
            // Taken after the enemy is placed, so the grunt is part of the baseline and only
            // objects made by the stratagem count as leftovers.
            var scene = Engine.Roots().ToArray();
            int sound = AudioSource.Played.Count, log = Host.Log.Count;

            Assert.True(Host.Cast(hero, "Orbital Precision Strike", 3, 2));
            Host.Wait(0.2f);
            var marker = Object.FindObjectsOfType<PrecisionMarker>().Single();
            Assert.True(marker.Placed);
            Assert.Equal(At(3, 2), marker.At);
            // An exact sequence: the beacon clip, then the voice line, and nothing else played in
            // the first 0.2 s.
            Assert.Equal(new[] { "HD_beacon", "HD_vo_orbital" }, Host.SoundsSince(sound));
            Assert.NotNull(GameObject.Find("HD_PrecisionBeacon"));

            Host.EndRound();
            Host.Wait(0.1f);
            var run = Object.FindObjectsOfType<PrecisionRun>().Single();
            Assert.True(marker.Spent);                                   // claimed: the beacon hides
            Assert.Null(GameObject.Find("HD_PrecisionBeacon"));
            Assert.Equal(At(3, 2), run.transform.position);
            // The shake mark is taken only after the run exists, so the indexed shake below is the
            // impact's.
            int shakes = Shakes.Count;
            Host.Wait(0.8f);                                             // the shell falls for a second
            Assert.DoesNotContain("HD_orbital_impact", Host.SoundsSince(sound));
            Assert.False(Logged(log, "Orbital Precision Strike Shell hits Grunt."));
            Host.Wait(0.2f);                                             // the hit lands with the shell
            Assert.Contains("HD_orbital_whistle", Host.SoundsSince(sound));
            Assert.Contains("HD_orbital_impact", Host.SoundsSince(sound));
            Assert.True(Logged(log, "Orbital Precision Strike Shell hits Grunt."));
            Assert.Equal(ShakeIntensity.Low, Shakes[shakes]);

            // The 16 s leave time for lingering effects to expire; the three counts are summed, so
            // any one survivor fails.
            Host.Wait(16f);
            Assert.Equal(0, Host.Live<PrecisionRun>() + Host.Live<PrecisionMarker>() + Host.Live<Scrap>());
            AllGone(scene);
        }

        [Fact]
        public void ResupplyPodLandsOnTheBlueBeaconAndOpensForAlliesOnly()
        {
            var hero = Host.NewBattle();
            StandInGame.AddCharacter("Bram", 0, 1, 0);
            Host.Enemy("Grunt", 2, 0);
            var scene = Engine.Roots().ToArray();
            int sound = AudioSource.Played.Count, log = Host.Log.Count;

            // The effect prefab the action spawns when its ground action expires; its layer is
            // changed here so the pod can be checked for inheriting it.
            var drop = Host.Action(hero, "Resupply").GroundActionOnExpire.ActionVisualSet.endEffectTarget.effect;
            drop.layer = 9;                                              // the pod takes its effect's layer
            Assert.True(Host.Cast(hero, "Resupply", 1, 0));
            Host.Wait(0.2f);
            var marker = Object.FindObjectsOfType<PrecisionMarker>().Single();
            // Supply separates the resupply beacon from a strike beacon, which uses the same
            // marker type.
            Assert.True(marker.Supply);
            Assert.Equal(new[] { "HD_beacon", "HD_vo_supplies" }, Host.SoundsSince(sound));

            Host.EndRound();
            Host.Wait(0.1f);
            var pod = Object.FindObjectsOfType<SupplyRun>().Single();
            Assert.True(marker.Spent);
            Assert.Equal(At(1, 0), pod.transform.position);
            int shakes = Shakes.Count;
            Host.Wait(0.9f);                                             // lands at 0.9 s
            Assert.Contains("HD_hellpod_impact", Host.SoundsSince(sound));
            Assert.Equal(ShakeIntensity.Medium, Shakes[shakes]);
            Assert.DoesNotContain("HD_supply_open", Host.SoundsSince(sound));
            // Until the pod opens, no log line may report it hitting anyone.
            Assert.DoesNotContain(Host.Log.Skip(log), l => l.StartsWith("Resupply Pod hits"));
            Host.Wait(0.5f);                                             // opens, and heals, at 1.4 s
            Assert.Contains("HD_supply_open", Host.SoundsSince(sound));
            // The heal reaches the hero and Bram, but not the grunt two hexes away at 2,0.
            Assert.True(Logged(log, "Resupply Pod hits Tester, Bram."));
            // Inactive children are included, so every part of the pod, not just its active root,
            // must carry layer 9.
            Assert.All(pod.GetComponentsInChildren<Transform>(true), t => Assert.Equal(9, t.gameObject.layer));
            // Set back once checked, since the prefab came from the action's data and would
            // otherwise keep layer 9.
            drop.layer = 0;

            Host.Wait(9f);
            Assert.Equal(0, Host.Live<SupplyRun>() + Host.Live<PrecisionMarker>());
            AllGone(scene);
        }

        [Fact]
        public void HellbombArmsForTwoTurnsThenDetonatesAtTheBomb()
        {
            var hero = Host.NewBattle();
            Host.Enemy("Grunt", 3, 1);
            var scene = Engine.Roots().ToArray();
            int sound = AudioSource.Played.Count, log = Host.Log.Count;

            Assert.True(Host.Cast(hero, "NUX-223 Hellbomb", 3, 1));
            Host.Wait(2f);
            var bomb = Object.FindObjectsOfType<HellbombMarker>().Single();
            Assert.Equal(At(3, 1), bomb.At);
            // The hellpod impact plays during the cast turn: the bomb itself lands at once, and
            // only its detonation waits.
            Assert.Equal(new[] { "HD_beacon", "HD_vo_hellbomb", "HD_hellpod_impact" }, Host.SoundsSince(sound));

            Host.EndRound();
            Host.Wait(1f);
            // After one round the bomb is still arming: no run has started and the marker is not
            // spent.
            Assert.Equal(0, Host.Live<HellbombRun>());
            Assert.False(bomb.Spent);

            Host.EndRound();
            Host.Wait(0.1f);
            var run = Object.FindObjectsOfType<HellbombRun>().Single();
            Assert.True(bomb.Spent);
            Assert.Equal(At(3, 1), run.transform.position);
            // The strike is placed at the bomb's hex, not at the hero or the last targeted cell.
            Assert.Equal(At(3, 1), Object.FindObjectsOfType<HellbombStrike>().Single().transform.position);
            Assert.Contains("HD_hellbomb_countdown", Host.SoundsSince(sound));
            int shakes = Shakes.Count;
            Host.Wait(1.2f);                                             // the fuse: 1.5 s
            Assert.DoesNotContain("HD_hellbomb_blast", Host.SoundsSince(sound));
            // 1.3 s after the second round ended, inside the fuse; the next wait brings it to 1.7
            // s, past it.
            Assert.False(Logged(log, "Hellbomb Detonation hits Tester, Grunt."));
            Host.Wait(0.4f);
            Assert.Contains("HD_hellbomb_blast", Host.SoundsSince(sound));
            // The blast hits the hero as well as the grunt.
            Assert.True(Logged(log, "Hellbomb Detonation hits Tester, Grunt."));
            Assert.Equal(ShakeIntensity.Large, Shakes[shakes]);
            Assert.False(Host.Cast(hero, "NUX-223 Hellbomb", 3, 1));     // once per battle
            Assert.True(Logged(log, "NUX-223 Hellbomb: no uses left this battle."));

            Host.Wait(16f);
            Assert.Equal(0, Host.Live<HellbombRun>() + Host.Live<HellbombMarker>() + Host.Live<Scrap>());
            AllGone(scene);
        }

        [Fact]
        public void StimPenHealsSelfOrAdjacentAllyThreeTimesABattle()
        {
            var hero = Host.NewBattle();
            StandInGame.AddCharacter("Bram", 0, 1, 0);
            var scene = Engine.Roots().ToArray();
            int sound = AudioSource.Played.Count, log = Host.Log.Count;

            Assert.True(Host.Cast(hero, "Stim Pen", 1, 0));
            Host.Wait(0.45f);
            // At 0.45 s one run exists and only the jab has sounded; the heal is logged between
            // this wait and the next.
            Assert.Single(Object.FindObjectsOfType<StimRun>());
            Assert.Equal(new[] { "HD_stim" }, Host.SoundsSince(sound));            // the jab
            Assert.False(Logged(log, "Stim Pen hits Bram."));
            Host.Wait(0.2f);                                             // the plunger is down at 0.55 s
            Assert.True(Logged(log, "Stim Pen hits Bram."));

            Assert.True(Host.Cast(hero, "Stim Pen", 0, 0));
            Host.Wait(1f);
            // Targeting the hero's own hex heals the hero, the self half of the stimpen's targets.
            Assert.True(Logged(log, "Stim Pen hits Tester."));
            Assert.True(Host.Cast(hero, "Stim Pen", 0, 0));
            Assert.False(Host.Cast(hero, "Stim Pen", 0, 0));             // the fourth: none left
            Assert.True(Logged(log, "Stim Pen: no uses left this battle."));
            Assert.False(Host.Cast(hero, "Stim Pen", 2, 0));             // not beyond the next hex

            Host.Wait(7f);
            Assert.Equal(0, Host.Live<StimRun>() + Host.Live<StimShot>());
            AllGone(scene);
        }

        [Fact]
        public void ThermiteSticksBurnsEachTurnThenDetonates()
        {
            var hero = Host.NewBattle();
            var grunt = Host.Enemy("Grunt", 1, 1);
            var scene = Engine.Roots().ToArray();
            int sound = AudioSource.Played.Count, log = Host.Log.Count;

            Assert.True(Host.Cast(hero, "G-123 Thermite Grenade", 1, 1));
            Host.Wait(0.1f);
            // Checked 0.1 s after the cast, while the grenade is still a projectile in the air.
            var can = Object.FindObjectsOfType<ThermiteGrenade>().Single();
            Assert.NotNull(can.GetComponent<Projectile>());              // thrown, in flight
            Assert.NotNull(GameObject.Find("HD_ThermiteThrow"));
            Host.Wait(1f);
            // After landing, the grenade becomes a status on the grunt whose visual carries the
            // charge.
            var burn = grunt.Statuses.Single();
            Assert.Equal("Thermite", burn.Info.Name);
            Assert.NotNull(burn.Visual.GetComponent<ThermiteCharge>());
            Assert.Equal(new[] { "HD_thermite_stick", "HD_thermite_burn" }, Host.SoundsSince(sound));

            for (int turn = 1; turn <= 3; turn++)
            {
                // Burns are counted before each round, so each pass checks for exactly one new
                // flare.
                int burns = Host.SoundsSince(sound).Count(s => s == "HD_thermite_burn");
                Host.EndRound();
                Host.Wait(0.5f);
                Assert.Equal(burns + 1, Host.SoundsSince(sound).Count(s => s == "HD_thermite_burn"));   // each tick flares
                // The status stays after rounds 1 and 2 and is gone after round 3; for example,
                // turn 3 gives false == (Count == 1), so Count must differ from 1.
                Assert.Equal(turn < 3, grunt.Statuses.Count == 1);
            }
            Assert.True(Logged(log, "Grunt's Thermite ends."));
            Assert.True(Logged(log, "Thermite Detonation hits Tester, Grunt."));
            // The detonation is placed at the grunt's hex, 1,1, where the status ended.
            var blast = Object.FindObjectsOfType<ThermiteBlast>().Single();
            Assert.Equal(At(1, 1), blast.transform.position);
            Assert.Contains("HD_thermite_blast", Host.SoundsSince(sound));
            // No charge visual is left once the status has ended.
            Assert.Equal(0, Host.Live<ThermiteCharge>());

            Host.Wait(9f);
            Assert.Equal(0, Host.Live<ThermiteBlast>() + Host.Live<ThermiteFlare>() + Host.Live<ThermiteDetonation>());
            AllGone(scene);
        }
    }
}
