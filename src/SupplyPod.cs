/*
 * Holds supply pod timings and colours and three shared materials, each created on first access
 * and reused after. Dress gives the beacon a blue supply look, then builds a tick prefab for the
 * drop; only if one comes back does it attach a SupplyDrop carrying the radius and a drop visual
 * timed to OpenAt. Any exception in Dress is logged as a warning, and the default look stays.
 */
using System;
using UnityEngine;

namespace HelldiverTree;

internal static class SupplyPod
{
	internal const float FallFrom = 0.3f;

	internal const float LandAt = 0.9f;

	internal const float OpenAt = 1.4f;

	internal static readonly Color Blue = new Color(0.2f, 0.55f, 1f);

	internal static readonly Color Green = new Color(0.35f, 1f, 0.45f);

	private static Material _crate;

	private static Material _kit;

	private static Material _cross;

	internal static void Dress(Burst2Flame.ActionInfo beacon, Burst2Flame.ActionInfo drop, int radius)
	{
		try
		{
			OrbitalPrecision.DressBeacon(beacon, "Supply", "Resupply Beacon", radius, Blue, true);
			GameObject tick = Barrage380.TickPrefab(drop, "HD_Resupply Pod", "Resupply");
			if (tick != null)
			{
				tick.AddComponent<SupplyDrop>().Radius = radius;
				Barrage380.TickVisual(drop, tick, "HD_Resupply Pod Drop", OpenAt);
			}
		}
		catch (Exception ex)
		{
			Plugin.ModLog.LogWarning($"Resupply: custom look failed, keeping the vanilla one: {ex}");
		}
	}

	internal static Material Crate => _crate ?? (_crate = SentryModel.Mat("SupplyCrate", new Color(0.2f, 0.24f, 0.14f), 0.3f, 0.1f));

	internal static Material Kit => _kit ?? (_kit = SentryModel.Mat("SupplyKit", new Color(0.85f, 0.86f, 0.84f), 0.4f));

	internal static Material KitCross => _cross ?? (_cross = SentryModel.Mat("SupplyKitCross", Green, 0f, 0f, Green * 1.5f));
}
