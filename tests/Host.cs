using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ModNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The host's part, done once a process: the plugin loaded the way the mod loader does, then the game started.</summary>
    internal static class Host
    {
        internal static readonly List<string> Log = new List<string>();
        private static bool _started;

        internal static void Start()
        {
            if (_started) return;
            _started = true;
            ManualLogSource.Listener = Log.Add;
            GameLogic.Logger = Log.Add;
            BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "helldivertree-tests", "config");
            if (Directory.Exists(BepInEx.Paths.ConfigPath)) Directory.Delete(BepInEx.Paths.ConfigPath, true);
            Chainloader.Present("com.stolenrealm.modapi", "Stolen Realm Mod API", "1.0.0");
            Chainloader.Present("com.belretec.modnet", "ModNet", "1.0.0");
            ModNetApi.Players.Add(new PlayerInfo { Name = "You", IsMe = true });
            ModNetApi.Players[0].Mods[HelldiverTree.Plugin.PluginGuid] = HelldiverTree.Plugin.PluginVersion;
            ModNetApi.Ready = true;
            Chainloader.Load(typeof(HelldiverTree.Plugin));
            StandInGame.Start();
        }
    }
}
