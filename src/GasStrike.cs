using System;
using Burst2Flame;
using HarmonyLib;
using UnityEngine;

namespace HelldiverTree
{
    /// <summary>
    /// Gas Strike: the meteor's ground effect becomes a gas cloud, and the strike's tick
    /// prefab carries a launcher that plays the scripted shell run.
    /// </summary>
    internal static class GasStrike
    {
        internal static readonly Color Gas = new(0.22f, 1f, 0.08f);
        internal static readonly Color Olive = new(0.04f, 0.30f, 0.06f);
        internal static readonly Color Pale = new(0.95f, 1f, 0.05f);

        /// <summary>Seconds from the start of the run to the shell's impact.</summary>
        internal const float ImpactAt = 1f;

        /// <summary>
        /// Starts far in the past, so before any burst every ArrivalDelay call falls into the
        /// random-stagger branch.
        /// </summary>
        private static float _burstTime = -100f;
        private static Vector3 _burstAt;

        /// <summary>Records where and when the latest burst happens.</summary>
        internal static void Bursts(Vector3 at, float time)
        {
            _burstAt = at;
            _burstTime = time;
        }

        /// <summary>
        /// Seed delay in seconds. Near a recent burst the delay follows the spread from the
        /// burst point; elsewhere it is a short random stagger.
        /// </summary>
        internal static float ArrivalDelay(Vector3 p)
        {
            float age = Time.time - _burstTime;
            Vector3 d = p - _burstAt;
            d.y = 0f;
            // The burst counts only from 3 s before to 4 s after its time and within 1.47 × 8 ≈
            // 11.8 m on the ground plane; height is ignored.
            if (age < -3f || age > 4f || d.magnitude > Barrage380.HexWidth * 8f)
                return UnityEngine.Random.Range(0f, 0.3f);
            // Waits out the time until the burst, then the travel time at SpreadSpeed: 5.5 m away,
            // 0.5 s before impact gives 0.5 + 1 + up to 0.12 s.
            return Mathf.Max(0f, -age) + d.magnitude / SpreadSpeed + UnityEngine.Random.Range(0f, 0.12f);
        }

        /// <summary>Spread speed of the burst, in metres per second.</summary>
        internal const float SpreadSpeed = 5.5f;

        internal static GameObject Pop;   // burst effect, used when the impact sound is missing

        private static Material _fog, _stain, _band, _nose, _streak;

        // Smoke materials for the gas puffs, kept loaded across scenes.
        internal static Material Fog
        {
            get
            {
                if (_fog != null) return _fog;
                _fog = Barrage380.Glow("GasFog", Color.white, HellpodDrop.SmokeTex, 3055);
                _fog.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return _fog;
            }
        }

        internal static Material Stain
        {
            get
            {
                if (_stain != null) return _stain;
                _stain = Barrage380.Glow("GasStain", Color.white, HellpodDrop.SmokeTex, 3005);
                _stain.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return _stain;
            }
        }

        internal static Material Band => _band ??= SentryModel.Mat("GasBand", Gas, 0.5f, 0, Gas * 1.2f);
        internal static Material Nose => _nose ??= SentryModel.Mat("GasNose", Pale, 0, 0, Gas * 4f);
        internal static Material Streak => _streak ??= SentryModel.Mat("GasStreak", Pale, 0, 0, Gas * 1.6f);

        internal static void Dress(ActionInfo strike, int radius)
        {
            try
            {
                var launch = strike.GroundEffectPrefabOnOrigin;
                var impact = strike.GroundEffect;
                // Whichever ground visual exists becomes the cloud, preferring the impact effect;
                // with neither, only a warning is logged.
                if (impact != null || launch != null)
                {
                    strike.GroundEffect = Barrage380.Silenced(impact ?? launch, "HD_Gas Cloud");
                    strike.GroundEffect.AddComponent<GasCloud>();
                    if (launch != null)
                        strike.GroundEffectPrefabOnOrigin = Barrage380.Silenced(launch, "HD_Gas Origin");
                }
                else
                    Plugin.ModLog.LogWarning(
                        "Gas Strike: Meteor has no ground visual (game update?): the cloud can't be seen.");
                strike.GroundEffectTitleOverride = "Gas Cloud";

                var tick = Barrage380.TickPrefab(strike, "HD_Gas Strike", "Gas Strike");
                // Without a tick prefab there is nothing to carry the launcher, so the scripted
                // run is skipped but the cloud changes stay.
                if (tick == null) return;
                tick.AddComponent<GasStrikeLauncher>().Radius = radius;
                Barrage380.TickVisual(strike, tick, "HD_Orbital Gas Strike", ImpactAt);
                if (SentryModel.Boom != null) Pop = Barrage380.Silenced(SentryModel.Boom, "HD_Gas Pop", keepSound: true);
            }
            catch (Exception e)
            {
                Plugin.ModLog.LogWarning($"Gas Strike: custom look failed, keeping the vanilla one: {e}");
            }
        }
    }
}
