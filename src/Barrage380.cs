using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Burst2Flame;
using UnityEngine;
using UnityEngine.Rendering;

namespace HelldiverTree;

/// <summary>
/// The 380mm barrage's own look: a red target zone marker with crosshair brackets and a beacon, and a shell that
/// comes down on each strike, in place of what Thunder Storm shows.
/// </summary>
internal static class Barrage380
{
    internal const float HexWidth = 1.47f;

    /// <summary>The zone marker's red.</summary>
    internal static readonly Color ZoneRed = new(1f, 0.16f, 0.10f);

    static Transform? _holder;
    static Mesh? _ring;
    static Mesh? _disc;
    static Shader? _sprites;

    /// <summary>Dress the 380mm's zone and strike actions.</summary>
    internal static void Dress(ActionInfo zone, ActionInfo tick, int zoneRadius, int shellRadius)
    {
        DressBarrage(zone, tick, zoneRadius, shellRadius, light: false, "Orbital 380mm HE Barrage", "380mm");
    }

    /// <summary>
    /// A barrage dressed to its own size: the zone gets the marker, the tick gets the shell strike. On any failure
    /// the vanilla look stays.
    /// </summary>
    internal static void DressBarrage(ActionInfo zone, ActionInfo tick, int zoneRadius, int shellRadius, bool light, string skill, string tag)
    {
        try
        {
            DressZone(zone, skill, tag, zoneRadius, ZoneRed, inner: !light);
            GameObject? prefab = TickPrefab(tick, "HD_" + tag + " Shell", tag);
            // With no template the zone has already been dressed, but the tick keeps its own look.
            if (prefab == null)
                return;
            ShellStrike strike = prefab.AddComponent<ShellStrike>();
            strike.BlastRadius = shellRadius;
            strike.Light = light;
            TickVisual(tick, prefab, "HD_" + skill + " Shell", ShellRun.Spec(light).ImpactAt);
        }
        catch (Exception e)
        {
            Plugin.ModLog.LogWarning(tag + ": custom look failed, keeping the vanilla one: " + e);
        }
    }

    /// <summary>The area half of a barrage: the red marker, the zone's silenced visuals, the catalogue name.</summary>
    internal static void DressZone(ActionInfo zone, string skill, string tag, int radius, Color tint, bool inner)
    {
        GameObject? ground = zone.GroundEffectPrefabOnOrigin ?? zone.GroundEffect;
        if (ground != null)
        {
            GameObject marker = Silenced(ground, "HD_" + tag + " Target Zone");
            BarrageMarker m = marker.AddComponent<BarrageMarker>();
            m.Radius = radius;
            m.Tint = tint;
            m.Inner = inner;
            // The marker is set on the origin slot so it follows the zone's centre; the old ground
            // effect is kept but silenced.
            zone.GroundEffectPrefabOnOrigin = marker;
            if (zone.GroundEffect != null)
                zone.GroundEffect = Silenced(zone.GroundEffect, "HD_" + tag + " Zone Hex");
        }
        else
        {
            Plugin.ModLog.LogWarning(tag + ": Thunder Storm has no ground visual (game update?): the zone has no marker.");
        }

        SkillBook.Quiet(zone, skill);
        // The overrides are emptied so they cannot bring back the game's own look over the new
        // one.
        zone.ActionVisualSetOverrides = [];
    }

    /// <summary>The strike half's effect: a silenced copy of the tick's first effect, or the sentry's boom.</summary>
    internal static GameObject? TickPrefab(ActionInfo tick, string name, string tag)
    {
        ActionVisualSet? vs = tick.ActionVisualSet;
        // The effects are tried in the order end-on-target, apply, end-on-source, and the first
        // that exists is used as the template.
        GameObject? template = (new ActionVisual?[] { vs?.endEffectTarget, vs?.applyEffect, vs?.endEffectSource })
            .Select(v => v?.effect).FirstOrDefault(e => e != null) ?? SentryModel.Boom;
        if (template == null)
        {
            Plugin.ModLog.LogWarning(tag + ": no effect to build on: the tick keeps Thunder Storm's look.");
            return null;
        }
        return Silenced(template, name);
    }

