using System;
using System.Collections.Generic;
using Burst2Flame;
using UnityEngine;

namespace HelldiverTree
{
    /// Orbital Precision Strike: the beacon's look on the hex, the shell's look, and the bookkeeping that lets
    /// a strike find the beacon placed for it. Also the shared ring, dash and tick helpers the markers use.
    internal static class OrbitalPrecision
    {
        /// <summary>
        /// These are fractions of the strike's timeline. Other types read them, so they sit here
        /// with the shared helpers.
        /// </summary>
        internal const float FireAt = 0.35f, ImpactAt = 1.0f;
        const float FindRange = 12f, Remember = 10f;
        static readonly List<PrecisionMarker> Armed = new List<PrecisionMarker>();
        internal static readonly Color Red = new Color(1f, 0.16f, 0.1f);

        /// Dresses the beacon with its marker, and the strike with its own shell; if that fails the vanilla look stays.
        internal static void Dress(ActionInfo beacon, ActionInfo strike, int blastRadius)
        {
            try
            {
                DressBeacon(beacon, "Precision", "Orbital Precision Strike Beacon", blastRadius, Red, false);
                var shell = Barrage380.TickPrefab(strike, "HD_Precision Shell", "Precision Strike");
                // TickPrefab reports its own failure, so returning here adds no second warning and
                // keeps the vanilla shell.
                if (shell == null) return;                                 // its own message already fired
                shell.AddComponent<PrecisionStrike>().Radius = blastRadius;
                Barrage380.TickVisual(strike, shell, "HD_Orbital Precision Strike Shell", ImpactAt);
            }
            catch (Exception ex) { Plugin.ModLog.LogWarning($"Precision Strike: custom look failed, keeping the vanilla one: {ex}"); }
        }

        /// Swaps the beacon's ground visual for a silenced copy carrying a PrecisionMarker; when both the origin
        /// visual and the hex exist, the hex gets its own silenced copy too.
        internal static void DressBeacon(ActionInfo beacon, string tag, string quietName, int radius, Color tint, bool supply)
        {
            var beaconVis = beacon.GroundEffectPrefabOnOrigin;
            var hex = beacon.GroundEffect;
            if (beaconVis != null || hex != null)
            {
                // The origin visual is preferred. The hex is copied for the marker only when the
                // origin visual is missing.
                var copy = Barrage380.Silenced(beaconVis ?? hex, "HD_" + tag + " Beacon");
                var marker = copy.AddComponent<PrecisionMarker>();
                marker.Radius = radius; marker.Tint = tint; marker.Supply = supply;
                if (beaconVis != null)
                {
                    beacon.GroundEffectPrefabOnOrigin = copy;
                    if (hex != null) beacon.GroundEffect = Barrage380.Silenced(hex, "HD_" + tag + " Hex");
                }
                else beacon.GroundEffect = copy;
            }
            else Plugin.ModLog.LogWarning(tag + ": Rune of Exploding has no ground visual (game update?): no beacon on the hex.");
            SkillBook.Quiet(beacon, quietName);
            // An empty override list keeps a cosmetic skin from replacing the marker-bearing
            // visual.
            beacon.ActionVisualSetOverrides = Array.Empty<ActionVisualSetOverride>(); // the hex wears our shape, so the player's skin doesn't swap one out
        }

        /// <summary>
        /// The Contains check keeps a marker that is armed twice from appearing twice in the list.
        /// </summary>
        internal static void Arm(PrecisionMarker m) { if (!Armed.Contains(m)) Armed.Add(m); }
        internal static void Forget(PrecisionMarker m) => Armed.Remove(m);

        /// The striking phase finds the nearest placed, unspent marker within reach and takes it over.
        /// Nearness stands in for an identity the strike can't otherwise get.
        internal static PrecisionMarker Claim(Vector3 near, bool supply = false)
        {
            PrecisionMarker best = null;
            // Only markers within FindRange (12) on the horizontal plane count. The search starts
            // at that squared distance, so anything farther is never chosen.
            float bestSq = FindRange * FindRange;
            foreach (var c in Armed)
            {
                if (c == null || c.Spent || !c.Placed || c.Supply != supply) continue;
                // A marker that has been put away still counts for Remember (10) seconds, which
                // covers a beacon hidden before its strike arrives.
                if (!c.isActiveAndEnabled && Time.time - c.PutAway > Remember) continue;  // put away too long ago to still count
                var d = c.At - near; d.y = 0f;
                if (d.sqrMagnitude < bestSq) { bestSq = d.sqrMagnitude; best = c; }
            }
            // Handing over the marker presumably marks it spent. Either way, the caller receives
            // it already claimed.
            if (best != null) best.HandOver();
            return best;
        }

        /// `n` dashes around a ring on the ground, each at `fill` of its share of the circumference.
        internal static Transform[] Dashes(Transform parent, string name, int n, Material mat, float radius, float fill, float width)
        {
            var d = new Transform[n];
            // Each dash's length is its share of the circumference times fill. For example, radius
            // 4, n 16 and fill 0.5 gives 2π*4/16*0.5 ≈ 0.785.
            float arc = 2f * Mathf.PI * radius / n * fill;
            for (int i = 0; i < n; i++)
                d[i] = Barrage380.Piece(parent, name + i, SentryModel.Cube, mat, Vector3.zero, new Vector3(width, 0.03f, arc));
            Lay(d, parent.position, radius);
            return d;
        }
        internal static void Lay(Transform[] dashes, Vector3 centre, float radius)
        {
            for (int i = 0; i < dashes.Length; i++)
            {
                float a = i * 2f * Mathf.PI / dashes.Length;
                var p = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                dashes[i].position = new Vector3(p.x, Barrage380.GroundY(p, centre.y) + 0.06f, p.z);
                // Unity's yaw turns clockwise seen from above while the angle a turns
                // counter-clockwise, hence −a. At a = 0 the dash's +Z runs along the tangent.
                dashes[i].rotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f);
            }
        }
        internal static void Ticks(Transform[] ticks, Vector3 centre, float radius)
        {
            for (int i = 0; i < ticks.Length; i++)
            {
                float a = (45f + 90f * i) * Mathf.Deg2Rad;
                var p = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                ticks[i].position = new Vector3(p.x, Barrage380.GroundY(p, centre.y) + 0.07f, p.z);
                // The ticks sit on the diagonals, and 90° minus the angle turns each bar's +Z to
                // point outward along its radius.
                ticks[i].rotation = Quaternion.Euler(0f, 90f - (45f + 90f * i), 0f);
            }
        }
        /// Four tick bars, each on its own child so Ticks can place and turn them on the ground.
        internal static Transform[] MakeTicks(Transform parent, Material mat)
        {
            var t = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                var g = new GameObject("Tick" + i).transform;
                g.SetParent(parent, false);
                g.gameObject.layer = parent.gameObject.layer;
                Barrage380.Piece(g, "Bar", SentryModel.Cube, mat, Vector3.zero, new Vector3(0.11f, 0.03f, 0.7f));
                t[i] = g;
            }
            return t;
        }

        // The cannon's two: a white-hot core and an orange streak
        internal static Material Hot { get { return _hot ?? (_hot = SentryModel.Mat("PrecisionHot", new Color(1f, 0.95f, 0.85f), 0f, 0f, new Color(1f, 0.85f, 0.6f) * 5f)); } }
        internal static Material Streak { get { return _streak ?? (_streak = SentryModel.Mat("PrecisionStreak", new Color(1f, 0.7f, 0.45f), 0f, 0f, new Color(1f, 0.6f, 0.3f) * 2f)); } }
        static Material _hot, _streak;
    }
}
