/*
 * Runs one supply drop at the point handed to Begin, which must be called first: it sets the
 * landing point, heal radius and drop height, then builds the beacon, beam and hidden pod. After
 * that, Update advances the shared clock _t and picks the phase. Fall runs until landing, and
 * Touchdown runs once to set _landed. Settle then runs every frame, calls Open once at
 * SupplyPod.OpenAt, and Heal animates what Open built for the rest of the run. The object destroys
 * itself at Life, and OnDestroy frees the smoke and every material this instance made.
 */
using UnityEngine;

namespace HelldiverTree;

/// <summary>
/// The supply drop: a blue beacon strobes, the pod falls along its beam, lands, and four
/// side flaps fold open over a green pulse of rising crosses and motes.
///
/// Totals: 9 s alive. 0.0 s beacon strobes. 0.3 s pod appears and falls.
/// 0.9 s touchdown with smoke and shake. 1.4 s open. 1.75 s flaps down.
/// 7.4 s sink. Gone at 9.0.
/// </summary>
internal class SupplyRun : MonoBehaviour
{
    /// <summary>
    /// Total seconds alive; Update destroys the object once _t reaches it.
    /// </summary>
    private const float Life = 9f;
    /// <summary>
    /// The sink starts here and eases over Sink seconds, so it ends at 8.9 s, just before Life.
    /// </summary>
    private const float SinkFrom = 7.4f;
    private const float Sink = 1.5f;
    /// <summary>
    /// Seconds the flaps take to swing from upright to flat before the rebound starts.
    /// </summary>
    private const float FlapTime = 0.35f;
    /// <summary>
    /// Trail length; centring it at Trail * 0.5 + 2.2 puts its lower end 2.2 above the pod origin.
    /// </summary>
    private const float Trail = 12f;
    /// <summary>
    /// How deep the landed pod rests below ground, and the height of the touchdown smoke ring.
    /// </summary>
    private const float Embed = 0.15f;
    private const float MoteLife = 1.4f;
    /// <summary>
    /// Even-numbered motes are crosses and odd-numbered ones are orbs, so 16 gives eight of each.
    /// </summary>
    private const int Motes = 16;

    /// <summary>
    /// World landing point, either the claimed marker's position or the requested point.
    /// </summary>
    private Vector3 _at;
    /// <summary>
    /// _r is the heal radius used by the wash scale, light range and mote scatter; _nextPuff is the
    /// clock time of the next falling-trail puff.
    /// </summary>
    private float _t, _r, _height, _beamLen, _nextPuff;
    /// <summary>
    /// _landed switches Update from Fall to Settle, and _opened turns on Heal; neither is ever
    /// cleared.
    /// </summary>
    private bool _landed, _opened;

    private Transform _beacon, _beam, _pod, _glow, _trail, _pulse, _wash, _capLamp;
    private Transform[] _flaps;
    private Transform[] _motes;
    /// <summary>
    /// Mote start offsets relative to _at, and birth times counted from opening.
    /// </summary>
    private Vector3[] _moteFrom;
    private float[] _moteBorn;
    private Light _beamLight, _fallLight, _impact, _heal;
    /// <summary>
    /// Each material is created for this instance only; the four made in Open stay null if the pod
    /// never opens.
    /// </summary>
    private Material _beamMat, _lampMat, _pulseMat, _washMat, _crossMat, _orbMat;
    private Puffs _smoke;

    internal void Begin(Vector3 near, int radius, int layer)
    {
        var marker = OrbitalPrecision.Claim(near, true);
        _at = marker != null ? marker.At : near;
        // Example: radius 2 gives (2.5) * 1.47 = 3.675.
        _r = (radius + 0.5f) * 1.47f;
        gameObject.layer = layer;
        transform.position = _at;

        // The fall path from the shell's start point, divided by how vertical the camera is.
        var camera = Camera.main;
        var path = Vector3.Distance(_at, ShellRun.StartPoint(_at, 0f));
        // The 0.3 floor caps the divisor. Example: a path of 20 with cos 0.5 gives height 20 / 0.5
        // + 2.5 = 42.5 and a beam length of 52.5.
        var cos = camera != null ? Mathf.Max(0.3f, Vector3.Dot(Vector3.up, camera.transform.up)) : 1f;
        _height = path / cos + 2.5f;
        _beamLen = _height + 10f;

        _smoke = new Puffs(transform);
        // Build must come after _height is set, because BuildPod places the pod at that height.
        Build();
    }

