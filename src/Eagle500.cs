using System;

namespace HelldiverTree;

/// <summary>
/// Eagle 500kg Bomb, with its own look.
/// </summary>
static class Eagle500
{
    /// <summary>Seconds from the call to the impact.</summary>
    internal const float ImpactAt = 1.8f;

    /// <summary>
    /// Seconds the bomb spends falling before ImpactAt.
    /// </summary>
    internal const float Fall = 0.8f;

    /// <summary>The release point, in seconds.</summary>
    internal const float Release = 0.99999994f;

    internal static void Dress(Burst2Flame.ActionInfo strike, int radius)
    {
        // A failure in the custom look is logged and leaves the action as the game built it.
        try { EagleStrike.Dress(strike, EagleRunKind.Fiveten, radius, ImpactAt, "Eagle500", "HD_500kg Strike", "HD_Eagle 500kg Bomb"); }
        catch (Exception e) { Plugin.ModLog.LogWarning($"Eagle500: custom look failed, keeping the vanilla one: {e}"); }
    }
}
