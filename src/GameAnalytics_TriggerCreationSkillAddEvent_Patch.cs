using System.Collections.Generic;
using System.Linq;
using Burst2Flame;
using HarmonyLib;

namespace HelldiverTree
{
    /// <summary>
    /// Keeps this mod's skills out of the skill list that
    /// TriggerCreationSkillAddEvent hands on to analytics.
    /// </summary>
    [HarmonyPatch(typeof(GameAnalyticsInitializer), nameof(GameAnalyticsInitializer.TriggerCreationSkillAddEvent))]
    internal static class GameAnalytics_TriggerCreationSkillAddEvent_Patch
    {
        /// <summary>
        /// The list is replaced rather than edited in place, so the caller's own list keeps the
        /// mod's skills while the analytics call receives only vanilla ones.
        /// </summary>
        private static void Prefix(ref List<SkillInfo> skills)
        {
            // Skipping when nothing matches avoids a copy on every call; a null list passes
            // through unchanged.
            if (skills == null || !skills.Any(Registry.IsOurs))
            {
                return;
            }
            skills = skills.Where(s => !Registry.IsOurs(s)).ToList();
        }
    }
}