    private void Build()
    {
        _lampMat = Barrage380.Glow("SupplyLamp", SupplyPod.Blue, null, 3050);
        _beamMat = Barrage380.Glow("SupplyBeam", Beam(0.45f), null, 3050);

        _beacon = new GameObject("Beacon").transform;
        _beacon.SetParent(transform, false);
        Barrage380.Piece(_beacon, "Stake", SentryModel.Prism(8), SentryModel.Dark, new Vector3(0f, 0.15f, 0f), new Vector3(0.16f, 0.3f, 0.16f));
        Barrage380.Piece(_beacon, "Collar", SentryModel.Prism(8), SentryModel.Trim, new Vector3(0f, 0.27f, 0f), new Vector3(0.19f, 0.04f, 0.19f));
        Barrage380.Piece(_beacon, "Lamp", SentryModel.Sphere, _lampMat, new Vector3(0f, 0.36f, 0f), Vector3.one * 0.14f);

        // Built at unit size; Fall rescales and repositions it every frame.
        _beam = Barrage380.Piece(transform, "Beam", SentryModel.Prism(8), _beamMat, Vector3.zero, Vector3.one);
        _beamLight = Barrage380.PointLight(transform, new Vector3(0f, 0.8f, 0f), SupplyPod.Blue, 6f, 3f);

        BuildPod();
        // Kept hidden until _t reaches SupplyPod.FallFrom, when Fall shows it.
        _pod.gameObject.SetActive(false);

        // Runs after every piece exists, and the true argument includes the hidden pod, so the
        // whole model is on this object's layer.
        foreach (var part in GetComponentsInChildren<Transform>(true))
            part.gameObject.layer = gameObject.layer;
    }

