using System;
using UI.Indicators;
using UnityEngine;

namespace HelldiverTree
{
    // Orbital Laser: the zone skill gets its own target marker and its tick
    // gets a custom burn visual that launches the laser run.
    internal static class OrbitalLaser
    {
        internal const float BeamOn = 0.9f;
        internal const float HitAt = 1.05f;
        internal const float BeamOff = 2.85f;
        internal const float ShutDown = 0.3f;
        internal const float Life = 7.5f;

        internal static void Dress(Burst2Flame.ActionInfo zone, Burst2Flame.ActionInfo tick,
            int zoneRadius, int burnRadius)
        {
            try
            {
                // The zone's ground visual is cloned, silenced and marked
                // with the laser's target marker.
                GameObject ground = zone.GroundEffectPrefabOnOrigin ?? zone.GroundEffect;
                // Both fields are tried; without either the zone keeps its look and only a warning
                // is logged.
                if (ground != null)
                {
                    GameObject ring = Barrage380.Silenced(ground, "HD_Laser Target Zone", false);
                    ring.AddComponent<LaserMarker>().Radius = zoneRadius;
                    zone.GroundEffectPrefabOnOrigin = ring;
                    // The plain ground effect is silenced too, so the clone on the origin does not
                    // play beside the vanilla sounds.
                    if (zone.GroundEffect != null)
                        zone.GroundEffect = Barrage380.Silenced(zone.GroundEffect, "HD_Laser Zone Hex", false);
                }
                else
                    Plugin.ModLog.LogWarning("Laser: Thunder Storm has no ground visual (game update?): the zone has no marker.");

                SkillBook.Quiet(zone, "Orbital Laser");
                // Cleared rather than removed: the list is still read later.
                zone.ActionVisualSetOverrides = Array.Empty<ActionVisualSetOverride>();

                GameObject burn = Barrage380.TickPrefab(tick, "HD_Laser Burn", "Laser");
                // With no tick prefab the zone is still dressed but the burn stays vanilla.
                if (burn == null) return;
                burn.AddComponent<LaserStrike>().BlastRadius = burnRadius;
                // The custom burn visual is tied to HitAt, the moment the beam reaches the ground.
                Barrage380.TickVisual(tick, burn, "HD_Orbital Laser Burn", HitAt);
            }
            catch (Exception e)
            {
                // Any failure leaves whatever changes were already made and logs them; the mod
                // keeps loading.
                Plugin.ModLog.LogWarning($"Laser: custom look failed, keeping the vanilla one: {e}");
            }
        }

        internal static readonly Color Tint = new Color(1f, 0.38f, 0.08f);
    }

    // Launches the laser run once, after the tick's position is set for the
    // frame.
    internal class LaserStrike : MonoBehaviour
    {
        public int BlastRadius = 2;

        private bool _pending;

        /// <summary>
        /// Each enable arms a single launch, so a pooled tick reused later strikes again.
        /// </summary>
        private void OnEnable()
        {
            _pending = true;
        }

        /// <summary>
        /// Waits for LateUpdate so the position read is the one set for this frame, not the pooled
        /// one.
        /// </summary>
        private void LateUpdate()
        {
            if (!_pending) return;
            _pending = false;
            // The run is its own root object, so it outlives this tick being disabled or pooled.
            new GameObject("HD_LaserBurn").AddComponent<LaserRun>()
                .Begin(transform.position, BlastRadius, gameObject.layer);
        }
    }
}
