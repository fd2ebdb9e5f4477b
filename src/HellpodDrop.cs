using System.Collections.Generic;
using UnityEngine;

namespace HelldiverTree;

/// <summary>
/// A Hellpod drop onto a character: the pod falls out of the sky onto its hex, lands with a thump, its
/// six petals fold open and its lid is blown off, and what is left sinks into the ground. The character
/// is hidden until the landing. A redeploy is a fallen Helldiver coming back; a sentry drop is a sentry
/// being sent down, its SentryRig switched off while it falls (it has already called the sentry in).
/// While attached to a character's object the drop is under way; it removes itself, and all it built,
/// when done.
///
/// Totals: 3.8 s alive. 0.0 s the pod falls. 0.9 s touchdown with dust and shake, the character shown.
/// 1.1 s open. 2.6 s sink. Gone at 3.8.
/// </summary>
internal class HellpodDrop : MonoBehaviour
{
    private const float DropHeight = 40f;
    private const float Land = 0.9f;
    private const float Open = 1.1f;
    private const float FlapTime = 0.35f;
    private const float SinkFrom = 2.6f;
    private const float SinkFor = 1f;
    private const float Life = 3.8f;
    private const float Embed = 0.15f;
    private const float Trail = 12f;
    private const int Petals = 6;

    private static Texture2D _smokeTex;
    private static Mesh _quad;

    private readonly List<Renderer> _hidden = new List<Renderer>();
    private Transform _root, _pod, _cap, _glow, _trail;
    private Transform[] _petals;
    private Light _fallLight, _impact;
    private SentryRig _rig;
    private Puffs _smoke;
    private float _t, _nextPuff;
    private bool _landed, _opened;

    /// <summary>A soft round puff, white to be tinted: the smoke and glow sprite of every effect of the mod.</summary>
    internal static Texture SmokeTex
    {
        get
        {
            if (_smokeTex != null) return _smokeTex;
            const int n = 64;
            _smokeTex = new Texture2D(n, n, TextureFormat.RGBA32, false)
                { name = "HD_Smoke", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
            var px = new Color[n * n];
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    // Full at the centre, smoothly gone at the rim, and lumpy with noise in between.
                    float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
                    var e = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    var lump = 0.65f + 0.35f * Mathf.PerlinNoise(x * 0.11f + 3.7f, y * 0.11f + 1.3f);
                    px[y * n + x] = new Color(1f, 1f, 1f, e * e * (3f - 2f * e) * lump);
                }
            _smokeTex.SetPixels(px);
            _smokeTex.Apply();
            return _smokeTex;
        }
    }

    /// <summary>A unit quad in local XY, centred, facing -Z: a billboard when turned as the camera is.</summary>
    internal static Mesh Quad
    {
        get
        {
            if (_quad != null) return _quad;
            _quad = new Mesh { name = "HD_Quad", hideFlags = HideFlags.DontUnloadUnusedAsset };
            _quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            _quad.triangles = new[] { 0, 2, 3, 0, 3, 1 };
            _quad.RecalculateNormals();
            _quad.RecalculateBounds();
            return _quad;
        }
    }

    internal void Begin(Character who, bool redeploy)
    {
        // The hex the character stands on, or where its object is.
        var at = who != null && who.Cell != null ? who.Cell.transform.position : transform.position;
        _root = new GameObject("HD_Hellpod").transform;
        _root.gameObject.layer = gameObject.layer;
        _root.position = new Vector3(at.x, Barrage380.GroundY(at, at.y), at.z);
        _root.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
        _smoke = new Puffs(_root);
        Build();

        Hide();
        // The sentry rides down still: its rig starts afresh (OnEnable) once it has landed. The sentry
        // has called itself in; a redeploy gets its own callout.
        _rig = redeploy ? null : GetComponent<SentryRig>();
        if (_rig != null) _rig.enabled = false;
        if (redeploy) Sfx.Say("vo_reinforce");
        Sfx.EndAt("hellpod_incoming", Land);
    }