    private void BuildPod()
    {
        // -------------------------------------------------------------------- shell
        _pod = SentryModel.Group(transform, "Pod", new Vector3(0f, _height, 0f));
        SentryModel.Part(_pod, "Base", SentryModel.Cube, SentryModel.Dark, new Vector3(0f, 0.07f, 0f), new Vector3(1.05f, 0.14f, 1.05f));
        SentryModel.Part(_pod, "Rack", SentryModel.Cube, SentryModel.Dark, new Vector3(0f, 0.86f, 0f), new Vector3(0.36f, 1.45f, 0.36f));

        // What is inside: a stack in each corner, two of them with a medkit in the middle.
        for (var i = 0; i < 4; i++)
        {
            // Corners in order: i 0 is (+,+), 1 is (+,-), 2 is (-,+) and 3 is (-,-).
            var sx = i < 2 ? 0.25f : -0.25f;
            var sz = i % 2 == 0 ? 0.25f : -0.25f;
            Box(new Vector3(sx, 0.31f, sz), new Vector3(0.34f, 0.34f, 0.34f), SupplyPod.Crate);   // bottom tier
            // Corners 0 and 3 are diagonal, so the medkits sit in the other diagonal pair, (+,-)
            // and (-,+).
            if (i == 0 || i == 3) Box(new Vector3(sx, 0.66f, sz), new Vector3(0.32f, 0.34f, 0.32f), SupplyPod.Crate);
            else MedKit(new Vector3(sx, 0.62f, sz));
            Box(new Vector3(sx, 0.95f, sz), new Vector3(0.3f, 0.22f, 0.3f), SentryModel.Armor);   // top tier, inset
        }

        _flaps = new Transform[4];
        for (var i = 0; i < 4; i++)
        {
            // Each side is turned 90 deg more around the pod, and its hinge sits at the base's
            // outer edge. Rotating the hinge about x tips the panel outward onto the ground.
            var g = SentryModel.Group(SentryModel.Group(_pod, "Side" + i, Vector3.zero, new Vector3(0f, 90f * i, 0f)), "Hinge", new Vector3(0f, 0.14f, 0.5f));
            SentryModel.Part(g, "Panel", SentryModel.Cube, SentryModel.Armor, new Vector3(0f, 0.68f, 0f), new Vector3(1f, 1.36f, 0.06f));
            SentryModel.Part(g, "Band", SentryModel.Cube, SentryModel.Dark, new Vector3(0f, 0.52f, 0.035f), new Vector3(0.96f, 0.12f, 0.02f));
            SentryModel.Part(g, "Stripe", SentryModel.Cube, SentryModel.Trim, new Vector3(0f, 1.18f, 0.035f), new Vector3(0.8f, 0.06f, 0.02f));
            SentryModel.Part(g, "Light", SentryModel.Cube, _lampMat, new Vector3(0f, 0.3f, 0.035f), new Vector3(0.4f, 0.06f, 0.02f));
            _flaps[i] = g;
        }

        SentryModel.Part(_pod, "Cap", SentryModel.Cube, SentryModel.Armor, new Vector3(0f, 1.58f, 0f), new Vector3(1.1f, 0.16f, 1.1f));
        SentryModel.Part(_pod, "CapRing", SentryModel.Cube, SentryModel.Trim, new Vector3(0f, 1.52f, 0f), new Vector3(1.12f, 0.03f, 1.12f));
        SentryModel.Part(_pod, "CapTop", SentryModel.Cube, SentryModel.Dark, new Vector3(0f, 1.72f, 0f), new Vector3(0.78f, 0.14f, 0.78f));
        // The fins are offset 45 deg, so they fall between the four flaps.
        for (var i = 0; i < 4; i++)
            SentryModel.Part(SentryModel.Group(_pod, "Fin" + i, Vector3.zero, new Vector3(0f, 45f + 90f * i, 0f)),
                "Fin", SentryModel.Cube, SentryModel.Dark, new Vector3(0f, 1.78f, 0.5f), new Vector3(0.06f, 0.34f, 0.26f));
        SentryModel.Part(_pod, "Mast", SentryModel.Prism(8), SentryModel.Steel, new Vector3(0f, 1.95f, 0f), new Vector3(0.05f, 0.3f, 0.05f));
        _capLamp = SentryModel.Part(_pod, "Lamp", SentryModel.Sphere, _lampMat, new Vector3(0f, 2.12f, 0f), Vector3.one * 0.12f);

        // Glow and trail only show while falling; Touchdown destroys both.
        _glow = SentryModel.Part(_pod, "Glow", SentryModel.Sphere, SentryModel.FlashFire, new Vector3(0f, -0.05f, 0f), new Vector3(0.95f, 0.45f, 0.95f));
        _trail = SentryModel.Part(_pod, "Trail", SentryModel.Prism(8), OrbitalPrecision.Streak,
            new Vector3(0f, Trail * 0.5f + 2.2f, 0f), new Vector3(0.16f, Trail, 0.16f));
        _fallLight = Barrage380.PointLight(_pod, new Vector3(0f, 0.3f, 0f), new Color(1f, 0.65f, 0.3f), 8f, 4f);
        // Starts dark: Touchdown sets it to 7, Settle fades it, and Open reuses it in green.
        _impact = Barrage380.PointLight(transform, new Vector3(0f, 0.8f, 0f), new Color(0.75f, 0.85f, 1f), 7f, 0f);
    }

    /// <summary>A crate with its strap.</summary>
    private void Box(Vector3 at, Vector3 size, Material mat)
    {
        SentryModel.Part(_pod, "Box", SentryModel.Cube, mat, at, size);
        // The strap is 0.01 wider than the box, so it shows on the box's faces.
        SentryModel.Part(_pod, "Strap", SentryModel.Cube, SentryModel.Trim, at, new Vector3(size.x + 0.01f, 0.04f, size.z + 0.01f));
    }

