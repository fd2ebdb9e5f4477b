using System;
using UnityEngine;

namespace HelldiverTree;

/// <summary>
/// Eagle Napalm Airstrike, with its own look: the Eagle's napalm run on the strike (EagleStrike, NapalmRun),
/// and the ground it leaves burning (NapalmFire) on every hex of its ground effect. Also the materials the
/// jet, the run and the fire share.
/// </summary>
internal static class Napalm
{
    /// <summary>Seconds from the call to the middle canister's burst.</summary>
    internal const float ImpactAt = 1.5f;

    private static Material _canopy, _hot, _tar, _flames;
    private static Texture2D _flameTex;

    /// <summary>The Eagle's cockpit glass.</summary>
    internal static Material Canopy => _canopy ??= SentryModel.Mat("EagleCanopy", new Color(0.1f, 0.15f, 0.2f), 0.95f, 0.4f);

    /// <summary>Burning bright: the Eagle's afterburners and the flung gel.</summary>
    internal static Material Hot => _hot ??= SentryModel.Mat("NapalmHot", new Color(1f, 0.6f, 0.2f), 0f, 0f, new Color(1f, 0.45f, 0.1f) * 3f);

    /// <summary>The black, soft-edged pool under a fire.</summary>
    internal static Material Tar => _tar ??= Shared("NapalmTar", new Color(0.04f, 0.03f, 0.025f, 0.85f), HellpodDrop.SmokeTex, 3005);

    /// <summary>A fire's tongues; each sets its own colour and FlameTex through a property block.</summary>
    internal static Material Flames => _flames ??= Shared("NapalmFlames", Color.white, FlameTex, 3052);

    /// <summary>A tongue of flame, white to be tinted: round at the base, licking up to a point.</summary>
    internal static Texture FlameTex
    {
        get
        {
            if (_flameTex != null) return _flameTex;
            const int w = 32, h = 64;
            _flameTex = new Texture2D(w, h, TextureFormat.RGBA32, false)
                { name = "HD_Flame", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
            var px = new Color[w * h];
            for (var y = 0; y < h; y++)
            {
                // v runs from the base (0) to the tip (1); the half-width swells over the first quarter,
                // then narrows to nothing, its edge wavering with noise.
                var v = (y + 0.5f) / h;
                var half = Mathf.Sqrt(Mathf.Clamp01(v / 0.25f)) * Mathf.Pow(1f - v, 0.8f) * (0.85f + 0.3f * Mathf.PerlinNoise(v * 6f, 2.3f));
                for (var x = 0; x < w; x++)
                {
                    var d = half > 0.001f ? Mathf.Abs((x + 0.5f) / w * 2f - 1f) / half : 1f;
                    // Hotter, so whiter, at the core and low down.
                    var core = Mathf.Clamp01(1f - d) * (1f - v);
                    px[y * w + x] = new Color(1f, Mathf.Lerp(0.8f, 1f, core), Mathf.Lerp(0.55f, 1f, core),
                        Mathf.Clamp01((1f - d) * 2.5f) * Mathf.Clamp01((1f - v) * 3f));
                }
            }
            _flameTex.SetPixels(px);
            _flameTex.Apply();
            return _flameTex;
        }
    }

    private static Material Shared(string name, Color color, Texture texture, int queue)
    {
        var m = Barrage380.Glow(name, color, texture, queue);
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return m;
    }

    /// <summary>The strike's ground effect burns as napalm, and the strike becomes the Eagle's run.</summary>
    internal static void Dress(Burst2Flame.ActionInfo strike, int radius)
    {
        // A failure in the custom look is logged and leaves the action as the game built it.
        try
        {
            var fire = strike.GroundEffect;
            var origin = strike.GroundEffectPrefabOnOrigin;
            // Whichever ground visual exists becomes the fire, preferring the one on every hex.
            if (fire != null || origin != null)
            {
                strike.GroundEffect = Barrage380.Silenced(fire ?? origin, "HD_Napalm Fire");
                strike.GroundEffect.AddComponent<NapalmFire>();
                if (origin != null)
                    strike.GroundEffectPrefabOnOrigin = Barrage380.Silenced(origin, "HD_Napalm Origin");
            }
            else
                Plugin.ModLog.LogWarning("Napalm: Meteor has no ground visual (game update?): the fire can't be seen.");

            EagleStrike.Dress(strike, EagleRunKind.Napalm, radius, ImpactAt, "Napalm", "HD_Napalm Strike", "HD_Eagle Napalm Airstrike");
        }
        catch (Exception e) { Plugin.ModLog.LogWarning($"Napalm: custom look failed, keeping the vanilla one: {e}"); }
    }
}