    /// <summary>The strike half's timing: only the end effect on the target, applied after the shell's flight.</summary>
    internal static void TickVisual(ActionInfo tick, GameObject prefab, string name, float delay)
    {
        ActionVisualSet? vs = tick.ActionVisualSet;
        // The tick's visual set is copied, not edited, so the shared original stays untouched for
        // anything else using it.
        ActionVisualSet visual = vs != null ? UnityEngine.Object.Instantiate(vs) : ScriptableObject.CreateInstance<ActionVisualSet>();
        visual.name = name;
        visual.hideFlags = HideFlags.DontUnloadUnusedAsset;
        visual.preCastEffect = new();
        visual.startCastEffect = new();
        visual.projectileEffect = new();
        visual.applyEffect = new();
        visual.endEffectSource = new();
        visual.endEffectTarget = new() { effect = prefab, spawnPos = VisualEffectPosition.Target };
        visual.endEffectDelay = 0;
        // The shell's impact time becomes the apply delay, written with the invariant culture so a
        // comma decimal separator never reaches the expression.
        visual.applyEffectDelay = Expr.Use(delay.ToString(CultureInfo.InvariantCulture));
        visual.shakeIntensity = ShakeIntensity.None;
        tick.ActionVisualSet = visual;
        tick.ActionVisualSetOverrides = [];
    }

    /// <summary>An inactive holder for every copy, so a copy never runs on its own.</summary>
    internal static Transform Holder
    {
        get
        {
            if (_holder != null)
                return _holder;
            GameObject go = new("HelldiverTree.Barrage380");
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            // HideAndDontSave keeps the holder out of the hierarchy, out of saving and out of
            // unloading across scenes.
            go.hideFlags = HideFlags.HideAndDontSave;
            _holder = go.transform;
            return _holder;
        }
    }