    /// <summary>A kit box with a cross on its two outward faces.</summary>
    private void MedKit(Vector3 at)
    {
        SentryModel.Part(_pod, "Kit", SentryModel.Cube, SupplyPod.Kit, at, new Vector3(0.32f, 0.26f, 0.32f));
        // The signs pick the outward faces, and each axis keeps its own thickness.
        var sx = Mathf.Sign(at.x);
        var sz = Mathf.Sign(at.z);
        // Example: at (0.25, 0.62, -0.25), sx is 1 and sz is -1, so crosses sit at x + 0.165 and z
        // - 0.165, just outside the box's 0.16 half width.
        foreach (var o in new[] { new Vector3(sx * 0.165f, 0f, 0f), new Vector3(0f, 0f, sz * 0.165f) })
        {
            var thickness = o.x != 0f ? new Vector3(0.01f, 0f, 0f) : new Vector3(0f, 0f, 0.01f);
            var arm       = o.x != 0f ? new Vector3(0f, 0f, 0.18f) : new Vector3(0.18f, 0f, 0f);
            // The horizontal bar, 0.18 wide and 0.05 tall.
            SentryModel.Part(_pod, "Cross", SentryModel.Cube, SupplyPod.KitCross, at + o, thickness + arm + new Vector3(0f, 0.05f, 0f));
            // The vertical bar, about 0.05 wide (0.18 * 0.28) and 0.18 tall.
            SentryModel.Part(_pod, "Cross", SentryModel.Cube, SupplyPod.KitCross, at + o, thickness + arm * 0.28f + new Vector3(0f, 0.18f, 0f));
        }
    }

    private static Color Beam(float alpha) => new(SupplyPod.Blue.r, SupplyPod.Blue.g, SupplyPod.Blue.b, alpha);

    private void Update()
    {
        // Also catches Begin not having been called yet, since _pod is only set by BuildPod.
        if (_pod == null) { Destroy(gameObject); return; }   // a scene change took the pod
        _t += Time.deltaTime;

        // Settle can call Open, so Heal runs in the same frame with k starting at 0. Opening
        // happens at SupplyPod.OpenAt, so k is the time since opening.
        if (!_landed) Fall(); else Settle();
        if (_opened) Heal(_t - SupplyPod.OpenAt);
        _smoke.Update(_t);
        // Checked after this frame's work, so the last frame still animates.
        if (_t >= Life) Destroy(gameObject);
    }

    private void Fall()
    {
        // airburst ramps 0 to 1 over 0 to 0.3 s. fall ramps 0 to 1 over 0.3 to 0.9 s, so at 0.6 s
        // fall is 0.5.
        var airburst = Mathf.Clamp01(_t / SupplyPod.FallFrom);
        var fall = Mathf.Clamp01((_t - SupplyPod.FallFrom) / (SupplyPod.LandAt - SupplyPod.FallFrom));

        // Example: with airburst 1 and fall 0 the width is about 0.22 with a 20% flicker, and at
        // landing (fall 1) it shrinks to about 0.088.
        var width = Mathf.Lerp(0.07f, 0.22f, airburst * airburst) * (1f - 0.6f * fall)
                  * (1f + 0.2f * Mathf.Sin(_t * 40f));
        _beam.localScale = new Vector3(width, _beamLen, width);
        // Centred so the beam's base sits 0.3 above the ground.
        _beam.localPosition = new Vector3(0f, _beamLen * 0.5f + 0.3f, 0f);
        _beamMat.color = Color.Lerp(Beam(0.45f), new Color(0.75f, 0.9f, 1f, 0.85f), airburst * (1f - fall));

        // A 0.16 s strobe period, lit for the first half.
        var strobe = Mathf.Repeat(_t, 0.16f) < 0.08f;
        _lampMat.color = strobe ? new Color(0.6f, 0.85f, 1f) : SupplyPod.Blue * 0.6f;
        _beamLight.intensity = strobe ? 4f : 1.5f;

        // Before this time only the beacon and beam animate.
        if (_t < SupplyPod.FallFrom) return;
        if (!_pod.gameObject.activeSelf) _pod.gameObject.SetActive(true);
        // The fall eases in: at fall 0.5, 75% of the height remains. The pod reaches 0 at 0.9 s.
        _pod.localPosition = new Vector3(0f, _height * (1f - fall * fall), 0f);

        // One puff every 0.04 s, placed 2.4 above the pod origin near its cap.
        if (_t >= _nextPuff)
        {
            _nextPuff = _t + 0.04f;
            _smoke.Add(_pod.localPosition + Vector3.up * 2.4f,
                new Vector3(Random.Range(-0.2f, 0.2f), 0.1f, Random.Range(-0.2f, 0.2f)),
                Random.Range(0.35f, 0.55f), Random.Range(0.7f, 1f), 0.5f,
                new Color(0.8f, 0.78f, 0.75f));
        }

        // Fall is clamped, so the pod is already at 0 when Touchdown runs.
        if (_t >= SupplyPod.LandAt) Touchdown();
    }

