using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace HelldiverTree;

// Sentry shots take the game's own visual, with their own sound of firing
// instead of one for all of them.

internal static class TurretShots
{
    private static GameObject _gunStart;
    private static Material _line;

    // The shot's speed per kind
    internal static int Speed(SentryKind kind) => kind switch
    {
        SentryKind.Mortar => 9,
        SentryKind.Rocket => 16,
        SentryKind.Tesla => 35,
        _ => 30,
    };

    /// <summary>
    /// Gives a sentry's fire action its own shot visual. @p from is where
    /// the shot spawns.
    /// </summary>
    internal static void Dress(Burst2Flame.ActionInfo fire, SentryKind kind, VisualEffectPosition from = VisualEffectPosition.CasterEyes,
        string label = null, bool gunSound = false)
    {
        label = label ?? kind.ToString();
        try
        {
            var set = fire.ActionVisualSet;
            // The first non-null effect wins: the set's projectile, then the overrides'
            // projectiles, then the end and apply effects, then a fallback boom.
            var visual = new[] { set?.projectileEffect?.effect }
                .Concat((fire.ActionVisualSetOverrides ?? Array.Empty<ActionVisualSetOverride>()).Select(o => o?.actionVisualSet?.projectileEffect?.effect))
                .Concat(new GameObject[] { set?.endEffectTarget?.effect, set?.applyEffect?.effect, SentryModel.Boom })
                .FirstOrDefault(e => e != null);
            if (visual == null)
            {
                Plugin.ModLog.LogWarning($"{fire.name}: no effect to build a shot on: keeping the vanilla look.");
                return;
            }

            var shot = Barrage380.Silenced(visual, "HD_" + label + " Shot");
            // Only shots spawned from the weapon hand count as the rifle, which picks its sounds
            // and full impact volume.
            bool rifle = from == VisualEffectPosition.WeaponOrCasterHand;
            shot.AddComponent<TurretShot>().Kind = kind;
            // The rifle plays its own firing sound when the shot starts.
            shot.GetComponent<TurretShot>().FireSound = rifle ? "eruptor_shot" : null;
            // Impact sounds: rifle, mortar and rocket; other kinds land silently.
            shot.GetComponent<TurretShot>().HitSound = rifle ? "eruptor_blast"
                : kind == SentryKind.Mortar ? "mortar_impact"
                : kind == SentryKind.Rocket ? "mine_blast_ap" : null;
            shot.GetComponent<TurretShot>().HitVolume = rifle ? 1f : kind == SentryKind.Mortar ? 0.8f : 0.6f;

            // The set is copied so changes never reach the game's shared asset, and the flag keeps
            // it from being unloaded as unused.
            var custom = set != null ? Object.Instantiate(set) : ScriptableObject.CreateInstance<ActionVisualSet>();
            custom.name = "HD_" + label + " Sentry Shot";
            custom.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Whatever the borrowed set plays around the shot would sit where
            // it sits in the ability, so those effects are cleared.
            custom.preCastEffect = new ActionVisual();
            custom.startCastEffect = new ActionVisual();
            custom.endEffectSource = new ActionVisual();
            custom.endEffectTarget = new ActionVisual();
            custom.applyEffect = new ActionVisual();
            custom.projectileEffect = new ActionVisual { effect = shot, spawnPos = from };
            // The shot's travel speed for its kind.
            custom.projectileSpeed = Speed(kind);
            // The impact shake belongs to the ability over whatever it strikes.
            custom.shakeIntensity = ShakeIntensity.None;
            // The game's gun sound, unless the mod ships its own for this gun.
            string gun = rifle ? "eruptor_shot" : kind == SentryKind.Gatling ? "gatling_fire" : "mg_fire";
            // Machine gun and gatling sentries always get a gun sound, other kinds only when asked; it
            // is skipped when the mod has its own file for that gun.
            if (gunSound || kind == SentryKind.MachineGun || kind == SentryKind.Gatling)
            {
                if (!Sfx.Ships(gun))
                {
                    GunSound(custom, kind);
                }
            }

            fire.ActionVisualSet = custom;
            // Overrides are emptied so they cannot swap the custom set back out.
            fire.ActionVisualSetOverrides = Array.Empty<ActionVisualSetOverride>();
        }
        catch (Exception e)
        {
            Plugin.ModLog.LogWarning($"{fire?.name}: custom shot failed, keeping the vanilla one: {e}");
        }
    }