    /// <summary>
    /// An inert copy of a game effect, itself and every child: no emission, renderers, trails and lights off, and
    /// unless asked otherwise, no sound.
    /// </summary>
    internal static GameObject Silenced(GameObject template, string name, bool keepSound = false)
    {
        // Copies are made under the inactive holder so none of their Awake or OnEnable code runs
        // until the game spawns its own instances.
        GameObject copy = UnityEngine.Object.Instantiate(template, Holder);
        copy.name = name;
        foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
        }
        foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
            r.enabled = false;
        foreach (TrailRenderer tr in copy.GetComponentsInChildren<TrailRenderer>(true))
            tr.emitting = false;
        foreach (Light l in copy.GetComponentsInChildren<Light>(true))
            l.enabled = false;
        if (!keepSound)
            Mute(copy);
        return copy;
    }

    /// <summary>Silence a copy's audio: clips cleared and the game's sound spawners removed.</summary>
    internal static void Mute(GameObject copy)
    {
        foreach (AudioSource a in copy.GetComponentsInChildren<AudioSource>(true))
        {
            a.playOnAwake = false;
            a.clip = null;
        }
        // The component is matched by type name, so removal depends on that name staying the same.
        foreach (MonoBehaviour m in copy.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // DestroyImmediate is used because the copy sits in an inactive hierarchy, so no sound
            // spawner is left on it at the point of use.
            if (m != null && m.GetType().Name == "PolygonSoundSpawn")
                UnityEngine.Object.DestroyImmediate(m);
        }
    }

    /// <summary>Ground height under a point: the hex cell's, or the fallback where there is none.</summary>
    internal static float GroundY(Vector3 p, float fallback)
    {
        HexCellManager? manager = HexCellManager.instance;
        HexCell? cell = manager != null ? manager.GetHexCellFromPos(p) : null;
        return cell != null ? cell.transform.position.y : fallback;
    }

    /// <summary>Flat unit rings and discs in XZ.</summary>
    internal static Mesh Ring => _ring ??= Annulus("HD_380Ring", 0.86f, 64);
    /// <summary>
    /// With an inner factor of zero every inner vertex sits at the centre, so the annulus becomes a
    /// filled disc.
    /// </summary>
    internal static Mesh Disc => _disc ??= Annulus("HD_380Disc", 0f, 48);

    static Mesh Annulus(string name, float inner, int sides)
    {
        List<Vector3> v = [];
        List<Vector2> uv = [];
        List<int> t = [];
        // Both ends of the loop add the same angle twice, so the seam has its own UV pair; the
        // break stops triangles being added past the last pair.
        for (int i = 0; i <= sides; i++)
        {
            float a = i * 2f * Mathf.PI / sides;
            float x = Mathf.Cos(a), z = Mathf.Sin(a);
            v.Add(new(x, 0, z));
            v.Add(new(x * inner, 0, z * inner));
            uv.Add(new(0.5f + .5f * x, 0.5f + .5f * z));
            uv.Add(new(0.5f + .5f * x * inner, 0.5f + .5f * z * inner));
            if (i == sides)
                break;
            int k = i * 2;
            // Each quad between neighbouring outer and inner vertices is two triangles wound to
            // face up.
            t.AddRange([k, k + 1, k + 2, k + 2, k + 1, k + 3]);
        }
        Mesh mesh = new() { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        mesh.SetVertices(v);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(t, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A self-lit "Sprites/Default" material.</summary>
    internal static Material Glow(string name, Color color, Texture? texture = null, int queue = 3050)
    {
        if (_sprites == null)
            _sprites = Shader.Find("Sprites/Default");
        Material mat = new(_sprites!) { name = "HD_380" + name, renderQueue = queue };
        if (texture != null)
            mat.mainTexture = texture;
        mat.color = color;
        return mat;
    }

    /// <summary>A mesh piece: child of the parent on the parent's layer, no shadows.</summary>
    internal static Transform Piece(Transform parent, string name, Mesh mesh, Material mat, Vector3 at, Vector3 scale, Quaternion? rot = null)
    {
        GameObject go = new(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.transform.localRotation = rot ?? Quaternion.identity;
        go.transform.localScale = scale;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go.transform;
    }

    /// <summary>A point light without shadows.</summary>
    internal static Light PointLight(Transform parent, Vector3 at, Color color, float range, float intensity = 0f)
    {
        GameObject go = new("Light") { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        Light l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = color;
        l.range = range;
        l.intensity = intensity;
        l.shadows = LightShadows.None;
        return l;
    }
}

/// <summary>
/// Painted smoke: camera-facing billboards of the smoke sheet that swell, drift up, turn and fade.
/// </summary>
internal sealed class Puffs
{
    static readonly int ColorId = Shader.PropertyToID("_Color");
    static readonly int TexId = Shader.PropertyToID("_MainTex");
    static Material? _shared;
    static MaterialPropertyBlock? _block;

    readonly Transform _parent;
    readonly List<Puff> _list = [];
    float _t;

    private sealed class Puff
    {
        public Transform T = null!;
        public MeshRenderer R = null!;
        public Color C;
        public Vector3 From, Drift;
        public float Born, Life, Size, Spin, Angle, Alpha;
    }

    internal Puffs(Transform parent) => _parent = parent;

    private static Material Shared
    {
        get
        {
            if (_shared != null)
                return _shared;
            _shared = Barrage380.Glow("Smoke", Color.white, HellpodDrop.SmokeTex);
            _shared.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _shared;
        }
    }

    internal void Add(Vector3 from, Vector3 drift, float size, float life, float alpha, Color color)
    {
        Puff p = new()
        {
            T = Barrage380.Piece(_parent, "Smoke", HellpodDrop.Quad, Shared, from, Vector3.one),
            C = color,
            From = from,
            Drift = drift,
            Born = _t,
            Life = life,
            Size = size,
            Alpha = alpha,
            Spin = UnityEngine.Random.Range(-40f, 40f),
            Angle = UnityEngine.Random.Range(0f, 360f),
        };
        p.R = p.T.GetComponent<MeshRenderer>();
        _list.Add(p);
        // Run one step right away so the new puff is placed, scaled and tinted before it is first
        // drawn, not shown at its spawn pose for a frame.
        Step(p, Camera.main); // the first frame is the one that shows
    }

    internal void Update(float t)
    {
        _t = t;
        if (_list.Count == 0)
            return;
        Camera? cam = Camera.main;
        // Walk backwards so RemoveAt does not shift puffs that have not been stepped yet.
        for (int i = _list.Count - 1; i >= 0; i--)
            if (!Step(_list[i], cam))
                _list.RemoveAt(i);
    }

    private bool Step(Puff p, Camera? cam)
    {
        // The puff's object may have been destroyed by its parent going away, and Unity's null
        // check catches that.
        if (p.T == null)
            return false;
        // A life of zero makes the ratio infinite or NaN; Clamp01 turns infinity into 1, which
        // ends the puff at once.
        float age = _t - p.Born, u = Mathf.Clamp01(age / p.Life);
        if (u >= 1)
        {
            UnityEngine.Object.Destroy(p.T.gameObject);
            return false;
        }
        // The sideways drift slows down over time while the rise keeps its speed; the size swells fast, then slows.
        float h = (1f - Mathf.Exp(-age * 2.5f)) / 2.5f;
        p.T.localPosition = p.From + new Vector3(p.Drift.x * h, p.Drift.y * age, p.Drift.z * h);
        // The scale starts at half the size and reaches 2.1 times the size when the puff dies; the
        // square root makes most of the growth early.
        p.T.localScale = Vector3.one * p.Size * (.5f + 1.6f * Mathf.Sqrt(u));
        p.Angle += p.Spin * Time.deltaTime;
        if (cam != null)
            p.T.rotation = cam.transform.rotation * Quaternion.Euler(0f, 0f, p.Angle);
        // The fade in is full after 0.12 s and the fade out is quadratic in the remaining life, so
        // at half life the puff shows a quarter of its alpha.
        float vis = Mathf.Clamp01(age / .12f) * (1f - u) * (1f - u); // a quick fade in, then a slower fade out
        // One property block is shared by every puff and refilled for each, so all puffs share one
        // material and can differ only in colour and alpha.
        _block ??= new();
        _block.SetColor(ColorId, new(p.C.r, p.C.g, p.C.b, p.Alpha * vis));
        _block.SetTexture(TexId, HellpodDrop.SmokeTex);
        p.R.SetPropertyBlock(_block);
        return true;
    }

    internal void Clear()
    {
        foreach (Puff p in _list)
            if (p.T != null)
                UnityEngine.Object.Destroy(p.T.gameObject);
        _list.Clear();
    }
}

/// <summary>
/// The zone's ground marker: two dashed rings (the outer for the edge, the inner for the heart) chasing round,
/// four crosshair brackets breathing toward the centre, a floor wash with an expanding scan, and a beacon stake
/// with a column of light at the centre. Built once, then toggled with its object.
/// </summary>
internal class BarrageMarker : MonoBehaviour
{
    public int Radius = 6;
    public Color Tint = new(1f, 0.16f, 0.1f);
    public bool Inner = true;

    const int OuterDashes = 56, InnerDashes = 28, ScanPeriod = 2;
    const float FadeIn = .5f;

    Transform? _fx, _beam, _beaconLamp, _scan;
    Transform[]? _outer, _inner, _chevrons;
    Light? _lamp;
    Material? _bright, _dim, _wash, _scanMat, _beamMat;
    float _t, _r;
    bool _placed;

    void OnEnable()
    {
        _t = 0;
        _placed = false;
    }

    void OnDisable()
    {
        // The marker lives outside this object's hierarchy, so it has to be hidden by hand when
        // the zone is switched off.
        if (_fx != null)
            _fx.gameObject.SetActive(false);
    }

    void OnDestroy()
    {
        // The marker pieces and materials are not children or assets of this object, so they would
        // outlive it without this.
        if (_fx != null)
            UnityEngine.Object.Destroy(_fx.gameObject);
        foreach (Material? m in new[] { _bright, _dim, _wash, _scanMat, _beamMat })
            if (m != null)
                UnityEngine.Object.Destroy(m);
    }

    void Update()
    {
        // Placement waits for the first frame, when the game has moved the zone to its spot.
        if (!_placed)
        {
            Place();
            Sfx.Play("beacon");
            Sfx.Say("vo_orbital");
        }
        if (_fx == null)
            return;
        _t += Time.deltaTime;
        float up = Mathf.Clamp01(_t / FadeIn);

        // Lit runs chasing round the rings, the inner one the other way.
        Chase(_outer!, _t * 0.25f, OuterDashes / 6);
        if (_inner != null)
            Chase(_inner, -_t * 0.35f, 5);

        // The brackets breathe in and out near the ring, each laid on the ground beneath it.
        float breathe = 0.35f * Mathf.Sin(_t * 4);
        for (int i = 0; i < _chevrons!.Length; i++)
        {
            float a = (45 + 90 * i) * Mathf.Deg2Rad;
            Vector3 dir = new(Mathf.Cos(a), 0f, Mathf.Sin(a));
            Vector3 p = _fx.position + dir * (_r - 0.9f - breathe);
            _chevrons[i].position = new(p.x, Barrage380.GroundY(p, _fx.position.y) + 0.07f, p.z);
        }

        // The scan ring grows from the centre to the zone's edge every 2 seconds while fading out,
        // then starts again.
        float s = Mathf.Repeat(_t, ScanPeriod) / ScanPeriod;
        _scan!.localScale = new(_r * s, 1f, _r * s);
        _scanMat!.color = Shade(1f, 0.45f * (1f - s) * up);
        // The beacon blinks with a 0.8 s period, bright for the first half.
        bool beacon = Mathf.Repeat(_t, 0.8f) < 0.4f;
        _beaconLamp!.localScale = Vector3.one * (beacon ? 0.16f : 0.1f);
        _lamp!.intensity = (beacon ? 3f : 1.2f) * up;
        // The light column flickers in width.
        float swell = 0.07f * (1f + 0.25f * Mathf.Sin(_t * 23f));
        _beam!.localScale = new(swell, 30f, swell);
        _bright!.color = Shade(1f, 0.95f * up);
        _dim!.color = Shade(0.75f, 0.4f * up);
        _wash!.color = Shade(1f, 0.07f * up);
        _beamMat!.color = Shade(1f, 0.45f * up);
    }

    Color Shade(float k, float alpha) => new(Tint.r * k, Tint.g * k, Tint.b * k, alpha);

    /// <summary>A lit run of dashes whose head goes round the ring as the phase goes from 0 to 1.</summary>
    void Chase(Transform[] dashes, float phase, int lit)
    {
        int n = dashes.Length;
        // Mathf.Repeat keeps the phase in [0,1) for negative phases too, so the inner ring's
        // reversed chase still gives a head from 0 to n-1.
        int head = (int)(Mathf.Repeat(phase, 1f) * n);
        for (int i = 0; i < n; i++)
        {
            // Adding n before the modulo keeps the distance behind the head non-negative; dash i
            // is lit when it lies within the last lit positions the head passed.
            int ago = (head - i + n) % n;
            dashes[i].GetComponent<MeshRenderer>().sharedMaterial = ago < lit ? _bright : _dim;
        }
    }

    void Place()
    {
        _placed = true;
        // The radius counts hex cells from the centre, plus half a cell to reach the edge of the
        // outer cell; Radius 6 gives 6.5 times 1.47, about 9.56.
        _r = (Radius + .5f) * Barrage380.HexWidth;
        if (_fx == null)
            Build();
        // The marker object is built once and only switched on and moved here, so a reused zone
        // keeps its pieces.
        _fx!.gameObject.SetActive(true);
        _fx.position = transform.position;
        _fx.rotation = Quaternion.identity;
        float y = _fx.position.y;
        Lay(_outer!, _r, y);
        if (_inner != null)
            Lay(_inner, _r * 0.5f, y);
        // Clear the colours so the marker does not flash at its full colour before Update applies
        // the fade-in.
        _wash!.color = _bright!.color = _dim!.color = Color.clear;
    }

    void Lay(Transform[] dashes, float radius, float y0)
    {
        for (int i = 0; i < dashes.Length; i++) // around the circle, each on the ground beneath it
        {
            float a = i * 2 * Mathf.PI / dashes.Length;
            Vector3 p = _fx!.position + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius;
            dashes[i].position = new(p.x, Barrage380.GroundY(p, y0) + 0.06f, p.z);
            // Turning by minus the angle lines each dash's long Z axis along the tangent of the
            // circle.
            dashes[i].rotation = Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0);
        }
    }

    void Build()
    {
        _fx = new GameObject("HD_380Marker").transform;
        _fx.gameObject.layer = gameObject.layer;
        _bright = Barrage380.Glow("Bright", Color.clear);
        _dim = Barrage380.Glow("Dim", Color.clear);
        _wash = Barrage380.Glow("Wash", Color.clear, queue: 3010);
        _scanMat = Barrage380.Glow("Scan", Color.clear);
        _beamMat = Barrage380.Glow("Beam", Color.clear);

        float r = (Radius + .5f) * Barrage380.HexWidth;

        // Two rings of dashes: the outer at the zone's edge, the inner at half its radius.
        _outer = Dashes("Outer", OuterDashes, r, .55f, .13f);
        if (Inner)
            _inner = Dashes("Inner", InnerDashes, r * 0.5f, .45f, .08f);

        // Four crosshair brackets, each a vee of two bars.
        _chevrons = new Transform[4];
        for (int i = 0; i < 4; i++)
        {
            Transform c = new GameObject("Chevron" + i).transform;
            c.SetParent(_fx, false);
            c.gameObject.layer = gameObject.layer;
            // Each bracket faces one of the diagonals at 45, 135, 225 and 315 degrees; the 90
            // minus converts the maths angle to Unity's yaw, and the extra 180 turns the vee to
            // point toward the centre.
            float ang = 90 - (45 + 90 * i);
            c.rotation = Quaternion.Euler(0, ang + 180, 0);
            Barrage380.Piece(c, "L", SentryModel.Cube, _bright!, new(-.22f, 0, .15f), new(.1f, .03f, .62f), Quaternion.Euler(0, 35, 0));
            Barrage380.Piece(c, "R", SentryModel.Cube, _bright!, new(.22f, 0, .15f), new(.1f, .03f, .62f), Quaternion.Euler(0, -35, 0));
            _chevrons[i] = c;
        }

        // The floor wash over the whole zone and the expanding scan.
        Barrage380.Piece(_fx, "Wash", Barrage380.Disc, _wash!, new(0, .05f, 0), new(r, 1, r));
        _scan = Barrage380.Piece(_fx, "Scan", Barrage380.Ring, _scanMat!, new(0, .08f, 0), Vector3.one);

        // The beacon at the centre: a dark stake, a trim collar, a glowing lamp on top, and a point light.
        Barrage380.Piece(_fx, "Stake", SentryModel.Prism(8), SentryModel.Dark, new(0, .15f, 0), new(.16f, .3f, .16f));
        Barrage380.Piece(_fx, "Collar", SentryModel.Prism(8), SentryModel.Trim, new(0, .27f, 0), new(.19f, .04f, .19f));
        _beaconLamp = Barrage380.Piece(_fx, "Lamp", SentryModel.Sphere, _bright!, new(0, .36f, 0), Vector3.one * .12f);
        // A column of light rising from the stake into the sky.
        _beam = Barrage380.Piece(_fx, "Beam", SentryModel.Prism(8), _beamMat!, new(0, 15.3f, 0), new(.07f, 30, .07f));
        _lamp = Barrage380.PointLight(_fx, new(0, .6f, 0), Tint, 5f, 0f);
    }

    /// <summary>Dashes for a ring, each as long as its share of the circumference times the fill.</summary>
    Transform[] Dashes(string name, int n, float radius, float fill, float width)
    {
        Transform[] dashes = new Transform[n];
        // The circumference divided by the dash count, times the fill; for the outer ring of
        // radius 9.56, each dash is about 0.59 long.
        float arc = 2 * Mathf.PI * radius / n * fill;
        for (int i = 0; i < n; i++)
            dashes[i] = Barrage380.Piece(_fx!, name + i, SentryModel.Cube, _dim!, Vector3.zero, new(width, .03f, arc), null);
        return dashes;
    }
}

/// <summary>
/// Rides on the strike's end effect: every time it is shown, a shell run starts at its spot.
/// </summary>
internal class ShellStrike : MonoBehaviour
{
    public int BlastRadius = 3;
    public bool Light;
    bool _pending;

    // The run starts in the next LateUpdate, once the effect has been moved to its spot.
    void OnEnable() => _pending = true;

    void LateUpdate()
    {
        if (!_pending)
            return;
        _pending = false;
        // A separate object, so the shell outlives this effect.
        new GameObject("HD_380Shell").AddComponent<ShellRun>().Begin(transform.position, BlastRadius, Light, gameObject.layer);
    }
}
