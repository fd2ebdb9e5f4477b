/*
 * Rewrites Burst2Flame action definitions in place to set damage, statuses, targeting, cost and
 * charges. CallIn, Persistent and Mine each replace the follow-up action that a ground effect
 * triggers (on expire, on turn start, on enter) with the result of Factory.CloneAction, then edit
 * both actions. Barrage and Minefield also record per-action settings in Barrages.Plans,
 * Minefields and MineBlasts, keyed by the action object. The targeting helpers go through
 * TargetsOf, so they only affect targets of type TargetInfo.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HelldiverTree;

internal static class Stratagems
{
	internal static readonly HashSet<Burst2Flame.ActionInfo> MineBlasts = new HashSet<Burst2Flame.ActionInfo>();

	internal static readonly Dictionary<Burst2Flame.ActionInfo, (int Min, int Max)> Minefields = new Dictionary<Burst2Flame.ActionInfo, (int, int)>();

	private static Burst2Flame.TargetInfo[] TargetsOf(Burst2Flame.ActionInfo a)
	{
		// A null target list is treated as empty, and targets of other types are skipped.
		return (a.Targets ?? System.Array.Empty<Burst2Flame.ITargetInfo>()).OfType<Burst2Flame.TargetInfo>().ToArray();
	}

	internal static void Hit(Burst2Flame.ActionInfo a, DamageType type, float ratio, params string[] statuses)
	{
		a.DamageType = type;
		a.BenefitType = (Burst2Flame.BenefitType)2;
		a.Effects = new Burst2Flame.IEffectInfo[1]
		{
			new Burst2Flame.GeneralEffect
			{
				Action = Expr.Hit(type, ratio)
			}
		};
		// With no statuses given, any earlier statuses are replaced with an empty array.
		if (statuses.Length != 0)
		{
			a.StatusEffects = statuses.Select(Factory.VanillaStatus).ToArray();
		}
		else
		{
			a.StatusEffects = System.Array.Empty<Burst2Flame.ActionStatusInfo>();
		}
	}

	internal static void StatusOnly(Burst2Flame.ActionInfo a, params string[] statuses)
	{
		// Removes damage and effects so the action only applies the statuses, each looked up
		// through Factory.VanillaStatus.
		a.DamageType = (DamageType)0;
		a.Effects = System.Array.Empty<Burst2Flame.IEffectInfo>();
		a.StatusEffects = statuses.Select(Factory.VanillaStatus).ToArray();
	}

	internal static void Radius(Burst2Flame.ActionInfo a, int hexes)
	{
		foreach (Burst2Flame.TargetInfo target in TargetsOf(a))
		{
			target.UseSimpleTargetingBlast = true;
			target.SimpleBlastRange = hexes;
		}
	}

	internal static void Range(Burst2Flame.ActionInfo a, int hexes)
	{
		foreach (Burst2Flame.TargetInfo target in TargetsOf(a))
		{
			target.UseSimpleTargetingRange = true;
			target.SimpleRange = hexes;
		}
	}

	internal static void AimAnywhere(Burst2Flame.ActionInfo a)
	{
		foreach (Burst2Flame.TargetInfo target in TargetsOf(a))
		{
			target.TargetAllies = true;
			target.TargetEnemies = true;
			target.TargetSelf = true;
			target.RequirePlayer = false;
		}
	}

	internal static void DangerClose(Burst2Flame.ActionInfo a)
	{
		if (a == null)
		{
			return;
		}
		// Blasts from these targets catch allies, enemies and the user alike.
		foreach (Burst2Flame.TargetInfo target in TargetsOf(a))
		{
			target.TargetAlliesBlast = true;
			target.TargetEnemiesBlast = true;
			target.TargetSelfBlast = true;
		}
		a.GroundTargetConditions = "";
		if (!string.IsNullOrEmpty(a.ProjectileChainTarget))
		{
			// A chain that required an enemy is rewritten to follow any cell holding a player.
			a.ProjectileChainTarget = Expr.Use(a.ProjectileChainTarget.Replace("Cell.HasEnemy(Source)", "Cell.Player != null"));
		}
	}

	internal static void Pierce(Burst2Flame.ActionInfo a, int length)
	{
		foreach (Burst2Flame.TargetInfo target in TargetsOf(a))
		{
			target.UseSimpleTargetingBlast = false;
			// Hits cells within length of the source, excluding the source cell, on the selected
			// cell's side, and under 1.5 from the source–selected line, which makes a strip under
			// 3 cells wide; only cells with a player count.
			target.BlastRange = Expr.Use($"Source.Cell != Cell && Cell.Distance(Source.Cell) <= {length} && Cell.IsSameHemisphere(Source.Cell, SelectedCell) && Cell.DistanceFromLine(Source.Cell, SelectedCell) < 3f/2f");
			target.Blast = Expr.Use("Cell.Player != null");
		}
	}

	internal static void Cost(Burst2Flame.ActionInfo a, int ap, int cooldown)
	{
		// Numbers are turned into expression strings.
		a.Cost = Expr.Use(ap.ToString());
		a.Cooldown = Expr.Use(cooldown.ToString());
	}

	internal static void UsesPerBattle(Burst2Flame.ActionInfo a, int uses)
	{
		// One value sets the max, initial, per-battle and starting charges; per-turn charges are
		// cleared.
		string text = Expr.Use(uses.ToString());
		a.HasCharges = true;
		a.MaxCharges = text;
		a.InitialCharges = text;
		a.ChargesPerBattle = text;
		a.StartingBattleCharges = text;
		a.ChargesPerTurn = "";
	}

	internal static Burst2Flame.ActionInfo CallIn(Burst2Flame.ActionInfo beacon, string strikeName, int turns, int strikeRadius)
	{
		// The beacon's expire action is swapped for a copy named strikeName, which is returned;
		// the beacon lasts turns and can be aimed anywhere.
		Burst2Flame.ActionInfo strike = Factory.CloneAction(beacon.GroundActionOnExpire, strikeName);
		beacon.GroundActionOnExpire = strike;
		beacon.GroundDuration = Expr.Use(turns.ToString());
		beacon.GroundIsInfinite = false;
		AimAnywhere(beacon);
		DangerClose(beacon);
		Radius(strike, strikeRadius);
		DangerClose(strike);
		return strike;
	}

	internal static Burst2Flame.ActionInfo Persistent(Burst2Flame.ActionInfo zone, string tickName, int radius, int turns, bool firstTickNow)
	{
		// The zone and its turn-start tick share one radius, and the zone lasts turns.
		Burst2Flame.ActionInfo tick = Factory.CloneAction(zone.ActionOnTurnStart, tickName);
		zone.ActionOnTurnStart = tick;
		zone.ActionOnTurnStartImmediately = firstTickNow;
		zone.GroundDuration = Expr.Use(turns.ToString());
		zone.GroundIsInfinite = false;
		Radius(zone, radius);
		AimAnywhere(zone);
		DangerClose(zone);
		Radius(tick, radius);
		DangerClose(tick);
		return tick;
	}

	internal static void Barrage(Burst2Flame.ActionInfo a, int shells, int spread, int shellRadius, int turns, float interval)
	{
		// The action hits once, and the shell plan is stored against the action object, so calling
		// again replaces the earlier plan.
		a.UseMultipleHits = false;
		Radius(a, shellRadius);
		Barrages.Plans[a] = new Barrages.Plan
		{
			Shells = shells,
			Spread = spread,
			Turns = turns,
			Interval = interval
		};
	}

	internal static void ZoneTooltip(Burst2Flame.ActionInfo zone, string title, string text)
	{
		zone.GroundEffectTitleOverride = title;
		zone.GroundEffectDescription = text;
		// Clearing both references leaves only the given title and text set.
		zone.GroundEffectDescriptionActionRef = null;
		zone.GroundEffectDescriptionActionStatusRef = null;
	}

	internal static Burst2Flame.ActionInfo Mine(Burst2Flame.ActionInfo mine, string blastName, int blastRadius, string triggeredBy = null)
	{
		Burst2Flame.ActionInfo blast = Factory.CloneAction(mine.GroundActionOnEnter, blastName);
		mine.GroundActionOnEnter = blast;
		MineBlasts.Add(blast);
		mine.GroundIsInfinite = true;
		// A mine never expires and fires at most once.
		mine.GroundMaxNumTriggers = 1;
		AimAnywhere(mine);
		DangerClose(mine);
		// Must come after DangerClose, which clears GroundTargetConditions and would wipe this
		// trigger condition.
		if (!string.IsNullOrEmpty(triggeredBy))
		{
			mine.GroundTargetConditions = Expr.Use(triggeredBy);
		}
		Radius(blast, blastRadius);
		DangerClose(blast);
		return blast;
	}

	internal static void Minefield(Burst2Flame.ActionInfo mine, int spread, int min, int max)
	{
		// Places exactly one hit on each cell within spread of the chosen cell, in a fixed order
		// 0.05 s apart; min and max are stored for use elsewhere.
		mine.UseMultipleHits = true;
		mine.NumHits = 1;
		mine.UseNumHitsEquation = false;
		mine.MultipleHitRange = Expr.Use($"Cell.InRange(SelectedCell, {spread})");
		mine.MultipleHitTarget = Expr.Use($"Cell.InRange(SelectedCell, {spread})");
		mine.MultipleHitTargetRandomize = false;
		mine.HitInterval = 0.05f;
		Minefields[mine] = (min, max);
	}
}
