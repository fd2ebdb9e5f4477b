/*
 * Turns the Spear Trap action into a mine by swapping its visual sets and ground effect for tagged
 * copies that carry MineCall, MineMarker and MineBlast components. At run time a MineCall on the
 * cast effect calls Mines.Call, which joins a nearby MineDispenser of the same kind or starts one,
 * and keeps each returned shell in a static list until Adopt or Drop removes it. Markers register
 * through Track, and a Harmony prefix on VisualEffect.FadeEffects marks them spent. Claim hands
 * each suitable marker out once, and ShellFor matches a kind and position to a shell still in
 * flight. Materials are built lazily on first use and shared by every mine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace HelldiverTree;

// ============================================================================
//  Mines. The Spear Trap action is dressed as a mine: its cast calls the mine
//  in, its ground effect is the armed mine on the hex, and its blast is the
//  mine going off.
// ============================================================================
internal static class Mines
{
    // Delay, in seconds, before the cast's apply effect plays.
    internal const float DropAt = 2.2f;

    // Props shared by every mine.
    private static Material _olive, _fireBand, _gasBand, _fireDome, _gasDome, _lamp, _ring, _stripe;

    /// <summary>
    /// Green feeds the Stripe material; LampRed feeds both Lamp and RingMat.
    /// </summary>
    internal static readonly Color Green = new Color(0.30f, 1.00f, 0.42f);
    internal static readonly Color LampRed = new Color(1.0f, 0.12f, 0.05f);

    /// <summary>
    /// Shells holds every shell from Call until Adopt or Drop calls Forget; ShellFor searches only
    /// this list.
    /// </summary>
    private static readonly List<MineShell> Shells = new List<MineShell>();
    /// <summary>
    /// Markers is filled and emptied only through Track, and Claim scans it.
    /// </summary>
    private static readonly List<MineMarker> Markers = new List<MineMarker>();
    /// <summary>
    /// Dispensers are pruned of destroyed entries at the start of each Call before one is reused.
    /// </summary>
    private static readonly List<MineDispenser> Dispensers = new List<MineDispenser>();

    /// <summary>
    /// Any kind other than Gas or Incendiary gets "AP Mine"; the tag names the built assets and
    /// prefixes log messages.
    /// </summary>
    private static string Tag(MineKind kind) => kind switch
    {
        MineKind.Gas => "Gas Mine",
        MineKind.Incendiary => "Incendiary Mine",
        _ => "AP Mine",
    };

    // The cast, the armed mine and the blast are effects on the trap's own
    // visual sets, so they are replaced on copies of those sets.
    internal static void Dress(Burst2Flame.ActionInfo mine, Burst2Flame.ActionInfo blast, MineKind kind, int blastRadius)
    {
        // The tag is taken before the try so the catch can still name the mine kind.
        var tag = Tag(kind);
        try
        {
            var trapSet = mine.ActionVisualSet;
            // Takes the first non-null effect in the order endEffectTarget, applyEffect,
            // endEffectSource, and falls back to SentryModel.Boom; a null trapSet yields three
            // nulls and goes straight to the fallback.
            var source = new[] { trapSet?.endEffectTarget, trapSet?.applyEffect, trapSet?.endEffectSource }
                .Select(v => v?.effect).FirstOrDefault(e => e != null) ?? SentryModel.Boom;
            // Returning here leaves both the mine and the blast action with their original sets
            // and ground effects.
            if (source == null)
            {
                Plugin.ModLog.LogWarning(tag + ": no effect to build on: keeping Spear Trap's look.");
                return;
            }

            // MineCall goes on the object built from source, so every cast that plays this effect
            // calls in one mine.
            var callFx = Barrage380.Silenced(source, "HD_" + tag + " Call", false);

            // ---- Cast: the mine is called in where the effect lands.
            callFx.AddComponent<MineCall>().Kind = kind;

            // With no trap set, a fresh ActionVisualSet is created and filled the same way.
            var set = trapSet != null ? UnityEngine.Object.Instantiate(trapSet) : ScriptableObject.CreateInstance<ActionVisualSet>();
            set.name = "HD_" + tag + " Minefield"; set.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The pre-cast, start-cast, apply and end-source slots are emptied so that
            // endEffectTarget carries the only effect.
            set.preCastEffect = new ActionVisual();
            set.startCastEffect = new ActionVisual();
            // Unlike the blast set below, an existing projectile effect is kept and only a missing
            // one is filled.
            set.projectileEffect ??= new ActionVisual();
            set.applyEffect = new ActionVisual();
            set.endEffectSource = new ActionVisual();
            // Spawning at the target puts MineCall's transform, and so the mine's drop point,
            // where the cast lands.
            set.endEffectTarget = new ActionVisual { effect = callFx, spawnPos = VisualEffectPosition.Target };
            set.endEffectDelay = 0f;
            // The invariant culture writes the delay as "2.2" whatever the locale; a comma-decimal
            // locale would otherwise give "2,2".
            set.applyEffectDelay = Expr.Use(DropAt.ToString(CultureInfo.InvariantCulture));
            set.shakeIntensity = ShakeIntensity.None;
            mine.ActionVisualSet = set;
            mine.ActionVisualSetOverrides = Array.Empty<ActionVisualSetOverride>();

            // ---- The mine itself, in the hex.
            if (mine.GroundEffectPrefabOnOrigin != null || mine.GroundEffect != null)
            {
                // When both ground visuals exist, the origin prefab is the one that becomes the
                // marker.
                var marker = Barrage380.Silenced(mine.GroundEffectPrefabOnOrigin ?? mine.GroundEffect, "HD_" + tag + " Armed", false);
                marker.AddComponent<MineMarker>().Kind = kind;
                // With both present, the origin slot gets the marker and the plain ground effect
                // gets its own tagged copy without a MineMarker, so only the origin visual
                // registers as a mine.
                if (mine.GroundEffectPrefabOnOrigin != null)
                {
                    mine.GroundEffectPrefabOnOrigin = marker;
                    if (mine.GroundEffect != null)
                        mine.GroundEffect = Barrage380.Silenced(mine.GroundEffect, "HD_" + tag + " Hex", false);
                }
                else mine.GroundEffect = marker;
            }
            else Plugin.ModLog.LogWarning(tag + ": Spear Trap has no ground visual (game update?): no mine on the hex.");

            // ---- Blast.
            var oldBlastSet = blast.ActionVisualSet;
            // The blast effect is chosen in the same slot order from the blast's set, and falls
            // back to the cast's source.
            var blastFx = Barrage380.Silenced(
                new[] { oldBlastSet?.endEffectTarget, oldBlastSet?.applyEffect, oldBlastSet?.endEffectSource }.Select(v => v?.effect).FirstOrDefault(e => e != null)
                ?? source, "HD_" + tag + " Blast", false);
            var mb = blastFx.AddComponent<MineBlast>();
            // Radius comes straight from the blastRadius argument.
            mb.Kind = kind; mb.Radius = blastRadius;

            // Built like the cast set, except that the projectile effect is always cleared here.
            var blastSet = oldBlastSet != null ? UnityEngine.Object.Instantiate(oldBlastSet) : ScriptableObject.CreateInstance<ActionVisualSet>();
            blastSet.name = "HD_" + tag + " Blast"; blastSet.hideFlags = HideFlags.DontUnloadUnusedAsset;
            blastSet.preCastEffect = new ActionVisual();
            blastSet.startCastEffect = new ActionVisual();
            blastSet.projectileEffect = new ActionVisual();
            blastSet.applyEffect = new ActionVisual();
            blastSet.endEffectSource = new ActionVisual();
            blastSet.endEffectTarget = new ActionVisual { effect = blastFx, spawnPos = VisualEffectPosition.Target };
            blastSet.endEffectDelay = 0f;
            blastSet.shakeIntensity = ShakeIntensity.None;
            blast.ActionVisualSet = blastSet;
            blast.ActionVisualSetOverrides = Array.Empty<ActionVisualSetOverride>();
        }
        catch (Exception ex) { Plugin.ModLog.LogWarning($"{tag}: custom look failed, keeping the vanilla one: {ex}"); }
    }

    // ---- shared props

    private static Material Olive => _olive ??= SentryModel.Mat("MineOlive", new Color(0.20f, 0.22f, 0.13f), 0.35f, 0.2f);
    /// <summary>
    /// Each kind's band and fitting colours are chosen in BuildMine's switches; AP mines reuse
    /// shared materials.
    /// </summary>
    private static Material FireBand => _fireBand ??= SentryModel.Mat("MineFireBand", new Color(0.9f, 0.3f, 0.05f), 0.5f, 0f, new Color(1f, 0.3f, 0.05f) * 0.5f);
    private static Material GasBand => _gasBand ??= SentryModel.Mat("MineGasBand", new Color(0.6f, 0.85f, 0.12f), 0.5f, 0f, new Color(0.55f, 0.9f, 0.1f) * 0.4f);
    private static Material FireDome => _fireDome ??= SentryModel.Mat("MineFireDome", new Color(0.7f, 0.08f, 0.03f), 0.7f, 0.1f, new Color(1f, 0.15f, 0.03f) * 0.3f);
    private static Material GasDome => _gasDome ??= SentryModel.Mat("MineGasDome", new Color(0.35f, 0.42f, 0.2f), 0.6f, 0.3f);

    /// <summary>
    /// The glow materials are flagged DontUnloadUnusedAsset so unused-asset unloading does not free
    /// them.
    /// </summary>
    internal static Material Stripe
    {
        get
        {
            if (_stripe != null) return _stripe;
            _stripe = Barrage380.Glow("MinePodStripe", Green, null, 3050);
            _stripe.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _stripe;
        }
    }

    internal static Material Lamp
    {
        get
        {
            if (_lamp != null) return _lamp;
            _lamp = Barrage380.Glow("MineLamp", LampRed, null, 3055);
            _lamp.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _lamp;
        }
    }

    internal static Material RingMat
    {
        get
        {
            if (_ring != null) return _ring;
            _ring = Barrage380.Glow("MinePulse", LampRed, null, 3012);
            _ring.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _ring;
        }
    }

    // ---- Bodies. A low puck with a coloured band, a top plate, the kind's own
    //      fitting and one lamp. ----

    internal static Transform BuildMine(Transform parent, MineKind kind, out Transform lamp)
    {
        // The group sits at the parent's origin with default rotation, so every part offset below
        // is relative to the parent.
        var body = SentryModel.Group(parent, "Mine", Vector3.zero, default);
        body.gameObject.layer = parent.gameObject.layer;

        // Parts are stacked bottom to top: dark rim, olive body, band, then plate, with the kind's
        // fitting above.
        SentryModel.Part(body, "Body", SentryModel.Prism(12), Olive,
            new Vector3(0, 0.045f, 0), new Vector3(0.44f, 0.09f, 0.44f), default);
        SentryModel.Part(body, "Rim", SentryModel.Prism(12), SentryModel.Dark,
            new Vector3(0, 0.012f, 0), new Vector3(0.47f, 0.025f, 0.47f), default);

        // The band is GasBand for Gas, FireBand for Incendiary and SentryModel.Trim for every
        // other kind.
        var fillMat = kind switch
        {
            MineKind.Gas => GasBand,
            MineKind.Incendiary => FireBand,
            _ => SentryModel.Trim,
        };
        SentryModel.Part(body, "Band", SentryModel.Prism(12), fillMat,
            new Vector3(0, 0.06f, 0), new Vector3(0.455f, 0.022f, 0.455f), default);
        SentryModel.Part(body, "Plate", SentryModel.Prism(12), SentryModel.Dark,
            new Vector3(0, 0.1f, 0), new Vector3(0.3f, 0.02f, 0.3f), default);

        // AntiPersonnel gets prongs and Incendiary a dome; Gas and any other kind fall to the
        // canister.
        switch (kind)
        {
            case MineKind.AntiPersonnel:
                for (int i = 0; i < 3; i++)
                {
                    // The angles are 0, 2π/3 and 4π/3, so for i = 1 the prong sits at x =
                    // cos(120°)·0.07 ≈ -0.035, z = sin(120°)·0.07 ≈ 0.061.
                    float angle = i * Mathf.PI * 2f / 3f;
                    SentryModel.Part(body, "Prong" + i, SentryModel.Prism(6), SentryModel.Steel,
                        new Vector3(Mathf.Cos(angle) * 0.07f, 0.15f, Mathf.Sin(angle) * 0.07f), new Vector3(0.018f, 0.09f, 0.018f), default);
                }
                break;
            case MineKind.Incendiary:
                SentryModel.Part(body, "Dome", SentryModel.Sphere, FireDome,
                    new Vector3(0, 0.11f, 0), new Vector3(0.2f, 0.09f, 0.2f), default);
                break;
            default:
                SentryModel.Part(body, "Canister", SentryModel.Prism(10), GasDome,
                    new Vector3(0, 0.15f, 0), new Vector3(0.14f, 0.1f, 0.14f), default);
                SentryModel.Part(body, "Cap", SentryModel.Prism(10), SentryModel.Steel,
                    new Vector3(0, 0.205f, 0), new Vector3(0.09f, 0.02f, 0.09f), default);
                SentryModel.Part(body, "Vent0", SentryModel.Cube, SentryModel.Dark,
                    new Vector3(0.075f, 0.15f, 0), new Vector3(0.03f, 0.03f, 0.05f), default);
                SentryModel.Part(body, "Vent1", SentryModel.Cube, SentryModel.Dark,
                    new Vector3(-0.075f, 0.15f, 0), new Vector3(0.03f, 0.03f, 0.05f), default);
                break;
        }

        SentryModel.Part(body, "LampBase", SentryModel.Prism(8), SentryModel.Steel,
            new Vector3(0.15f, 0.1f, 0), new Vector3(0.05f, 0.03f, 0.05f), default);
        // The lamp is handed back through the out parameter, separate from the body.
        lamp = SentryModel.Part(body, "Lamp", SentryModel.Sphere, Lamp,
            new Vector3(0.15f, 0.125f, 0), Vector3.one * 0.04f, default);

        // Including inactive children puts every created part on the parent's layer, not just the
        // group.
        foreach (var t in body.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = parent.gameObject.layer;
        // Shadow casting is turned off on every mesh renderer of the mine.
        foreach (var r in body.GetComponentsInChildren<MeshRenderer>(true))
            r.shadowCastingMode = ShadowCastingMode.Off;
        return body;
    }

    // ---- The drop ----
    //
    // Every call joins a dispenser of its kind that is still taking calls near
    // where it was made, or starts a new one, and its shell is tracked until it
    // is adopted or dropped.

    internal static void Call(MineKind kind, Vector3 at, int layer)
    {
        Dispensers.RemoveAll(d => d == null);
        // Distance is measured flat from the dispenser's First point, so a call 15 units away
        // joins it and one 25 units away starts a new dispenser.
        var dispenser = Dispensers.FirstOrDefault(d => d.Kind == kind && d.Accepting && Flat(d.First - at) < 20f);
        if (dispenser == null)
        {
            dispenser = new GameObject("HD_MineDispenser").AddComponent<MineDispenser>();
            dispenser.Init(kind, at, layer);
            Dispensers.Add(dispenser);
        }
        // The shell is aimed at the ground point below the call.
        var shell = dispenser.Add(OnGround(at));
        Shells.Add(shell);
    }

    internal static void Forget(MineShell shell) => Shells.Remove(shell);

    /// <summary>
    /// Ignores height: (3, 10, 4) gives 5.
    /// </summary>
    internal static float Flat(Vector3 d) { d.y = 0; return d.magnitude; }

    /// <summary>
    /// Keeps x and z and replaces y with the result of Barrage380.GroundY.
    /// </summary>
    internal static Vector3 OnGround(Vector3 p)
        => new Vector3(p.x, Barrage380.GroundY(p, p.y), p.z);

    internal static void Track(MineMarker m, bool on)
    {
        // The Contains check keeps a marker from being listed twice.
        if (on) { if (!Markers.Contains(m)) Markers.Add(m); }
        else Markers.Remove(m);
    }

    // The nearest unclaimed marker of this kind: one spent within the last
    // second first, then, if asked, an armed one close by.
    internal static MineMarker Claim(MineKind kind, Vector3 near, float reach, bool armedToo)
    {
        MineMarker best = null;
        // Starting the best distance at reach means a marker must lie strictly closer than reach
        // to win.
        float bestD = reach;
        foreach (var m in Markers)
        {
            // Only spent markers count here, and only for one second: a marker spent at time 10.0
            // qualifies at 10.7 but not at 11.2.
            if (m == null || m.Kind != kind || m.Claimed || !m.Placed || !m.Spent || Time.time - m.SpentAt > 1f) continue;
            float d = Flat(m.At - near);
            if (d < bestD) { bestD = d; best = m; }
        }
        if (best == null && armedToo)
        {
            // The armed pass uses a fixed 0.8 reach, not the caller's reach.
            bestD = 0.8f;
            foreach (var m in Markers)
            {
                if (m == null || m.Kind != kind || m.Claimed || !m.Placed || m.Spent) continue;
                float d = Flat(m.At - near);
                if (d < bestD) { bestD = d; best = m; }
            }
        }
        // The winner is claimed before it is returned; both passes skip markers whose Claimed flag
        // is set.
        if (best != null) best.Claim();
        return best;
    }

    internal static MineShell ShellFor(MineKind kind, Vector3 at)
    {
        MineShell best = null;
        // A shell must land within 0.60 flat units of the point, and the nearest one wins.
        float bestD = 0.60f;
        foreach (var s in Shells)
        {
            if (s.Kind != kind || s.Adopted || s.Gone) continue;
            float d = Flat(s.Target - at);
            if (d < bestD) { bestD = d; best = s; }
        }
        return best;
    }
}

// A mine marker whose effect fades out has been spent.
[HarmonyPatch(typeof(VisualEffect), "FadeEffects")]
internal static class VisualEffect_FadeEffects_Mine_Patch
{
    /// <summary>
    /// Runs before FadeEffects with the object being faded.
    /// </summary>
    private static void Prefix(GameObject obj)
    {
        if (obj == null) return;
        var m = obj.GetComponent<MineMarker>();
        // Objects without a MineMarker pass through untouched.
        if (m != null) m.Spend();
    }
}

// Sits on the cast's effect and calls the mine in once, on the first late
// update after the effect is enabled.
internal class MineCall : MonoBehaviour
{
    public MineKind Kind;
    private bool _pending;

    /// <summary>
    /// Each enable arms one call, so an effect object that is disabled and enabled again calls in
    /// another mine.
    /// </summary>
    private void OnEnable() => _pending = true;

    private void LateUpdate()
    {
        if (!_pending) return;
        // Clearing the flag first limits each enable to one call.
        _pending = false;
        Mines.Call(Kind, transform.position, gameObject.layer);
    }
}

// One mine on its way down.
internal sealed class MineShell
{
    internal MineKind Kind;
    internal Vector3 Target, From;
    internal float CallT, LandT, Yaw, Arc;

    // -1 until the shell has been launched.
    internal float LaunchT = -1;
    internal Transform T;
    internal bool Launched, Landed, Adopted, Gone;

    /// <summary>
    /// Adopt and Drop differ only in the flag they set; both destroy T's object, clear T and take
    /// the shell off Mines' list.
    /// </summary>
    internal void Adopt()
    {
        Adopted = true;
        if (T != null) UnityEngine.Object.Destroy(T.gameObject);
        T = null;
        // Once forgotten, the shell is no longer found by ShellFor.
        Mines.Forget(this);
    }

    internal void Drop()
    {
        Gone = true;
        if (T != null) UnityEngine.Object.Destroy(T.gameObject);
        T = null;
        Mines.Forget(this);
    }
}
