/*
 * A BepInEx plugin that, when loaded, publishes its logger, passes the config to TestHero and Sfx,
 * and starts PeerCheck and Hellpod only when the modnet plugin is loaded.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using StolenRealmModAPI;

namespace HelldiverTree
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.stolenrealm.modapi", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.belretec.modnet", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.belretec.modsmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : StolenRealmMod
    {
        public const string PluginGuid = "com.belretec.helldivertree";
        public const string PluginName = "Helldiver Tree";
        public const string PluginVersion = "0.29.8";

        /// <summary>
        /// Stays null until OnModLoaded assigns it.
        /// </summary>
        internal static ManualLogSource ModLog;

        protected override void OnModLoaded()
        {
            ModLog = Logger;
            TestHero.Init(Config);
            Sfx.Init(Config);
            // Modnet is only a soft dependency, so this lookup skips PeerCheck and Hellpod when it
            // is absent.
            if (Chainloader.PluginInfos.ContainsKey("com.belretec.modnet"))
            {
                PeerCheck.Init();
                Hellpod.Init();
            }
            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }
    }
}
