using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Burst2Flame;
using ModNet;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The host's part, done once a process: the plugin loaded the way the mod loader does (with ModNet
    /// present and the test hero "Tester" set in its config file), then the game started.
    /// </summary>
    internal static class Host
    {
        internal const string TestHero = "Tester";
        internal static readonly List<string> Log = new List<string>();
        private static bool _started;

        internal static void Start()
        {
            if (_started) return;
            _started = true;
            ManualLogSource.Listener = Log.Add;
            GameLogic.Logger = Log.Add;
            BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "helldivertree-tests", "config");
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, HelldiverTree.Plugin.PluginGuid + ".cfg"),
                "[Testing]\nTestHeroName = " + TestHero + "\nExtraActionsPerTurn = 3\n");
            Chainloader.Present("com.stolenrealm.modapi", "Stolen Realm Mod API", "1.0.0");
            Chainloader.Present("com.belretec.modnet", "ModNet", "1.0.0");
            ModNetApi.Players.Add(new PlayerInfo { Name = "You", IsMe = true });
            ModNetApi.Players[0].Mods[HelldiverTree.Plugin.PluginGuid] = HelldiverTree.Plugin.PluginVersion;
            ModNetApi.Ready = true;
            Chainloader.Load(typeof(HelldiverTree.Plugin));
            StandInGame.Start();
        }

        /// <summary>A cleared board with the test hero (a Helldiver who knows the whole tree) on 0,0.</summary>
        internal static Character NewBattle()
        {
            Start();
            StandInGame.NewBattle();
            var hero = StandInGame.AddCharacter(TestHero, 0, 0, 0, Helldiver);
            StandInGame.LoadParty();
            return hero;
        }

        internal static CharacterPresetFile Helldiver => StandInGame.Game.CharacterPresetFiles.First(p => p.PresetName == "Helldiver");

        internal static Character Enemy(string name, int x, int y) => StandInGame.AddCharacter(name, 1, x, y);

        internal static ActionInfo Action(Character who, string name) => who.KnownActions().First(a => a.name == name);

        /// <summary>The character performs the action at the hex, as the player does.</summary>
        internal static bool Cast(Character who, string action, int x, int y) =>
            who.PlayerMovement.ExecuteAction(Action(who, action), StandInGame.Hex(x, y));

        /// <summary>The enemies' turn, then the party's next turn starts.</summary>
        internal static void EndRound()
        {
            StandInGame.Logic.EndTurn();
            StandInGame.Logic.EndTurn();
        }

        internal static void Wait(float seconds) => StandInGame.Wait(seconds);

        /// <summary>The sounds played since the count given, by clip name.</summary>
        internal static List<string> SoundsSince(int from) => AudioSource.Played.Skip(from).Select(p => p.clip).ToList();

        /// <summary>The live components of a type in the scene.</summary>
        internal static int Live<T>() where T : Component => Object.FindObjectsOfType<T>().Length;
    }
}
