using UnityEngine;

namespace HelldiverTree
{
    /// <summary>
    /// The orbital bombardment, redressed as a railcannon strike.
    /// Same route as Eagle (EagleStrike, which see).
    /// </summary>
    internal static class Railcannon
    {
        /// <summary>Flash at the end of the run-in.</summary>
        internal const float ImpactAt = 1.3f;

        internal static void Dress(Burst2Flame.ActionInfo strike, int radius)
        {
            // Any failure in the custom dressing is logged and the strike keeps its vanilla look
            // instead of breaking the ability.
            try
            {
                EagleStrike.Dress(strike, EagleRunKind.Railcannon, radius, ImpactAt,
                    "Railcannon", "HD_Railcannon Strike", "HD_Orbital Railcannon Strike");
            }
            catch (System.Exception e)
            {
                Plugin.ModLog.LogWarning($"Railcannon: custom look failed, keeping the vanilla one: {e}");
            }
        }

    }
}
