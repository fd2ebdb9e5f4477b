using System.Collections.Generic;
using System.Linq;
using Burst2Flame;
using Cysharp.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace HelldiverTree;

[HarmonyPatch(typeof(GameLogic), nameof(GameLogic.LoadCharacters))]
internal static class GameLogic_LoadCharacters_Patch
{
    /// <summary>
    /// Skills must exist before characters load and reference them.
    /// </summary>
    private static void Prefix() => Registry.EnsureRegistered();
}

[HarmonyPatch(typeof(SkillTreeManager), nameof(SkillTreeManager.EditorSkills), MethodType.Getter)]
internal static class SkillTreeManager_EditorSkills_Patch
{
    // Add our skills to the list the editor shows.
    private static void Postfix(List<SkillInfo> __result)
    {
        // The same skill is never added twice when the getter runs again.
        if (__result == null || !Registry.Ready) return;
        foreach (var s in Registry.Skills)
            if (!__result.Contains(s)) __result.Add(s);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.GetMultipleHitCells))]
internal static class Character_GetMultipleHitCells_Patch
{
    // Thin a minefield action's target list down to a random count within its range.
    private static void Postfix(ActionInfo actionInfo, ref List<HexCell> __result)
    {
        if (__result == null || actionInfo == null || !Stratagems.Minefields.TryGetValue(actionInfo, out var range)) return;

        // Duplicates, nulls and cells that are not walkable are dropped, then the rest is
        // shuffled. If fewer cells remain than count, all of them are kept.
        var open = __result.Distinct().Where(c => c != null && c.IsValid && c.IsWalkable).OrderBy(_ => Random.value).ToList();
        // Int Random.Range excludes its maximum, so +1 makes the upper bound inclusive.
        int count = Random.Range(range.Min, range.Max + 1);
        __result = open.Take(count).ToList();
    }
}

// When a new mine is laid on a tile that already holds an armed one, set the older one off, and catch anyone
// already standing where the new one lands.
[HarmonyPatch]
internal static class GameLogic_AddGroundEffect_Mine_Patch
{
    // GameLogic may overload AddGroundEffect, so every declared method of that name is patched.
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        HarmonyLib.AccessTools.GetDeclaredMethods(typeof(GameLogic))
            .Where(m => m.Name == nameof(GameLogic.AddGroundEffect))
            .ToList();

    private static void Postfix(GameLogic __instance)
    {
        // Mine chaining happens only on the server. Destroyed entries are purged first so the set
        // does not hold them.
        if (!__instance.IsServer) return;
        Armed.RemoveWhere(g => g == null);

        foreach (var g in __instance.GroundEffects.ToList())
        {
            if (g == null || g.ActionOnEnter == null || !Stratagems.MineBlasts.Contains(g.ActionOnEnter)) continue;

            // handled once per effect
            if (!Armed.Add(g)) continue;

            // any other armed mine on this spot goes off
            foreach (var o in __instance.GroundEffects.ToList())
            {
                // Only mines seen on an earlier pass or earlier in this loop are in Armed, so a
                // new mine never sets itself off.
                if (o != null && o != g && o.Origin == g.Origin && Armed.Contains(o)) Detonate(__instance, o, g.Source);
            }

            // catch someone already standing in the new mine's cells
            foreach (var cell in g.EffectedCells.ToList())
            {
                var character = cell != null && cell.HasPlayer ? cell.Player : null;
                if (character != null && !character.IsDead && !g.EffectedPlayers.Contains(character) && g.IsValidTarget(character))
                {
                    g.AddGroundEffectedPlayer(character);
                    // At most one standing character is caught per new mine.
                    break;
                }
            }
        }
    }

    private static void Detonate(GameLogic logic, GroundEffect mine, Character fallbackSource)
    {
        // taken off before it goes off
        Armed.Remove(mine);
        // Removing the mine before performing its action stops the blast from triggering it again.
        logic.RemoveGroundEffect(mine);

        // Falls back to the newer mine's source when the old one has none.
        var source = mine.Source != null ? mine.Source : fallbackSource;
        if (source == null || mine.Origin == null) return;
        try
        {
            // A failure is logged and does not break the caller's loop.
            source.PerformAction(mine.ActionOnEnter, mine.Origin, null, true, true, false, false, true, null, 0f, -1);
        }
        catch (System.Exception e)
        {
            Plugin.ModLog.LogWarning($"Mine on {mine.Origin.Coordinates.X},{mine.Origin.Coordinates.Y} set off by a new mine failed: {e}");
        }
    }

    private static readonly HashSet<GroundEffect> Armed = new HashSet<GroundEffect>();
}

// Keep the game from clearing the prefabs of a character whose body we built.
[HarmonyPatch(typeof(Burst2Flame.CharacterInfo), nameof(Burst2Flame.CharacterInfo.ClearPrefabs))]
internal static class CharacterInfo_ClearPrefabs_Patch
{
    /// <summary>
    /// Returning false skips the original method, so bodies held in SentryModel.Bodies keep their
    /// prefabs.
    /// </summary>
    private static bool Prefix(Burst2Flame.CharacterInfo __instance) => !SentryModel.Bodies.ContainsKey(__instance);
}

// Where our body can be restored, skip the game's own prefab loading.
[HarmonyPatch(typeof(Burst2Flame.CharacterInfo), nameof(Burst2Flame.CharacterInfo.LoadCharacterPrefabAssets))]
internal static class CharacterInfo_LoadCharacterPrefabAssets_Patch
{
    private static bool Prefix(Burst2Flame.CharacterInfo __instance, ref UniTask __result)
    {
        if (!SentryModel.Restore(__instance)) return true;
        // Handing back a completed task lets callers awaiting the skipped load continue at once.
        __result = UniTask.CompletedTask;
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.ExecutePerformAction))]
internal static class Character_ExecutePerformAction_Patch
{
    // runs on every client, so the visual effect shows on everyone's screen
    private static void Prefix(Character __instance, ActionInfo actionInfo, Burst2Flame.Observable.StructList<HexCell> targeted, int multipleHitIndex)
    {
        // Runs only on the first hit of a multi-hit action, so effects do not repeat per target.
        if (multipleHitIndex > 0 || actionInfo == null) return;

        Hellpod.OnPerform(__instance, actionInfo, targeted);

        if (!SentryModel.Guns.Contains(actionInfo)) return;
        var movement = __instance.PlayerMovement;
        var rig = movement != null ? movement.GetComponent<SentryRig>() : null;
        if (rig != null) rig.Fire();
    }
}

// Keep our skills out of the analytics skill-add event.
[HarmonyPatch(typeof(GameAnalyticsInitializer), nameof(GameAnalyticsInitializer.TriggerSkillAddEvent))]
internal static class GameAnalytics_TriggerSkillAddEvent_Patch
{
    /// <summary>
    /// Returning false cancels the event for our skills.
    /// </summary>
    private static bool Prefix(SkillInfo skill) => !Registry.IsOurs(skill);
}