    private void Touchdown()
    {
        // Set first, so Update never calls Fall again and Touchdown runs only once.
        _landed = true;

        // The impact sound, the beacon and beam go, and a ring of smoke where the hull went in.
        Sfx.Play("hellpod_impact", 1f);

        // The beam light is removed by destroying its object.
        foreach (var t in new[] { _beacon, _beam, _glow, _trail, _beamLight.transform })
            if (t != null) Destroy(t.gameObject);

        _fallLight.enabled = false;
        _impact.intensity = 7f;
        CameraController.instance?.Shake(ShakeIntensity.Medium);

        for (var i = 0; i < 16; i++)
        {
            // Sixteen slots of 22.5 deg each, with each angle pushed forward by up to 0.6 of a
            // slot.
            var a = (i + Random.value * 0.6f) * 2f * Mathf.PI / 16f;
            var o = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            _smoke.Add(o * 0.6f + Vector3.up * Embed, o * Random.Range(1.6f, 2.6f) + Vector3.up * Random.Range(0.2f, 0.5f),
                Random.Range(0.9f, 1.3f), Random.Range(1.4f, 2f), 0.85f, new Color(0.55f, 0.51f, 0.46f));
        }
        // A column of five puffs from 0.6 up to 2.0, spaced 0.35 apart.
        for (var i = 0; i < 5; i++)
            _smoke.Add(new Vector3(Random.Range(-0.4f, 0.4f), 0.6f + 0.35f * i, Random.Range(-0.4f, 0.4f)),
                new Vector3(Random.Range(-0.15f, 0.15f), Random.Range(0.6f, 1f), Random.Range(-0.15f, 0.15f)),
                Random.Range(0.6f, 0.9f), Random.Range(1.6f, 2.2f), 0.6f, new Color(0.45f, 0.44f, 0.43f));
    }

