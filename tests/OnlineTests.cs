using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Burst2Flame;
using HelldiverTree;
using ModNet;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Reinforce (the Hellpod redeploy), online play (PeerCheck, the Hellpod drops over ModNet) and the sounds (Sfx).</summary>
    public class OnlineTests
    {
        /// <summary>
        /// Adds a character named Ally on hex 1,0, the hex later sent as the payload "1|0".
        /// LoadParty then runs so the game sees the new character before it is returned.
        /// </summary>
        private static Character Ally()
        {
            var ally = StandInGame.AddCharacter("Ally", 0, 1, 0);
            StandInGame.LoadParty();
            return ally;
        }

        /// <summary>
        /// Callers take Host.Log.Count before acting and pass it here, so only the lines that
        /// action wrote are checked.
        /// </summary>
        private static string[] LogSince(int from) => Host.Log.Skip(from).ToArray();

        /// <summary>
        /// A character counts as mid-drop for as long as its movement object carries a HellpodDrop
        /// component.
        /// </summary>
        private static bool Dropping(Character c) => c.PlayerMovement.GetComponent<HellpodDrop>() != null;


        /// <summary>
        /// Finds the plugin's own BepInEx ConfigFile through the chainloader by GUID, so Bind below
        /// returns the entries the plugin itself reads rather than new ones.
        /// </summary>
        private static ConfigFile Config => Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config;

        [Fact]
        public void FallenAllyAndLowCasterDropBackInByHellpodOnce()
        {
            var hero = Host.NewBattle();
            var ally = Ally();
            // The hero is also at low health, so the ally's single fall redeploys both the ally
            // and the hero (logged as Tester). That gives the two log lines and two live drops
            // checked below.
            hero["Health"] = 0.5f;
            // These are the sizes of the shared logs before the fall; each later assertion skips
            // past them.
            int log = Host.Log.Count, played = AudioSource.Played.Count, shakes = CameraController.instance.Shakes.Count;
            // The ally falls: the hero's Reinforce and Increased Reinforcement Budget both go off on its hex.
            ally.SetHealth(0.5f);
            Assert.Equal(new[] { "[Info   :Helldiver Tree] Hellpod: redeploying Ally.", "[Info   :Helldiver Tree] Hellpod: redeploying Tester." },
                LogSince(log).Where(l => l.Contains("Hellpod:")));
            Assert.Equal(2, Host.Live<HellpodDrop>());
            // GetComponentsInChildren with true includes inactive renderers. The body is hidden
            // with forceRenderingOff while the pod falls and is shown again once a second has
            // passed.
            var body = ally.PlayerMovement.GetComponentsInChildren<Renderer>(true);
            Assert.NotEmpty(body);
            Assert.All(body, r => Assert.True(r.forceRenderingOff));
            Host.Wait(1f);
            Assert.All(body, r => Assert.False(r.forceRenderingOff));
            Assert.Contains(ShakeIntensity.Medium, CameraController.instance.Shakes.Skip(shakes));
            // Distinct keeps the order of first hearing, so the voice line, the incoming sound and
            // the impact must come in that order even though two drops play them.
            Assert.Equal(new[] { "HD_vo_reinforce", "HD_hellpod_incoming", "HD_hellpod_impact" },
                Host.SoundsSince(played).Where(c => c.Contains("reinforce") || c.Contains("hellpod")).Distinct());
            // Seventeen seconds later every drop, its scrap and the HD_Hellpod object must be
            // gone.
            Host.Wait(17f);
            Assert.Equal(0, Host.Live<HellpodDrop>());
            Assert.Equal(0, Host.Live<Scrap>());
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "HD_Hellpod");
            // Once a battle: falling again brings nobody back; a dead one never drops.
            ally.SetHealth(100f);
            ally.SetHealth(0.5f);
            var other = StandInGame.AddCharacter("Other", 0, 2, 0);
            // Other takes the Reinforce skill from the Helldiver's starting skills, so it carries
            // the same skill the hero has before being killed outright.
            other.Skills.Add(Host.Helldiver.StartingSkills.First(s => s.SkillName == "Reinforce"));
            StandInGame.Logic.Kill(other);
            Assert.Equal(0, Host.Live<HellpodDrop>());
        }

        [Fact]
        public void HostSendsEachDropAndClientDropsWhatItReceives()
        {
            // NetworkingManager is a shared singleton; the finally block puts its flags back even
            // if an assertion fails.
            var nm = NetworkingManager.Instance;
            var from = new PlayerInfo { Name = "Cara" };
            try
            {
                Host.NewBattle();
                var ally = Ally();
                // Leaving single player while IsServer stays true makes this the host. The fall
                // drops locally and is also sent on channel hd-hellpod as "x|y", here "1|0" for
                // the ally's hex.
                nm.IsPlayingAsSinglePlayer = false;
                int sent = ModNetApi.Sent.Count;
                ally.SetHealth(0.5f);
                Assert.True(Dropping(ally));
                Assert.Contains(ModNetApi.Sent.Skip(sent), m => m.Channel == "hd-hellpod" && m.Payload == "1|0");

                // A client: the host decides, so a fall drops nobody here until the host's hex arrives.
                var hero = Host.NewBattle();
                ally = Ally();
                // With IsServer false this battle is a client: a local fall neither drops anyone
                // nor sends anything.
                nm.IsServer = false;
                sent = ModNetApi.Sent.Count;
                ally.SetHealth(0.5f);
                Assert.Equal(0, Host.Live<HellpodDrop>());
                Assert.Equal(sent, ModNetApi.Sent.Count);
                int log = Host.Log.Count;
                // Each malformed payload is ignored without a log line or a drop: a non-numeric y,
                // three parts, one part, an empty string, and a non-numeric x.
                foreach (var bad in new[] { "0|x", "0|0|0", "0", "", "x|0" })
                    ModNetApi.Receive("hd-hellpod", bad, from);
                Assert.Empty(LogSince(log));
                Assert.Equal(0, Host.Live<HellpodDrop>());
                // The same hex arrives twice, yet only one drop is live, and it belongs to the
                // ally on 1,0, not the hero.
                ModNetApi.Receive("hd-hellpod", "1|0", from);
                ModNetApi.Receive("hd-hellpod", "1|0", from);
                Assert.True(Dropping(ally));
                Assert.False(Dropping(hero));
                Assert.Equal(1, Host.Live<HellpodDrop>());
                // A well-formed hex with nobody on it only logs a warning naming that hex.
                ModNetApi.Receive("hd-hellpod", "5|5", from);
                Assert.Contains("[Warning:Helldiver Tree] Hellpod: nobody on hex 5,5 to redeploy.", LogSince(log));
                // Five seconds is enough for the received drop to finish and remove its
                // HellpodDrop.
                Host.Wait(5f);
                Assert.Equal(0, Host.Live<HellpodDrop>());
            }
            finally
            {
                nm.IsPlayingAsSinglePlayer = true;
                nm.IsServer = true;
            }
        }

        [Fact]
        public void StratagemsOnlineNeedEveryPlayerOnTheSameVersion()
        {
            var hero = Host.NewBattle();
            var nm = NetworkingManager.Instance;
            var shown = NotificationManager.instance.Shown;
            var other = new PlayerInfo { Name = "Cara" };
            // The archer gets the game's own BAS_Ranged skill, so its Ranged Attack serves as the
            // control that the gate must let through.
            var archer = StandInGame.AddCharacter("Archer", 0, 1, 0);
            archer.Skills.Add(StandInGame.Game.Skills.First(s => s.name == "BAS_Ranged"));
            // In single player the mod's action casts without any player check.
            Assert.True(Host.Cast(hero, "Stim Pen", 0, 0));
            try
            {
                nm.IsPlayingAsSinglePlayer = false;
                // Ready false stands for the player check still running. Both the cast path and a
                // direct PlayerMovement.ExecuteAction are refused.
                ModNetApi.Ready = false;
                int notes = shown.Count, log = Host.Log.Count;
                Assert.False(Host.Cast(hero, "Stim Pen", 0, 0));
                Assert.False(hero.PlayerMovement.ExecuteAction(Host.Action(hero, "Stim Pen"), hero.Cell, null));
                // The two refusals show exactly one notification between them but write two log
                // lines, one per attempt.
                Assert.Equal(new[] { "Still checking which players have the Helldiver Tree mod; try again in a few seconds." }, shown.Skip(notes));
                Assert.Equal(2, LogSince(log).Count(l => l.StartsWith("[Info   :Helldiver Tree] Still checking")));
                // Actions that aren't the mod's are never held back.
                Assert.True(Host.Cast(archer, "Ranged Attack", 3, 0));

                ModNetApi.Ready = true;
                // Cara joins with no entry for the plugin GUID in Mods, so the next cast is
                // refused with a notification that names her.
                ModNetApi.Players.Add(other);
                Host.Wait(3.1f);
                Assert.False(Host.Cast(hero, "Stim Pen", 0, 0));
                Assert.Equal("Cara doesn't have the Helldiver Tree mod, so Helldiver stratagems would break their game.", shown.Last());
                // Cara's version 0.29.7 differs from the local 0.29.8, so the cast is refused and
                // the mismatch is logged. Once the version strings are equal, the cast goes
                // through.
                other.Mods[Plugin.PluginGuid] = "0.29.7";
                Assert.False(Host.Cast(hero, "Stim Pen", 0, 0));
                Assert.Contains("[Info   :Helldiver Tree] Cara has Helldiver Tree 0.29.7, you have 0.29.8. Use the same version.", Host.Log);
                other.Mods[Plugin.PluginGuid] = "0.29.8";
                Assert.True(Host.Cast(hero, "Stim Pen", 0, 0));
            }
            finally
            {
                // The finally block restores single player, Ready, and the player list, so other
                // tests are not held back.
                nm.IsPlayingAsSinglePlayer = true;
                ModNetApi.Ready = true;
                ModNetApi.Players.Remove(other);
            }
        }

        [Fact]
        public void WithoutModNetOnlineStratagemsAreRefused()
        {
            // The plugin loaded without ModNet: the example host as its own process.
            var dir = AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("example", "bin"));
            // A scratch directory under the temp path serves as the child's working directory. The
            // example's build output is found by swapping tests/bin for example/bin in this test's
            // base directory.
            var cwd = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "helldivertree-nomodnet")).FullName;
            // The --no-modnet flag starts the host without ModNet. Input and output are redirected
            // so the script can be fed in and the transcript read back.
            var run = new ProcessStartInfo("dotnet", $"\"{Path.Combine(dir, "Example.dll")}\" --no-modnet")
                { WorkingDirectory = cwd, RedirectStandardInput = true, RedirectStandardOutput = true };
            using var p = Process.Start(run);
            // The script casts once in single player, switches to online as a client, casts the
            // same action again, then quits. Closing input afterwards marks the end of the script.
            p.StandardInput.Write("cast Stim 0 0\nonline client\ncast Stim 0 0\nquit\n");
            p.StandardInput.Close();
            // All output is read before WaitForExit, and the 60-second limit fails the test if the
            // host never exits.
            var output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            // The transcript is split at the echoed "> online client" prompt. The part before must
            // show the cast succeeding; the part after must show the ModNet notification and the
            // refusal, with no cast.
            var after = output.Substring(output.IndexOf("> online client", StringComparison.Ordinal));
            Assert.Contains("Ada uses Stim Pen", output.Substring(0, output.Length - after.Length));
            Assert.Contains("[notification] Helldiver stratagems need ModNet in multiplayer (to check that every player has the Helldiver Tree mod).", after);
            Assert.Contains("refused.", after);
            Assert.DoesNotContain("uses Stim Pen", after);
        }

        [Fact]
        public void StrikesPlayTheLoadedSoundsOnTheSfxGroup()
        {
            var hero = Host.NewBattle();
            // Sounds are read from a Sounds folder next to the plugin assembly. The load line must
            // report exactly as many sounds as there are .ogg files in it.
            var folder = Path.Combine(Path.GetDirectoryName(typeof(Sfx).Assembly.Location), "Sounds");
            Assert.Contains($"[Info   :Helldiver Tree] Loaded {Directory.GetFiles(folder, "*.ogg").Length} Helldivers 2 sounds.", Host.Log);
            int played = AudioSource.Played.Count;
            Assert.True(Host.Cast(hero, "Eagle 500kg Bomb", 3, 2));
            Host.Wait(8f);
            var sounds = Host.SoundsSince(played);
            // Any clip starting HD_pilot_ is left out of the ordered check and is instead required
            // to play exactly once.
            Assert.Equal(new[] { "HD_beacon", "HD_vo_eagle", "HD_eagle_flyby", "HD_bomb500_fall", "HD_bomb500_blast" }, sounds.Where(c => !c.StartsWith("HD_pilot_")));
            Assert.Single(sounds, c => c.StartsWith("HD_pilot_"));
            // The pool's players sit on objects named HelldiverTree.Sfx. There must be 16 of them,
            // all routed to the game's SFX mixer group.
            var pool = UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.gameObject.name == "HelldiverTree.Sfx").ToList();
            Assert.Equal(16, pool.Count);
            Assert.All(pool, s => Assert.Same(SoundManager.instance.sfxMixerGroup, s.outputAudioMixerGroup));
        }

        [Fact]
        public void VolumeZeroGivesBackTheGameSoundsAndCalloutsOffSilencesVoices()
        {
            var hero = Host.NewBattle();
            // Bind with an existing section and key returns the plugin's own entry; the default
            // given here only matters if the entry is missing.
            var volume = Config.Bind("Sounds", "Volume", 0.8f);
            var callouts = Config.Bind("Sounds", "Callouts", true);
            float was = volume.Value;
            try
            {
                // With callouts off, the same strike plays exactly the beacon, flyby, fall and
                // blast, with no voice line and no pilot clip.
                callouts.Value = false;
                int played = AudioSource.Played.Count;
                Assert.True(Host.Cast(hero, "Eagle 500kg Bomb", 3, 2));
                Host.Wait(8f);
                Assert.Equal(new[] { "HD_beacon", "HD_eagle_flyby", "HD_bomb500_fall", "HD_bomb500_blast" }, Host.SoundsSince(played));

                hero = Host.NewBattle();
                callouts.Value = true;
                // At volume 0 with callouts back on, no HD_ clip plays at all, and the game's own
                // Barrel Explosion is heard instead.
                volume.Value = 0f;
                played = AudioSource.Played.Count;
                Assert.True(Host.Cast(hero, "Eagle 500kg Bomb", 3, 2));
                Host.Wait(8f);
                Assert.DoesNotContain(Host.SoundsSince(played), c => c.StartsWith("HD_"));
                Assert.Contains("Barrel Explosion", Host.SoundsSince(played));
            }
            finally
            {
                // The finally block restores the saved volume and turns callouts back on, since
                // the config is shared by every test.
                volume.Value = was;
                callouts.Value = true;
            }
        }

        [Fact]
        public void NumberedFilesFormASetNeverPlayingTheSameTwiceRunning()
        {
            Host.NewBattle();
            var folder = Path.Combine(Path.GetDirectoryName(typeof(Sfx).Assembly.Location), "Sounds");
            // Three files named hd_set_1 to hd_set_3 form a numbered set that is played by the
            // name hd_set.
            var files = new[] { "hd_set_1", "hd_set_2", "hd_set_3" }.Select(n => Path.Combine(folder, n + ".ogg")).ToArray();
            try
            {
                // Each member is a copy of beacon.ogg; overwrite is true so copies left by an
                // earlier run don't stop the test.
                foreach (var f in files) File.Copy(Path.Combine(folder, "beacon.ogg"), f, true);
                // The game starts again: the sounds are loaded afresh from the folder.
                UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectsOfType<AudioSource>().First(s => s.gameObject.name == "HelldiverTree.Sfx").gameObject);
                Host.Wait(0.1f);
                int count = Directory.GetFiles(folder, "*.ogg").Length, log = Host.Log.Count;
                Sfx.Init(Config);
                Host.Wait(0.1f);
                Assert.Contains($"[Info   :Helldiver Tree] Loaded {count} Helldivers 2 sounds.", LogSince(log));
                int played = AudioSource.Played.Count;
                // Twelve plays, 0.2 s apart, each of which must return true.
                for (int i = 0; i < 12; i++)
                {
                    Assert.True(Sfx.Play("hd_set"));
                    Host.Wait(0.2f);
                }
                var picks = Host.SoundsSince(played);
                Assert.Equal(12, picks.Count);
                // Clip names are HD_ plus the file name. Every pick must be one of the three, more
                // than one distinct clip must appear, and Zip pairs each pick with the next so no
                // clip repeats twice running.
                Assert.Subset(files.Select(f => "HD_" + Path.GetFileNameWithoutExtension(f)).ToHashSet(), picks.ToHashSet());
                Assert.True(picks.Distinct().Count() > 1);
                Assert.All(picks.Zip(picks.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
            }
            finally
            {
                // The copies are deleted even on failure, so later load counts match the shipped
                // folder.
                foreach (var f in files) File.Delete(f);
            }
        }
    }
}
