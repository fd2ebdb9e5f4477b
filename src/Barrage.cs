using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HelldiverTree;

/*
 * Bombardments that strike for several turns. An action with a plan is not performed by the game: a
 * placement made while the game adds a ground effect sets the count of turns left, and every other
 * perform spends one of those turns and fires that turn's shells.
 */
static class Barrages
{
    internal sealed class Plan
    {
        public int Shells;          // shells a turn
        public int Spread;          // hex radius the shells land in
        public int Turns;           // turns a placement lasts
        public float Interval;      // seconds between shells, so the ground reads as a stream and not a spot
        public bool EnemyOnly;      // only cells holding an enemy of the caster are struck
        /// <summary>The placement itself already spends a turn and fires.</summary>
        public bool TickOnPlace;
    }

    internal static readonly Dictionary<Burst2Flame.ActionInfo, Plan> Plans = new();

    static int _placing;
    static bool _firing;
    static Runner _runner;

    internal static void BeginPlacing() => _placing++;
    internal static void EndPlacing() => _placing = Math.Max(0, _placing - 1);

    /// <summary>
    /// Turns left for each caster's placement, keyed by the action, the caster and the cell it was placed on.
    /// </summary>
    readonly static Dictionary<(Burst2Flame.ActionInfo, Character, int, int), int> TurnsLeft = new();

    /// <summary>
    /// Handles a perform of a planned action. A placement resets the count to the plan's turns; any other
    /// perform spends a turn and fires the shells, and nothing happens once the count is spent. Returns
    /// false whenever the game's own perform is to be skipped.
    /// </summary>
    internal static bool OnPerform(Character caster, Burst2Flame.ActionInfo action, HexCell origin)
    {
        // A shell's own perform runs while _firing is set, so it passes straight to the game
        // instead of starting another barrage.
        if (_firing || action == null || !Plans.TryGetValue(action, out var plan)) return true;
        if (caster is null || origin == null) return true;
        var key = (action, caster, origin.Coordinates.X, origin.Coordinates.Y);
        // Placements can nest, since the counter is raised once per AddGroundEffect on the stack;
        // any depth above zero counts as a placement.
        if (_placing > 0)
        {
            // Clearing drops every running placement at once, so a barrage active then stops
            // counting and fires on each later perform as if unplanned.
            if (TurnsLeft.Count > 64) TurnsLeft.Clear();   // bound what a long game keeps
            TurnsLeft[key] = plan.Turns;
            if (!plan.TickOnPlace) return false;
        }
        // A key never placed has no entry, so its performs fire every time without spending
        // anything.
        if (TurnsLeft.TryGetValue(key, out var left))
        {
            // Once spent the entry stays at zero, and the action does nothing more for that caster
            // on that cell until a new placement resets it.
            if (left <= 0) return false;
            TurnsLeft[key] = left - 1;
        }

        var hexes = Pick(caster, origin, plan);
        // An empty pick still returns false, so the turn is spent and the game's perform is
        // skipped.
        if (hexes.Count > 0) Run.StartCoroutine(Fire(caster, action, hexes, plan.Interval));
        return false;
    }

    /// <summary>Up to <c>Shells</c> valid cells chosen at random within the spread of the origin; with <c>EnemyOnly</c>, only cells holding a living enemy of the caster.</summary>
    static List<HexCell> Pick(Character caster, HexCell origin, Plan plan)
    {
        var cm = HexCellManager.instance;
        if (cm == null || cm.cells is null) return new List<HexCell>();
        // With Shells above the cells in reach, every cell in reach is struck once; the random
        // order only decides which ones and in what sequence.
        return cm.cells.GetCells()
            .Where(c => c != null && c.IsValid && !(c.Distance(origin) > plan.Spread))
            .Where(c => !plan.EnemyOnly || (c.Player is not null && !c.Player.IsDead && caster.IsEnemy(c.Player)))
            .OrderBy(_ => UnityEngine.Random.value)
            .Take(plan.Shells)
            .ToList();
    }

    /// <summary>
    /// One strike per hex, through the caster's own perform, so everything a cast does runs for each shell.
    /// The shells are spaced by the interval, and the run stops once the caster or a cell is gone.
    /// </summary>
    static IEnumerator Fire(Character caster, Burst2Flame.ActionInfo action, List<HexCell> hexes, float interval)
    {
        for (int i = 0; i < hexes.Count; i++)
        {
            // No wait before the first shell, so a turn with Shells 5 and Interval 0.3 lasts 1.2
            // seconds.
            if (i > 0) yield return new WaitForSeconds(interval);
            // Checked again after each wait, because the caster or the cells can go away while the
            // coroutine sleeps.
            if (caster is null || hexes[i] == null || caster.Cell == null) yield break;
            _firing = true;
            // A failing shell is logged and the rest of the run continues; finally clears _firing
            // so a throw cannot leave later performs bypassing the barrage.
            try { caster.PerformAction(action, hexes[i], null, true, true, false, false, true, null, 0f, -1); }
            catch (Exception e) { Plugin.ModLog.LogWarning($"Barrage: shell {i + 1} on {hexes[i].Coordinates.X},{hexes[i].Coordinates.Y} failed: {e}"); }
            finally { _firing = false; }
        }
    }

    static Runner Run
    {
        get
        {
            // Unity's bool check is false for a destroyed runner, so one is built again after it
            // is gone.
            if (_runner) return _runner;
            var go = new GameObject("HelldiverTree.Barrages");
            // The runner outlives scene loads, so coroutines started on it keep going across them.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            return _runner = go.AddComponent<Runner>();
        }
    }

    sealed class Runner : MonoBehaviour { }
}

/// <summary>
/// Hands every perform of an action to the barrage first; the game's perform runs only when it allows.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.PerformAction),
    new[] { typeof(Burst2Flame.ActionInfo), typeof(HexCell), typeof(ActionDetail?), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(Item), typeof(float), typeof(int) })]
static class Character_PerformAction_Barrage_Patch
{
    static bool Prefix(Character __instance, Burst2Flame.ActionInfo actionInfo, HexCell targetedCell)
    {
        return Barrages.OnPerform(__instance, actionInfo, targetedCell);
    }
}

/// <summary>
/// Marks the time spent inside the game's ground-effect placement, so a perform made during it counts as
/// a placement. The mark is lifted again even when the placement throws.
/// </summary>
[HarmonyPatch]
static class GameLogic_AddGroundEffect_Patch
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        HarmonyLib.AccessTools.GetDeclaredMethods(typeof(GameLogic))
            .Where(m => m.Name == "AddGroundEffect")
            .Cast<System.Reflection.MethodBase>();

    static void Prefix() => Barrages.BeginPlacing();
    /// <summary>
    /// A finalizer runs whether or not the placement throws; returning the exception unchanged
    /// rethrows it.
    /// </summary>
    static Exception Finalizer(Exception __exception) { Barrages.EndPlacing(); return __exception; }
}