    private void Settle()
    {
        // 0.9 to 1.15 s: the hull settles and rocks once, later it sinks into the ground.
        var bounce = Mathf.Clamp01((_t - SupplyPod.LandAt) / 0.25f);
        // Example: at bounce 0 the pod sits at -0.15 and at bounce 1 at -0.06; the full sink
        // lowers it to -2.46.
        var height = -Embed * (1f - 0.6f * bounce);
        if (_t >= SinkFrom) height -= 2.4f * Mathf.SmoothStep(0f, 1f, (_t - SinkFrom) / Sink);
        _pod.localPosition = new Vector3(0f, height, 0f);
        // The rocking amplitude starts at 4 deg and shrinks to 0 as bounce reaches 1.
        _pod.localRotation = Quaternion.Euler(4f * (1f - bounce) * Mathf.Sin(_t * 40f), 0f, 0f);
        // At 14 per second, the touchdown intensity of 7 fades out in 0.5 s.
        _impact.intensity = Mathf.MoveTowards(_impact.intensity, 0f, Time.deltaTime * 14f);

        // Waiting: a fast blue blink. Open: a slow green one.
        var on = _opened ? Mathf.Repeat(_t, 0.8f) < 0.4f : Mathf.Repeat(_t, 0.2f) < 0.1f;
        var c = _opened ? SupplyPod.Green : SupplyPod.Blue;
        _lampMat.color = on ? Color.Lerp(c, Color.white, 0.35f) : c * 0.5f;
        _capLamp.localScale = Vector3.one * (on ? 0.14f : 0.09f);

        // Open runs before the flap code, so on the opening frame p is near 0 and the flaps start
        // upright.
        if (!_opened && _t >= SupplyPod.OpenAt) Open();

        if (_opened)
        {
            // A quadratic in, then bounces back up to 10 deg.
            var p = (_t - SupplyPod.OpenAt) / FlapTime;
            // p reaches 1 at 1.75 s. After that the rebound uses a 10 deg envelope that falls by a
            // factor of e every third of a FlapTime, with 1.5 as the frequency factor. The
            // first rebound peaks at about 4.5 deg near p 1.2.
            var angle = p < 1f
                ? 90f * p * p
                : 90f - 10f * Mathf.Exp(-(p - 1f) * 3f) * Mathf.Abs(Mathf.Sin((p - 1f) * Mathf.PI * 1.5f));
            foreach (var h in _flaps) h.localRotation = Quaternion.Euler(angle, 0f, 0f);
        }
    }

    private void Open()
    {
        _opened = true;

        Sfx.Play("supply_open", 1f);
        _impact.color = SupplyPod.Green;
        _impact.intensity = 3f;
        for (var i = 0; i < 4; i++)
        {
            // The diagonals between the flaps, near cap height.
            var a = (45f + 90f * i) * Mathf.Deg2Rad;
            var o = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            _smoke.Add(o * 0.7f + Vector3.up * 1.45f, o * Random.Range(0.9f, 1.3f) + Vector3.up * 0.3f,
                Random.Range(0.4f, 0.55f), Random.Range(0.8f, 1.1f), 0.6f, new Color(0.85f, 0.85f, 0.85f));
        }

        // A ring that sweeps out to the radius, and a wash over the ground.
        _pulseMat = Barrage380.Glow("SupplyPulse", new Color(SupplyPod.Green.r, SupplyPod.Green.g, SupplyPod.Green.b, 0.8f), null, 3050);
        _pulse = Barrage380.Piece(transform, "Pulse", Barrage380.Ring, _pulseMat, new Vector3(0f, 0.12f, 0f), Vector3.one * 0.3f);
        // Starts clear; Heal sets its alpha every frame.
        _washMat = Barrage380.Glow("SupplyWash", Color.clear, HellpodDrop.SmokeTex, 3010);
        _wash = Barrage380.Piece(transform, "Wash", Barrage380.Disc, _washMat, new Vector3(0f, 0.06f, 0f), new Vector3(_r, 1f, _r));

        // The light's range is 2.5 times the heal radius.
        _heal = Barrage380.PointLight(transform, new Vector3(0f, 1.2f, 0f), SupplyPod.Green, _r * 2.5f, 5f);

        _crossMat = Barrage380.Glow("SupplyCross", new Color(SupplyPod.Green.r, SupplyPod.Green.g, SupplyPod.Green.b, 0.9f), null, 3050);
        _orbMat = Barrage380.Glow("SupplyMote", new Color(0.45f, 0.75f, 1f, 0.9f), null, 3050);
        _motes = new Transform[Motes];
        _moteFrom = new Vector3[Motes];
        _moteBorn = new float[Motes];
        for (var i = 0; i < Motes; i++)
        {
            var a = Random.value * 2f * Mathf.PI;
            // The square root spreads the points evenly over the disc, within 0.85 of _r.
            var d = Mathf.Sqrt(Random.value) * _r * 0.85f;
            var ground = _at + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
            // Stored relative to _at, with the height taken from Barrage380.GroundY at that spot
            // plus 0.3.
            _moteFrom[i] = new Vector3(ground.x - _at.x, Barrage380.GroundY(ground, _at.y) - _at.y + 0.3f, ground.z - _at.z);
            _moteBorn[i] = Random.Range(0f, 0.7f);   // staggered so the rain never empties

            var m = new GameObject("Mote" + i).transform;
            m.SetParent(transform, false);
            m.gameObject.layer = gameObject.layer;
            if (i % 2 == 0)
            {
                Barrage380.Piece(m, "H", SentryModel.Cube, _crossMat, Vector3.zero, new Vector3(0.36f, 0.11f, 0.02f));
                Barrage380.Piece(m, "V", SentryModel.Cube, _crossMat, Vector3.zero, new Vector3(0.11f, 0.36f, 0.02f));
            }
            else
            {
                Barrage380.Piece(m, "Orb", SentryModel.Sphere, _orbMat, Vector3.zero, Vector3.one * 0.16f);
            }
            // Zero scale until Heal first shows the mote.
            m.localScale = Vector3.zero;
            _motes[i] = m;
        }
    }

