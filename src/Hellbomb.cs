using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HelldiverTree
{
    /// <summary>The NUX-223 Hellbomb: a rune cast onto a hex sits there as an armed bomb. A throw near it detonates the nearest armed bomb, and the detonation plays a copy of the barrel blast after the fuse.</summary>
    internal static class Hellbomb
    {
        /// <summary>The fuse: the detonation's apply delay.</summary>
        internal const float FuseAt = 1.5f;

        /// <summary>How far from the thrown bomb a rune still counts.</summary>
        private const float FindRange = 16f;

        /// <summary>How long a rune stays claimable after its marker was put away.</summary>
        private const float Remember = 10f;

        /// <summary>The barrel blast copied with its glow columns switched off.</summary>
        private static GameObject _tamed;

        /// <summary>The muted copy of the column-less blast.</summary>
        private static GameObject _quiet;

        /// <summary>The names of the barrel blast's two glow columns.</summary>
        private static readonly string[] Columns = {"VerticalGlow", "VerticalGlowExpand"};

        /// <summary>Runes cast on the ground: beside a thrown bomb, detonate the nearest one.</summary>
        private static readonly List<HellbombMarker> Armed = new List<HellbombMarker>();

        private static Material _streakMat;

        /// <summary>Swap the rune's ground visual for the armed bomb, write its tooltip, and give the detonation the blast visual with the fuse as its apply delay.</summary>
        internal static void Dress(Burst2Flame.ActionInfo beacon, Burst2Flame.ActionInfo detonation, int blastRadius)
        {
            try
            {
                var ground = beacon.GroundEffectPrefabOnOrigin ?? beacon.GroundEffect;
                if (ground != null)
                {
                    // A renamed copy of the rune's visual carries the marker, so the armed bomb
                    // knows its blast radius.
                    var model = Barrage380.Silenced(ground, "HD_Hellbomb Armed");
                    model.AddComponent<HellbombMarker>().Radius = blastRadius;
                    // When the rune has an origin visual, the bomb goes there and the hex visual
                    // gets its own copy; otherwise the hex visual becomes the bomb.
                    if (beacon.GroundEffectPrefabOnOrigin != null)
                    {
                        beacon.GroundEffectPrefabOnOrigin = model;
                        if (beacon.GroundEffect != null) beacon.GroundEffect = Barrage380.Silenced(beacon.GroundEffect, "HD_Hellbomb Hex");
                    }
                    else beacon.GroundEffect = model;
                }
                else Plugin.ModLog.LogWarning("Hellbomb: Rune of Exploding has no ground visual (game update?): no bomb on the hex.");

                Stratagems.ZoneTooltip(beacon, "Armed Hellbomb",
                    "A NUX-223 Hellbomb, armed. When its countdown runs out it detonates: heavy physical damage to every unit within " + blastRadius + " hexes, friend or foe. Clear the area.");
                SkillBook.Quiet(beacon, "Hellbomb Beacon");

                // the beacon keeps no visual overrides
                beacon.ActionVisualSetOverrides = Array.Empty<ActionVisualSetOverride>();
                var original = detonation.ActionVisualSet;
                // the blast is built on the detonation's own effect, or the barrel blast when it has none
                var effect = new[] { original?.endEffectTarget, original?.applyEffect, original?.endEffectSource }.Select(v => v?.effect).FirstOrDefault(e => e != null) ?? SentryModel.Boom;
                if (effect == null)
                {
                    Plugin.ModLog.LogWarning("Hellbomb: no effect to build the blast on: it keeps the rune's look.");
                    return;
                }
                var boom = Barrage380.Silenced(effect, "HD_Hellbomb Blast");
                boom.AddComponent<HellbombStrike>().Radius = blastRadius;
                // its own copy: the shared visual set stays untouched
                var blast = original != null ? UnityEngine.Object.Instantiate(original) : ScriptableObject.CreateInstance<ActionVisualSet>();
                blast.name = "HD_Hellbomb Detonation";
                blast.hideFlags = HideFlags.DontUnloadUnusedAsset;
                blast.preCastEffect = new ActionVisual();
                blast.startCastEffect = new ActionVisual();
                blast.projectileEffect = new ActionVisual();
                blast.applyEffect = new ActionVisual();
                blast.endEffectSource = new ActionVisual();
                blast.endEffectTarget = new ActionVisual { effect = boom, spawnPos = VisualEffectPosition.Target };
                blast.endEffectDelay = 0f;
                // the game's apply delay is the fuse
                blast.applyEffectDelay = FuseAt.ToString(CultureInfo.InvariantCulture);
                blast.shakeIntensity = ShakeIntensity.None;
                detonation.ActionVisualSet = blast;
                detonation.ActionVisualSetOverrides = Array.Empty<ActionVisualSetOverride>();
            }
            catch (Exception ex)
            {
                // Any failure above leaves the rune and detonation with what they had already been
                // given up to that point.
                Plugin.ModLog.LogWarning("Hellbomb: custom look failed, keeping the vanilla one: " + ex);
            }
        }

        /// <summary>Adds a placed rune's marker to the list of armed bombs.</summary>
        internal static void Arm(HellbombMarker m)
        {
            // The check keeps a re-armed marker from being listed twice, which would not change
            // the nearest pick but would grow the list.
            if (!Armed.Contains(m)) Armed.Add(m);
        }

        /// <summary>
        /// Takes a marker off the armed list so Claim can no longer pick it.
        /// </summary>
        internal static void Forget(HellbombMarker m)
        {
            Armed.Remove(m);
        }

        /// <summary>Detonates and returns the nearest armed rune within reach, whether still seen or put away a short while ago.</summary>
        internal static HellbombMarker Claim(Vector3 near)
        {
            HellbombMarker best = null;
            // Working in squared distance: the search starts at 16 hexes, i.e. 256, and each hit
            // shrinks it.
            var bestDist = FindRange * FindRange;
            foreach (var m in Armed)
                if (m != null && !m.Spent && m.Placed && (m.isActiveAndEnabled || Time.time - m.PutAway <= Remember))
                {
                    var d = m.At - near;
                    // Only the ground-plane distance counts, so a height difference between the
                    // throw and the rune is ignored.
                    d.y = 0;
                    // Strictly closer only: on a tie the marker earlier in the list stays chosen.
                    if (d.sqrMagnitude >= bestDist) continue;
                    bestDist = d.sqrMagnitude;
                    best = m;
                }
            if (best != null) best.Detonate();
            return best;
        }

        /// <summary>Plays the column-less barrel blast, or its muted copy, through the game's effect manager.</summary>
        internal static void GameBoom(Vector3 at, bool quiet = false)
        {
            // Quiet is built from Tamed, so both fall back together when the barrel blast is
            // absent.
            var fx = quiet ? Quiet : Tamed;
            if (fx == null) return;
            // The effect manager's singleton is read by reflection from its field named instance;
            // without it nothing plays.
            var manager = AccessTools.Field(typeof(VisualEffectManager), "instance")?.GetValue(null) as VisualEffectManager;
            if (manager != null)
                manager.CreateVisualEffect(fx, at, true);
        }

        /// <summary>The barrel blast copied with its glow columns switched off.</summary>
        private static GameObject Tamed
        {
            get
            {
                // With no barrel blast this returns null; a copy, once built, is reused for every
                // blast.
                if (_tamed != null || SentryModel.Boom == null) return _tamed != null ? _tamed : SentryModel.Boom;
                _tamed = UnityEngine.Object.Instantiate(SentryModel.Boom, Barrage380.Holder);
                _tamed.name = SentryModel.Boom.name + " (no column)";
                int cut = 0;
                // Inactive children are included so columns switched off at spawn time are still
                // found.
                foreach (var t in _tamed.GetComponentsInChildren<ParticleSystem>(true))
                    if (Array.IndexOf(Columns, t.name) >= 0)
                    {
                        // Both emission and renderer are switched off, so particles already
                        // present stop showing too.
                        var emission = t.emission;
                        emission.enabled = false;
                        var renderer = t.GetComponent<ParticleSystemRenderer>();
                        if (renderer != null) renderer.enabled = false;
                        cut++;
                    }
                // A zero count means neither column name matched and the copy still shows its
                // columns.
                if (cut == 0) Plugin.ModLog.LogWarning("Hellbomb: the barrel blast has no VerticalGlow (game update?): its column stays.");
                return _tamed;
            }
        }

        /// <summary>A muted copy of the column-less blast.</summary>
        private static GameObject Quiet
        {
            get
            {
                if (_quiet != null) return _quiet;
                var tame = Tamed;
                if (tame == null) return null;
                _quiet = UnityEngine.Object.Instantiate(tame, Barrage380.Holder);
                _quiet.name = tame.name + " (quiet)";
                Barrage380.Mute(_quiet);
                return _quiet;
            }
        }

        /// <summary>A glowing orange material for streaks.</summary>
        internal static Material Streak => _streakMat ??= SentryModel.Mat("HellbombStreak", new Color(1f, 0.6f, 0.3f), emission: new Color(1f, 0.5f, 0.2f) * 1.2f);
    }

    /// <summary>The Hellbomb's model: skid and frame, a tapered body with hazard bands and a control panel, the armed lamp, an antenna and a warning light.</summary>
    internal sealed class HellbombModel
    {
        internal Transform Root;
        internal Transform Lamp;
        internal Light Light;
        internal Material LampMat;
        internal Material ScreenMat;

        internal static HellbombModel Build(Transform parent, int layer)
        {
            var model = new HellbombModel();
            var root = SentryModel.Group(parent, "Hellbomb", Vector3.zero);
            model.Root = root;
            // glowing materials for the lamp and the screen
            model.LampMat = Barrage380.Glow("HellbombLamp", new Color(1f, 0.12f, 0.06f, 1f), null, 3050);
            model.ScreenMat = Barrage380.Glow("HellbombScreen", new Color(1f, 0.25f, 0.1f, 0.8f), null, 3050);

            // the skid plate and the four pads it stands on
            SentryModel.Part(root, "Skid", SentryModel.Cube, SentryModel.Dark, new Vector3(0f, 0.06f, 0f), new Vector3(0.9f, 0.12f, 0.7f));
            for (int i = 0; i < 4; i++)
                SentryModel.Part(root, "Foot" + i, SentryModel.Cube, SentryModel.Armor, new Vector3(i % 2 == 0 ? -0.36f : 0.36f, 0.03f, i < 2 ? -0.26f : 0.26f), new Vector3(0.16f, 0.07f, 0.16f));

            // two frame posts, each with a clamp and a brace
            foreach (float px in new[] { -0.42f, 0.42f })
            {
                SentryModel.Part(root, "Post", SentryModel.Cube, SentryModel.Armor, new Vector3(px, 0.55f, 0f), new Vector3(0.08f, 0.9f, 0.1f));
                SentryModel.Part(root, "Clamp", SentryModel.Cube, SentryModel.Steel, new Vector3(px * 0.78f, 0.95f, 0f), new Vector3(0.2f, 0.06f, 0.1f));
                SentryModel.Part(root, "Brace", SentryModel.Cube, SentryModel.Dark, new Vector3(px, 0.3f, 0f), new Vector3(0.1f, 0.06f, 0.6f));
            }

            // the collar and the sixteen-sided body above it
            SentryModel.Part(root, "Collar", SentryModel.Prism(16), SentryModel.Dark, new Vector3(0f, 0.2f, 0f), new Vector3(0.68f, 0.1f, 0.68f));
            SentryModel.Part(root, "Body", SentryModel.Prism(16), SentryModel.Armor, new Vector3(0f, 0.78f, 0f), new Vector3(0.62f, 1.1f, 0.62f));
            // a rounded nose and four fins a quarter turn apart
            SentryModel.Part(root, "Nose", SentryModel.Sphere, SentryModel.Armor, new Vector3(0f, 1.33f, 0f), new Vector3(0.6f, 0.5f, 0.6f));
            for (int fin = 0; fin < 4; fin++)
                SentryModel.Part(SentryModel.Group(root, "Fin" + fin, Vector3.zero, new Vector3(0f, 45f + 90f * fin, 0f)), "Fin", SentryModel.Cube, SentryModel.Dark, new Vector3(0f, 0.36f, 0.36f), new Vector3(0.04f, 0.32f, 0.2f));
            // two hazard bands of sixteen alternating stripes
            foreach (float bandY in new[] { 0.45f, 1.1f })
                for (int strip = 0; strip < 16; strip++)
                    SentryModel.Part(SentryModel.Group(root, "Hazard" + strip, Vector3.zero, new Vector3(0f, 22.5f * strip, 0f)), "Stripe", SentryModel.Cube,
                        strip % 2 == 0 ? SentryModel.Trim : SentryModel.Dark, new Vector3(0f, bandY, 0.307f), new Vector3(0.125f, 0.12f, 0.02f));
            SentryModel.Part(root, "Panel", SentryModel.Cube, SentryModel.Dark, new Vector3(0f, 0.8f, 0.34f), new Vector3(0.34f, 0.3f, 0.08f));
            SentryModel.Part(root, "Screen", SentryModel.Cube, model.ScreenMat, new Vector3(0f, 0.87f, 0.382f), new Vector3(0.24f, 0.09f, 0.01f));
            for (int row = 0; row < 2; row++)
                for (int col = 0; col < 3; col++)
                    SentryModel.Part(root, "Key", SentryModel.Cube, SentryModel.Steel, new Vector3(-0.08f + 0.08f * col, 0.77f - 0.055f * row, 0.382f), new Vector3(0.05f, 0.035f, 0.012f));

            // the armed lamp on its cap, the antenna, and the warning light
            SentryModel.Part(root, "LampBase", SentryModel.Prism(8), SentryModel.Steel, new Vector3(0f, 1.59f, 0f), new Vector3(0.13f, 0.06f, 0.13f));
            model.Lamp = SentryModel.Part(root, "Lamp", SentryModel.Sphere, model.LampMat, new Vector3(0f, 1.66f, 0f), Vector3.one * 0.1f);
            SentryModel.Part(root, "Antenna", SentryModel.Prism(6), SentryModel.Steel, new Vector3(0.18f, 1.6f, -0.12f), new Vector3(0.02f, 0.55f, 0.02f));
            model.Light = Barrage380.PointLight(root, new Vector3(0f, 1.85f, 0f), new Color(1f, 0.15f, 0.08f), 4.5f);
            // Every part takes the given layer, inactive ones included, so the whole bomb renders
            // with its owner.
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            return model;
        }

        /// <summary>
        /// Frees the per-model materials only; the part objects are left to whoever destroys the
        /// root.
        /// </summary>
        internal void Dispose()
        {
            if (LampMat != null) UnityEngine.Object.Destroy(LampMat);
            if (ScreenMat != null) UnityEngine.Object.Destroy(ScreenMat);
        }
    }
}