    private void Build()
    {
        _pod = SentryModel.Group(_root, "Pod", new Vector3(0f, DropHeight, 0f));
        SentryModel.Part(_pod, "Base", SentryModel.Prism(6), SentryModel.Dark, new Vector3(0f, 0.07f, 0f), new Vector3(1.3f, 0.14f, 1.3f));

        // Six petals round the hexagon, each on a hinge at the base's edge: a positive X turn folds it
        // outward, and 90 deg lays it flat.
        _petals = new Transform[Petals];
        for (var i = 0; i < Petals; i++)
        {
            var hinge = SentryModel.Group(SentryModel.Group(_pod, "Side" + i, Vector3.zero, new Vector3(0f, 30f + 60f * i, 0f)),
                "Hinge", new Vector3(0f, 0.14f, 0.56f));
            SentryModel.Part(hinge, "Panel", SentryModel.Cube, SentryModel.Armor, new Vector3(0f, 0.95f, 0f), new Vector3(0.66f, 1.9f, 0.06f));
            SentryModel.Part(hinge, "Band", SentryModel.Cube, SentryModel.Dark, new Vector3(0f, 0.4f, 0.035f), new Vector3(0.64f, 0.12f, 0.02f));
            SentryModel.Part(hinge, "Stripe", SentryModel.Cube, SentryModel.Trim, new Vector3(0f, 1.55f, 0.035f), new Vector3(0.5f, 0.05f, 0.02f));
            _petals[i] = hinge;
        }

        _cap = SentryModel.Group(_pod, "Cap", new Vector3(0f, 2.1f, 0f));
        SentryModel.Part(_cap, "Lid", SentryModel.Prism(6), SentryModel.Armor, Vector3.zero, new Vector3(1.34f, 0.18f, 1.34f));
        SentryModel.Part(_cap, "Ring", SentryModel.Prism(6), SentryModel.Trim, new Vector3(0f, -0.07f, 0f), new Vector3(1.36f, 0.03f, 1.36f));
        SentryModel.Part(_cap, "Top", SentryModel.Prism(6), SentryModel.Dark, new Vector3(0f, 0.16f, 0f), new Vector3(0.85f, 0.16f, 0.85f));
        SentryModel.Part(_cap, "Mast", SentryModel.Prism(8), SentryModel.Steel, new Vector3(0f, 0.38f, 0f), new Vector3(0.05f, 0.3f, 0.05f));

        // The re-entry: a glow under the nose, a streak above, and the light they throw.
        _glow = SentryModel.Part(_pod, "Glow", SentryModel.Sphere, SentryModel.FlashFire, new Vector3(0f, -0.08f, 0f), new Vector3(1.1f, 0.5f, 1.1f));
        _trail = SentryModel.Part(_pod, "Trail", SentryModel.Prism(8), OrbitalPrecision.Streak,
            new Vector3(0f, Trail * 0.5f + 2.4f, 0f), new Vector3(0.2f, Trail, 0.2f));
        _fallLight = Barrage380.PointLight(_pod, new Vector3(0f, 0.3f, 0f), new Color(1f, 0.65f, 0.3f), 8f, 4f);
        _impact = Barrage380.PointLight(_root, new Vector3(0f, 0.8f, 0f), new Color(1f, 0.75f, 0.45f), 7f, 0f);

        foreach (var t in _root.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = _root.gameObject.layer;
    }

    private void Update()
    {
        if (_root == null) { Destroy(this); return; }   // a scene change took the pod
        _t += Time.deltaTime;
        if (!_landed) Fall(); else Settle();
        _smoke.Update(_t);
        if (_t >= Life) Destroy(this);
    }

    private void Fall()
    {
        // Anything the character shows before the landing (a look dressed late) stays hidden too.
        Hide();
        // The fall eases in from DropHeight and ends Embed deep at Land.
        var c = Mathf.Clamp01(_t / Land);
        _pod.localPosition = new Vector3(0f, DropHeight * (1f - c * c) - Embed * c, 0f);
        if (_t >= _nextPuff)
        {
            _nextPuff = _t + 0.04f;
            _smoke.Add(_pod.localPosition + Vector3.up * 2.6f,
                new Vector3(Random.Range(-0.2f, 0.2f), 0.1f, Random.Range(-0.2f, 0.2f)),
                Random.Range(0.35f, 0.55f), Random.Range(0.7f, 1f), 0.5f, new Color(0.8f, 0.78f, 0.75f));
        }
        if (_t >= Land) Touchdown();
    }

    private void Touchdown()
    {
        _landed = true;
        _pod.localPosition = new Vector3(0f, -Embed, 0f);
        Sfx.Play("hellpod_impact");
        Destroy(_glow.gameObject);
        Destroy(_trail.gameObject);
        _fallLight.enabled = false;
        _impact.intensity = 7f;
        CameraController.instance?.Shake(ShakeIntensity.Medium);

        // A ring of dust kicked out where the hull went in, and a column going up.
        for (var i = 0; i < 14; i++)
        {
            var a = (i + Random.value * 0.6f) * 2f * Mathf.PI / 14f;
            var o = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            _smoke.Add(o * 0.7f + Vector3.up * Embed, o * Random.Range(1.6f, 2.6f) + Vector3.up * Random.Range(0.2f, 0.5f),
                Random.Range(0.9f, 1.3f), Random.Range(1.4f, 2f), 0.85f, new Color(0.55f, 0.51f, 0.46f));
        }
        for (var i = 0; i < 4; i++)
            _smoke.Add(new Vector3(Random.Range(-0.4f, 0.4f), 0.8f + 0.4f * i, Random.Range(-0.4f, 0.4f)),
                new Vector3(Random.Range(-0.15f, 0.15f), Random.Range(0.6f, 1f), Random.Range(-0.15f, 0.15f)),
                Random.Range(0.6f, 0.9f), Random.Range(1.6f, 2.2f), 0.6f, new Color(0.45f, 0.44f, 0.43f));

        Show();
    }

    private void Settle()
    {
        // The hull settles and rocks once, then later sinks away.
        var s = Mathf.Clamp01((_t - Land) / 0.25f);
        var y = -Embed * (1f - 0.6f * s);
        if (_t >= SinkFrom) y -= 2.4f * Mathf.SmoothStep(0f, 1f, (_t - SinkFrom) / SinkFor);
        _pod.localPosition = new Vector3(0f, y, 0f);
        _pod.localRotation = Quaternion.Euler(4f * (1f - s) * Mathf.Sin(_t * 40f), 0f, 0f);
        _impact.intensity = Mathf.MoveTowards(_impact.intensity, 0f, Time.deltaTime * 14f);

        if (!_opened && _t >= Open) BlowOpen();
        if (!_opened) return;
        // The petals fall open, quadratic in, then bounce back up by up to 10 deg.
        var p = (_t - Open) / FlapTime;
        var angle = p < 1f ? 90f * p * p : 90f - 10f * Mathf.Exp(-(p - 1f) * 3f) * Mathf.Abs(Mathf.Sin((p - 1f) * Mathf.PI * 1.5f));
        foreach (var h in _petals) h.localRotation = Quaternion.Euler(angle, 0f, 0f);
    }

    private void BlowOpen()
    {
        _opened = true;
        _impact.intensity = 3f;
        // The lid is blown off as scrap, and smoke puffs out of the opening.
        Scrap.Scatter(_cap, _cap.position, _root.position.y, 0.5f);
        _cap.gameObject.SetActive(false);
        for (var i = 0; i < 5; i++)
        {
            var a = (i + Random.value * 0.5f) * 2f * Mathf.PI / 5f;
            var o = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            _smoke.Add(o * 0.5f + Vector3.up * 1.9f, o * Random.Range(0.9f, 1.3f) + Vector3.up * 0.4f,
                Random.Range(0.45f, 0.6f), Random.Range(0.8f, 1.1f), 0.6f, new Color(0.85f, 0.85f, 0.85f));
        }
    }

    /// <summary>Turns off every renderer of the character that is drawn, remembering which.</summary>
    private void Hide()
    {
        foreach (var r in GetComponentsInChildren<Renderer>(true))
            if (r != null && !r.forceRenderingOff) { r.forceRenderingOff = true; _hidden.Add(r); }
    }

    /// <summary>Draws what Hide turned off again, and lets the sentry's rig run.</summary>
    private void Show()
    {
        foreach (var r in _hidden) if (r != null) r.forceRenderingOff = false;
        _hidden.Clear();
        if (_rig != null) _rig.enabled = true;
        _rig = null;
    }

    private void OnDestroy()
    {
        // Removed early (the character's object went, or a scene change): the character is shown all the same.
        Show();
        _smoke?.Clear();
        if (_root != null) Destroy(_root.gameObject);
    }
}