    /// <summary>The sound of running a turret's gun.</summary>
    private static void GunSound(ActionVisualSet set, SentryKind kind)
    {
        // The found gun sound is cached in a static field and shared by every sentry.
        if (_gunStart == null)
        {
            var gun = Resources.FindObjectsOfTypeAll<ActionVisualSet>()
                .FirstOrDefault(s => s != null && s.name == "Basic Gun")?.startCastEffect?.effect;
            if (gun == null)
            {
                Plugin.ModLog.LogWarning($"{kind} Sentry: no 'Basic Gun' visual set (game update?): its shots are silent.");
                return;
            }
            _gunStart = Barrage380.Silenced(gun, "HD_Sentry Gun Sound", true);
        }
        set.startCastEffect = new ActionVisual { effect = _gunStart, spawnPos = VisualEffectPosition.CasterEyes };
    }

    // Line colours for tracers and tesla arcs.
    internal static readonly Color Tracer = new Color(1f, 0.82f, 0.45f);
    internal static readonly Color TracerTail = new Color(1f, 0.45f, 0.1f);
    internal static readonly Color Arc = new Color(0.55f, 0.8f, 1f);
    internal static readonly Color ArcCore = new Color(0.9f, 0.97f, 1f);

    /// <summary>Thruster exhaust.</summary>
    internal static readonly Color Exhaust = new Color(1f, 0.6f, 0.2f);

    /// <summary>Trail smoke.</summary>
    internal static readonly Color Smoke = new Color(.55f, .53f, .5f);

    /// <summary>Kicked-up ground dust.</summary>
    internal static readonly Color Dust = new Color(.45f, .4f, .33f);

    internal static Material LineMat
    {
        get
        {
            if (_line != null)
            {
                return _line;
            }
            // Falls back to a sprite shader when the additive particle shader is not present.
            _line = new Material(Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default"))
            {
                name = "HD_SentryLine",
                hideFlags = HideFlags.DontUnloadUnusedAsset,
                renderQueue = 3070,
            };
            if (_line.HasProperty("_TintColor"))
            {
                // Half grey is the additive shader's neutral tint, so vertex colours show as
                // given.
                _line.SetColor("_TintColor", new Color(.5f, .5f, .5f, .5f));
            }
            return _line;
        }
    }

    internal static LineRenderer Line(Transform parent, string name, int points, float width)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        var line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = LineMat;
        line.useWorldSpace = true;
        line.positionCount = points;
        line.widthMultiplier = width;
        line.numCapVertices = 2;
        line.alignment = LineAlignment.View;
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    /// <summary>Lays the line's points out from a to b, bent around at random in between.</summary>
    internal static void Jag(LineRenderer line, Vector3 a, Vector3 b, float kink)
    {
        // Needs at least two points; with one, the division below is by zero.
        int n = line.positionCount;
        var along = b - a;
        var across = Vector3.Cross(along, Vector3.up);
        // A vertical line has no horizontal cross product, so a fixed sideways axis is used.
        if (across.sqrMagnitude < 0.0001f)
        {
            across = Vector3.right;
        }
        across.Normalize();
        var sideways = Vector3.Cross(across, along).normalized;
        // Bends are capped at 18% of the length, so a 5-unit shot bends at most 0.9.
        float bend = Mathf.Min(kink, along.magnitude * 0.18f);
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / (n - 1);
            var p = a + (along * t);
            if (i > 0 && i < n - 1)
            {
                // The sine taper keeps the ends fixed and bends the middle most.
                float taper = Mathf.Sin(t * Mathf.PI);
                p += (((across * Random.Range(-1f, 1f)) + (sideways * Random.Range(-0.6f, 0.6f))) * bend) * taper;
            }
            line.SetPosition(i, p);
        }
    }
}

/// <summary>Tags a turret's shot visual to get a point-to-point streak at fire time.</summary>
internal class TurretShot : MonoBehaviour
{
    public SentryKind Kind;
    public float HitVolume = 1f;
    public string FireSound;
    public string HitSound;

    private bool _started;
    private static bool _warned;

    private void LateUpdate()
    {
        if (_started)
        {
            return;
        }
        // The streak waits for a frame where the Projectile component is present, then runs one
        // time.
        var proj = GetComponent<Projectile>();
        if (proj == null)
        {
            return;
        }
        _started = true;
        var caster = CasterField?.GetValue(proj) as PlayerMovement;
        var rig = caster != null ? caster.GetComponent<SentryRig>() : null;
        var run = new GameObject("HD_SentryShot").AddComponent<ShotRun>();
        if (FireSound != null)
        {
            Sfx.Play(FireSound);
        }
        try
        {
            run.Begin(Kind, proj, rig, caster, gameObject.layer, HitSound, HitVolume);
        }
        catch (Exception e)
        {
            // The failure is logged once per session, however many shots fail.
            if (!_warned)
            {
                _warned = true;
                Plugin.ModLog.LogWarning($"{Kind} Sentry: shot look failed, firing unseen: {e}");
            }
            Destroy(run.gameObject);
        }
    }

    private static readonly FieldInfo CasterField = AccessTools.Field(typeof(Projectile), "caster");
}
