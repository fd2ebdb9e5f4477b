using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Burst2Flame;

namespace HelldiverTree;

/// <summary>
/// Keeps track of the structure bodies that should use their summoner's
/// ability power.
/// </summary>
internal static class SentryPower
{
    /// <summary>Structure bodies whose spell power should be the striker's.</summary>
    internal static readonly HashSet<CharacterInfo> Bodies = new HashSet<CharacterInfo>();

    /// <summary>
    /// Bodies are never removed here, so the set keeps growing with each new registration.
    /// </summary>
    internal static void Apply(CharacterInfo body) => Bodies.Add(body);
}

/// <summary>
/// A registered structure body reports its summoner's ability power as its own.
/// </summary>
[HarmonyPatch(typeof(Character), "AbilityPower", MethodType.Getter)]
internal static class Character_AbilityPower_Sentry_Patch
{
    private static void Postfix(Character __instance, ref float __result)
    {
        // A cheap exit, as this getter runs for every character.
        if (SentryPower.Bodies.Count == 0) return;

        var info = __instance.CharacterInfo;
        if (info == null || !SentryPower.Bodies.Contains(info)) return;

        var master = __instance.SummonMaster;
        // A body that is its own master would recurse into this getter forever.
        if (master == null || master == __instance) return;

        __result = master.AbilityPower;
    }
}
