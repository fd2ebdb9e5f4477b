/*
 * Decides whether Helldiver stratagems may be used and tells the player when not. WhyNot returns
 * null with no networking manager or in singleplayer, a fixed refusal if Init has not run, and
 * otherwise the ModNet bridge's verdict on the other players. Notify logs every message but shows
 * it on screen at most once every three seconds.
 */
using System.Collections.Concurrent;
using HarmonyLib;
using ModNet;
using UnityEngine;

namespace HelldiverTree
{
    /// <summary>
    /// Stratagems are class abilities, so in a network game every client has to
    /// have the mod, the same version, to play one.
    /// Singleplayer is untouched.
    /// </summary>
    internal static class PeerCheck
    {
        /// <summary>
        /// Stays false until Init runs, and while false every multiplayer check is refused.
        /// </summary>
        private static bool _available;

        internal static void Init()
        {
            _available = true;
        }

        /// <summary>Null means the stratagems are fine to use.</summary>
        internal static string WhyNot()
        {
            NetworkingManager nm = NetworkingManager.Instance;
            if (nm == null || nm.IsPlayingAsSinglePlayer)
            {
                return null;
            }
            if (!_available)
            {
                return "Helldiver stratagems need ModNet in multiplayer (to check that every player has the Helldiver Tree mod).";
            }
            return Bridge.WhyNot();
        }

        /// <summary>Once every three seconds at the most, a held click would spam.</summary>
        private static float _lastNotice = -100f;

        internal static void Notify(string message)
        {
            Plugin.ModLog.LogInfo(message);
            // Starting _lastNotice at -100 lets the first message show at once; a second one 1.5 s
            // later is only logged.
            if (Time.realtimeSinceStartup - _lastNotice < 3f)
            {
                return;
            }
            _lastNotice = Time.realtimeSinceStartup;
            NotificationManager nmgr = NotificationManager.instance;
            if (nmgr != null)
            {
                nmgr.DisplayNotification(message);
            }
        }

        private static class Bridge
        {
            internal static string WhyNot()
            {
                if (!ModNetApi.Ready)
                {
                    return "Still checking which players have the Helldiver Tree mod; try again in a few seconds.";
                }
                // Returns on the first player who fails, so only one problem is reported at a
                // time.
                foreach (PlayerInfo p in ModNetApi.Players)
                {
                    if (p.IsMe)
                    {
                        continue;
                    }
                    // Checking without a version first keeps a missing mod and a version mismatch
                    // as separate messages.
                    if (!p.Has(Plugin.PluginGuid, null))
                    {
                        return p.Name + " doesn't have the Helldiver Tree mod, so Helldiver stratagems would break their game.";
                    }
                    if (!p.Has(Plugin.PluginGuid, Plugin.PluginVersion))
                    {
                        return p.Name + " has Helldiver Tree " + p.Mods[Plugin.PluginGuid] + ", you have " + Plugin.PluginVersion + ". Use the same version.";
                    }
                }
                // Also reached when no other players are listed.
                return null;
            }
        }
    }
}