    private void Heal(float k)
    {
        // The front reaches 1 at k 0.7. The square root makes the ring fast at first, so k 0.175
        // gives front 0.25 and radius 0.3 + 0.5 * _r.
        var front = Mathf.Clamp01(k / 0.7f);
        var radius = 0.3f + _r * Mathf.Sqrt(front);
        _pulse.localScale = new Vector3(radius, 1f, radius);
        _pulseMat.color = new Color(SupplyPod.Green.r, SupplyPod.Green.g, SupplyPod.Green.b, 0.8f * (1f - front));
        // Hidden once the sweep ends.
        _pulse.gameObject.SetActive(front < 1f);

        // Fades in over 0.15 s, holds full until k 0.4, then falls to 0 at k 2.0. Example: k 1.2
        // gives a = 0.5 and an alpha of 0.15.
        var a = Mathf.Clamp01(k / 0.15f) * (1f - Mathf.Clamp01((k - 0.4f) / 1.6f));
        _washMat.color = new Color(SupplyPod.Green.r, SupplyPod.Green.g, SupplyPod.Green.b, 0.3f * a);
        _wash.gameObject.SetActive(a > 0f);
        // Reaches 0 at k 2.2, and the light is disabled once it drops below 0.01.
        _heal.intensity = 5f * (1f - Mathf.Clamp01(k / 2.2f));
        _heal.enabled = _heal.intensity > 0.01f;

        var camera = Camera.main;
        for (var i = 0; i < Motes; i++)
        {
            // Births fall between 0 and 0.7 and each mote lives MoteLife, so each one shows once
            // and all are gone by k 2.1.
            var life = k - _moteBorn[i];
            var rise = Mathf.Clamp01(life / MoteLife);
            var awake = life > 0f && rise < 1f;
            _motes[i].gameObject.SetActive(awake);
            if (!awake) continue;
            // An ease-out rise to 1.6 above the start; rise 0.5 gives 1.6 * 0.75 = 1.2.
            _motes[i].localPosition = _moteFrom[i] + Vector3.up * (1.6f * (1f - (1f - rise) * (1f - rise)));
            // The scale grows over the first 0.12 s and shrinks over the last 40% of the rise.
            _motes[i].localScale = Vector3.one
                * Mathf.Min(1f, life / 0.12f)
                * (1f - Mathf.SmoothStep(0f, 1f, (rise - 0.6f) / 0.4f));
            // Copying the camera rotation keeps each mote facing the view.
            if (camera != null) _motes[i].rotation = camera.transform.rotation;
        }
    }

    private void OnDestroy()
    {
        _smoke?.Clear();
        // The null check skips the four materials Open creates when the pod never opened.
        foreach (var m in new[] { _beamMat, _lampMat, _pulseMat, _washMat, _crossMat, _orbMat })
            if (m != null) Destroy(m);
    }
}
