/*
 * Plays one precision orbital strike from lock-on to aftermath. Begin picks the aim point, either
 * a claimed marker or the given spot, then derives the ring radius and the sky point the shell
 * falls from, and builds the lock-on pieces. Update advances the shared clock _t. Until
 * OrbitalPrecision.ImpactAt it runs LockOn; that frame it also runs Impact once, and afterwards
 * Blast runs with the time since impact. Smoke puffs update throughout, and the object removes
 * itself at Life seconds. OnDestroy clears the smoke and destroys every material the instance
 * created.
 */
using System.Linq;
using UnityEngine;

namespace HelldiverTree;

/// <summary>
/// A single precise shell from the sky. A narrowing ring of dashes marks the spot, the shell comes down over a second,
/// and it hits with a compact blast.
/// </summary>
internal class PrecisionRun : MonoBehaviour
{
    /// <summary>
    /// Total lifetime in seconds, counted on _t. The scorch fade is also measured against it.
    /// </summary>
    private const float Life = 11f;
    /// <summary>
    /// The scorch fades out over the last 2.5 s of Life, from 8.5 s to 11 s.
    /// </summary>
    private const float ScorchFade = 2.5f;
    /// <summary>
    /// Full trail length, reached when the shell lands.
    /// </summary>
    private const float Trail = 22f;
    private const float ShellSize = 1.2f;
    /// <summary>
    /// The lock ring starts at 1.7 times its final radius.
    /// </summary>
    private const float LockFrom = 1.7f;
    /// <summary>
    /// Seconds the ring takes to shrink onto the final radius. It also sets the beam's lift off the
    /// ground and the length of the glint window.
    /// </summary>
    private const float LockSnap = 0.3f;

    /// <summary>
    /// _at is the strike point, _from the sky start, and _up the unit vector from _at toward _from.
    /// </summary>
    private Vector3 _at;
    private Vector3 _from;
    private Vector3 _up;
    private float _t;
    /// <summary>
    /// World-space strike radius. For example, a radius of 1 gives 1.5 hex widths.
    /// </summary>
    private float _r;
    private float _nextPuff;
    private bool _fired;
    private bool _hit;
    private bool _secondShake;

    /// <summary>
    /// Lock-on pieces are built in Build and destroyed in Impact. The blast pieces exist only after
    /// Impact.
    /// </summary>
    private Transform _beacon;
    private Transform _lamp;
    private Transform _beam;
    private Transform _glint;
    private Transform _shell;
    private Transform _trail;
    private Transform _spike;
    private Transform _core;
    private Transform _fire;
    private Transform _wave;
    private Transform _dust;
    private Transform _embers;
    private Transform[] _ring;
    private Transform[] _ticks;
    private Light _lockLight;
    private Light _shellLight;
    private Light _flash;
    /// <summary>
    /// Every material here is created per instance and destroyed in OnDestroy.
    /// </summary>
    private Material _lockMat;
    private Material _beamMat;
    private Material _glintMat;
    private Material _spikeMat;
    private Material _fireMat;
    private Material _waveMat;
    private Material _dustMat;
    private Material _emberMat;
    private Material _scorchMat;
    private Puffs _smoke;

    /// <summary>
    /// Must be called right after the component is added. Update destroys any instance whose Begin
    /// never ran, because _beam is still null.
    /// </summary>
    internal void Begin(Vector3 near, int radius, int layer)
    {
        // A claimed marker overrides the requested spot, so the strike lands on the marker's
        // position.
        var marker = OrbitalPrecision.Claim(near, false);
        _at = marker != null ? marker.At : near;
        _r = (radius + 0.5f) * Barrage380.HexWidth;

        gameObject.layer = layer;
        transform.position = _at;
        _from = ShellRun.StartPoint(_at, 0f);
        // Points from the ground to the sky start. The beam, the shell's heading and the spike are
        // all aligned to it.
        _up = (_from - _at).normalized;

        _smoke = new Puffs(transform);
        Build();
        // The whistle is scheduled to finish at ImpactAt, so the sound ends as the shell lands.
        Sfx.EndAt("orbital_whistle", OrbitalPrecision.ImpactAt, 1f, 1f, "precision_whistle");
    }

    private void Build()
    {
        // Rotates local up onto _up, so the beam prism stands along the firing line.
        var flip = Quaternion.FromToRotation(Vector3.up, _up);

        _lockMat = Barrage380.Glow("PrecisionLock", new Color(1f, 0.16f, 0.1f, 0f), null, 3050);
        _beamMat = Barrage380.Glow("PrecisionLockBeam", new Color(1f, 0.2f, 0.12f, 0.45f), null, 3050);

        _beacon = new GameObject("Beacon").transform;
        _beacon.SetParent(transform, false);
        Barrage380.Piece(_beacon, "Stake", SentryModel.Prism(8), SentryModel.Dark, new Vector3(0f, 0.15f, 0f), new Vector3(0.16f, 0.3f, 0.16f));
        Barrage380.Piece(_beacon, "Collar", SentryModel.Prism(8), SentryModel.Trim, new Vector3(0f, 0.27f, 0f), new Vector3(0.19f, 0.04f, 0.19f));
        _lamp = Barrage380.Piece(_beacon, "Lamp", SentryModel.Sphere, _lockMat, new Vector3(0f, 0.36f, 0f), Vector3.one * 0.14f);

        // Created at unit scale. LockOn resizes and repositions it every frame.
        _beam = Barrage380.Piece(transform, "Beam", SentryModel.Prism(8), _beamMat, Vector3.zero, Vector3.one, flip);

        _lockLight = Barrage380.PointLight(transform, new Vector3(0f, 0.8f, 0f), OrbitalPrecision.Red, 6f, 3f);
        _ring = OrbitalPrecision.Dashes(transform, "Lock", 32, _lockMat, _r * LockFrom, 0.6f, 0.15f);
        _ticks = OrbitalPrecision.MakeTicks(transform, _lockMat);

        _glintMat = Barrage380.Glow("PrecisionGlint", new Color(1f, 0.95f, 0.9f, 0f), null, 3050);
        _glint = new GameObject("Glint").transform;
        _glint.SetParent(transform, false);
        // Placed 85% of the way from the ground to the sky start.
        _glint.position = Vector3.Lerp(_at, _from, 0.85f);
        Barrage380.Piece(_glint, "H", SentryModel.Cube, _glintMat, Vector3.zero, new Vector3(1f, 0.05f, 0.01f));
        Barrage380.Piece(_glint, "V", SentryModel.Cube, _glintMat, Vector3.zero, new Vector3(0.05f, 1f, 0.01f));
        Barrage380.Piece(_glint, "Core", SentryModel.Sphere, _glintMat, Vector3.zero, Vector3.one * 0.12f);
        // Zero scale keeps the glint invisible until LockOn's glint window opens.
        _glint.localScale = Vector3.zero;

        _shell = new GameObject("Shell").transform;
        _shell.SetParent(transform, false);
        _shell.localScale = Vector3.one * ShellSize;
        Barrage380.Piece(_shell, "Body", SentryModel.Prism(12), SentryModel.Armor, new Vector3(0f, 0.9f, 0f), new Vector3(0.42f, 1.5f, 0.42f));
        Barrage380.Piece(_shell, "Band", SentryModel.Prism(12), SentryModel.Trim, new Vector3(0f, 0.35f, 0f), new Vector3(0.45f, 0.08f, 0.45f));
        Barrage380.Piece(_shell, "Band2", SentryModel.Prism(12), SentryModel.Steel, new Vector3(0f, 1.5f, 0f), new Vector3(0.45f, 0.06f, 0.45f));
        Barrage380.Piece(_shell, "Nose", SentryModel.Sphere, OrbitalPrecision.Hot, new Vector3(0f, 0.05f, 0f), new Vector3(0.4f, 0.75f, 0.4f));
        _trail = Barrage380.Piece(_shell, "Trail", SentryModel.Prism(8), OrbitalPrecision.Streak, new Vector3(0f, 12.65f, 0f), new Vector3(0.22f, Trail, 0.22f));
        _shellLight = Barrage380.PointLight(_shell, Vector3.zero, new Color(1f, 0.7f, 0.4f), 10f, 4f);

        // Turns the shell so local down follows -_up, leaving the nose at the low end. It stays
        // hidden until FireAt.
        _shell.rotation = Quaternion.FromToRotation(Vector3.down, -_up);
        _shell.position = _from;
        _shell.gameObject.SetActive(false);

        // Runs after every piece exists, including the inactive shell, so the whole hierarchy
        // shares the strike's layer.
        foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = gameObject.layer;
    }

    private void Update()
    {
        // Impact nulls _beam but also sets _hit. This check therefore only catches an instance
        // that never built its beam, or one whose beam was destroyed some other way.
        if (_beam == null && !_hit) { Destroy(gameObject); return; }

        _t += Time.deltaTime;
        if (!_hit) LockOn();
        else Blast(_t - OrbitalPrecision.ImpactAt);

        _smoke.Update(_t);
        if (_t >= Life) Destroy(gameObject);
    }

    private void LockOn()
    {
        // Smoothstep eases the ring in. For example, at _t = 0.15 the clamp gives 0.5, so r = 1.35
        // × _r.
        float u = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_t / LockSnap));
        float r = _r * Mathf.Lerp(LockFrom, 1f, u);
        OrbitalPrecision.Lay(_ring, _at, r);
        // After the ring settles, the ticks slide inward over 0.7 s, from just inside the ring to
        // 0.6 from the centre.
        OrbitalPrecision.Ticks(_ticks, _at, Mathf.Lerp(r - 0.55f, 0.6f, Mathf.Clamp01((_t - LockSnap) / 0.7f)));

        // The lock blinks with a 0.12 s period and is bright for 0.07 s of each.
        bool on = Mathf.Repeat(_t, 0.12f) < 0.07f;
        // Alpha rises over the first 0.1 s and is halved while the blink is off.
        _lockMat.color = new Color(1f, 0.16f, 0.1f, Mathf.Clamp01(_t / 0.1f) * (on ? 1f : 0.5f));
        _lamp.localScale = Vector3.one * (on ? 0.2f : 0.12f);
        _lockLight.intensity = on ? 4f : 1.5f;

        float ramp = Mathf.Clamp01(_t / OrbitalPrecision.FireAt);
        float fade = Mathf.Clamp01((_t - OrbitalPrecision.FireAt) / 0.65f);
        // Width grows quadratically from 0.07 to 0.26 by FireAt. It then thins to 40% over 0.65 s,
        // with a ±20% flicker at 40 rad/s on top.
        float width = Mathf.Lerp(0.07f, 0.26f, ramp * ramp) * (1f - 0.6f * fade) * (1f + 0.2f * Mathf.Sin(_t * 40f));
        float length = Vector3.Distance(_at, _from) + 10f;
        _beam.localScale = new Vector3(width, length, width);
        // Centres the beam so its lower end sits LockSnap above the strike point along _up, and it
        // reaches 10 units past the sky start.
        _beam.position = _at + _up * (length * 0.5f + LockSnap);
        _beamMat.color = Color.Lerp(new Color(1f, 0.2f, 0.12f, 0.45f), new Color(1f, 0.85f, 0.75f, 0.85f), ramp * (1f - fade));

        // gt runs from 0 to 1 between 0.2 s and 0.5 s. The sine makes the glint rise and fall,
        // peaking at 0.35 s.
        float gt = Mathf.Clamp01((_t - (0.5f - LockSnap)) / LockSnap);
        float ga = Mathf.Sin(Mathf.PI * gt);
        var cam = Camera.main;
        // Billboards the glint toward the main camera while it spins up to 45 degrees. If there is
        // no main camera, the last rotation is kept.
        if (cam != null) _glint.rotation = cam.transform.rotation * Quaternion.Euler(0f, 0f, 45f * gt);
        _glint.localScale = Vector3.one * 2.2f * ga;
        _glintMat.color = new Color(1f, 0.95f, 0.9f, ga);

        // The shell is revealed only once, on the first frame at or past FireAt.
        if (!_fired && _t >= OrbitalPrecision.FireAt)
        {
            _fired = true;
            _shell.gameObject.SetActive(true);
        }

        if (_fired)
        {
            float n = Mathf.Clamp01((_t - OrbitalPrecision.FireAt) / 0.65f);
            // The exponent 1.4 makes the shell accelerate. At n = 0.5 it has covered about 38% of
            // the path.
            _shell.position = Vector3.LerpUnclamped(_from, _at, Mathf.Pow(n, 1.4f));
            float len = Mathf.Lerp(5.5f, Trail, n);
            _trail.localScale = new Vector3(0.22f, len, 0.22f);
            // Recentres the trail so its near end stays 1.65 units behind the shell origin while
            // it lengthens.
            _trail.localPosition = new Vector3(0f, 1.65f + len * 0.5f, 0f);

            if (_t >= _nextPuff)
            {
                // Puffs are spaced at least 0.035 s apart. Offsets are given relative to the
                // strike point, which is this object's position.
                _nextPuff = _t + 0.035f;
                _smoke.Add(_shell.position - _at + _up * 1.8f,
                    new Vector3(Random.Range(-0.2f, 0.2f), 0.1f, Random.Range(-0.2f, 0.2f)),
                    Random.Range(0.35f, 0.55f), Random.Range(0.7f, 1f), 0.5f, new Color(0.8f, 0.78f, 0.75f));
            }
        }

        // Impact sets _hit in this same frame, so Update switches to Blast from the next frame on.
        if (_t >= OrbitalPrecision.ImpactAt) Impact();
    }

    private void Impact()
    {
        _hit = true;

        // The null checks skip pieces that are already gone.
        foreach (var t in new[] { _shell, _beacon, _beam, _glint })
            if (t != null) Destroy(t.gameObject);
        foreach (var t in _ring.Concat(_ticks))
            if (t != null) Destroy(t.gameObject);
        Destroy(_lockLight.gameObject);
        _beam = null;

        // The first shake of two. Blast adds the second 0.25 s later.
        CameraController.instance?.Shake(ShakeIntensity.Low);
        Hellbomb.GameBoom(_at, Sfx.Play("orbital_impact", 1f, 0f, 1f, "precision_impact"));

        var flip = Quaternion.FromToRotation(Vector3.up, _up);
        _spikeMat = Barrage380.Glow("PrecisionSpike", new Color(1f, 0.97f, 0.9f, 1f), null, 3050);
        // A flash column of height 12, centred six units up the firing line. Blast narrows and
        // fades it.
        _spike = Barrage380.Piece(transform, "Spike", SentryModel.Prism(8), _spikeMat, _up * 6f, new Vector3(ShellSize, 12f, ShellSize), flip);

        // The flash light's range scales with the strike radius, at three times _r.
        _flash = Barrage380.PointLight(transform, new Vector3(0f, 2f, 0f), new Color(1f, 0.95f, 0.85f), _r * 3f, 10f);

        // Both ground discs get a random spin so repeated strikes do not look identical.
        _scorchMat = Barrage380.Glow("PrecisionScorch", new Color(0.06f, 0.05f, 0.04f, 0.9f), HellpodDrop.SmokeTex, 3005);
        Barrage380.Piece(transform, "Scorch", Barrage380.Disc, _scorchMat, new Vector3(0f, 0.05f, 0f), new Vector3(_r * 0.65f, 1f, _r * 0.65f), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));

        _emberMat = Barrage380.Glow("PrecisionEmbers", new Color(1f, 0.45f, 0.1f, 0.9f), HellpodDrop.SmokeTex, 3006);
        _embers = Barrage380.Piece(transform, "Embers", Barrage380.Disc, _emberMat, new Vector3(0f, 0.07f, 0f), new Vector3(_r * 0.4f, 1f, _r * 0.4f), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));

        _waveMat = Barrage380.Glow("PrecisionWave", new Color(1f, 0.9f, 0.75f, 0.85f), null, 3050);
        _wave = Barrage380.Piece(transform, "Wave", Barrage380.Ring, _waveMat, new Vector3(0f, 0.14f, 0f), Vector3.one * 0.5f);

        _dustMat = Barrage380.Glow("PrecisionDustWave", new Color(0.6f, 0.53f, 0.45f, 0.5f), null, 3050);
        _dust = Barrage380.Piece(transform, "DustWave", Barrage380.Ring, _dustMat, new Vector3(0f, 0.11f, 0f), Vector3.one * 0.5f);

        _fireMat = Barrage380.Glow("PrecisionFire", new Color(1f, 0.55f, 0.15f, 0.85f), HellpodDrop.SmokeTex, 3050);
        // Fireball and core start at near-zero size. Blast grows them from the time since impact.
        _fire = Barrage380.Piece(transform, "Fireball", SentryModel.Sphere, _fireMat, new Vector3(0f, 0.5f, 0f), Vector3.one * 0.01f);
        _core = Barrage380.Piece(transform, "Core", SentryModel.Sphere, OrbitalPrecision.Hot, new Vector3(0f, 0.5f, 0f), Vector3.zero);

        // 14 low dust puffs spread outward in a ring. Each angle is jittered by up to 0.6 of its
        // slot.
        for (int i = 0; i < 14; i++)
        {
            float a = (i + Random.value * 0.6f) * Mathf.PI * 2f / 14f;
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            _smoke.Add(dir * 0.6f + Vector3.up * 0.25f, dir * Random.Range(4f, 5.5f) + Vector3.up * Random.Range(0.2f, 0.5f),
                Random.Range(1.4f, 2f), Random.Range(2f, 2.8f), 0.85f, new Color(0.56f, 0.5f, 0.43f));
        }

        // Six puffs thrown mostly upward, forming the darker plume.
        for (int i = 0; i < 6; i++)
        {
            float a = (i + Random.value * 0.5f) * Mathf.PI * 2f / 6f;
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            _smoke.Add(dir * 0.3f + Vector3.up * 0.6f, dir * Random.Range(1.2f, 2f) + Vector3.up * Random.Range(4f, 6f),
                Random.Range(0.8f, 1.1f), Random.Range(1f, 1.4f), 0.9f, new Color(0.36f, 0.3f, 0.24f));
        }

        // Eight dark puffs stacked 0.45 units apart into a column, each a little larger than the
        // one below.
        for (int i = 0; i < 8; i++)
            _smoke.Add(new Vector3(Random.Range(-0.5f, 0.5f), 0.6f + 0.45f * i, Random.Range(-0.5f, 0.5f)),
                new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(1.2f, 2f), Random.Range(-0.3f, 0.3f)),
                Random.Range(1.4f, 2f) + 0.1f * i, Random.Range(3f, 4.2f), 0.8f, new Color(0.22f, 0.2f, 0.19f));

        var rubble = new GameObject("Rubble").transform;
        rubble.SetParent(transform, false);
        // 12 rocks: every third one is a hexagonal prism, and the materials alternate between even
        // and odd indices.
        for (int i = 0; i < 12; i++)
        {
            float a = Random.value * Mathf.PI * 2f, d = Random.Range(0.1f, 0.7f);
            Barrage380.Piece(rubble, "Rock" + i, i % 3 == 0 ? SentryModel.Prism(6) : SentryModel.Cube,
                i % 2 == 0 ? SentryModel.Dark : SentryModel.Armor,
                new Vector3(Mathf.Cos(a) * d, 0.2f, Mathf.Sin(a) * d), Vector3.one * Random.Range(0.14f, 0.34f), Random.rotation);
        }
        // The rubble group is only input for Scrap.Scatter and is destroyed right after the call.
        Scrap.Scatter(rubble, _at, _at.y, 1.6f);
        Destroy(rubble.gameObject);
    }

    private void Blast(float since)
    {
        // The second camera shake fires once, 0.25 s after impact.
        if (!_secondShake && since >= 0.25f)
        {
            _secondShake = true;
            CameraController.instance?.Shake(ShakeIntensity.Low);
        }

        // Over 0.22 s the spike shrinks to a 0.05 core and fades, then it is hidden.
        float vt = Mathf.Clamp01(since / 0.22f);
        _spike.gameObject.SetActive(vt < 1f);
        _spike.localScale = new Vector3(ShellSize * (1f - vt) + 0.05f, 12f, ShellSize * (1f - vt) + 0.05f);
        _spikeMat.color = new Color(1f, 0.97f, 0.9f, 1f - vt);

        float ft = Mathf.Clamp01(since / 0.16f), grow = Mathf.Clamp01((since - 0.16f) / 0.8f);
        // The fireball radius rises with a square root to 0.8 × _r within 0.16 s. Over the next
        // 0.8 s it halves while rising 2.4 units and fading. For example, _r = 1.5 peaks at 1.2.
        float fr = _r * 0.8f * Mathf.Sqrt(ft) * (1f - 0.5f * grow);
        _fire.localScale = Vector3.one * Mathf.Max(0.01f, fr);
        _fire.localPosition = new Vector3(0f, 0.5f + 2.4f * grow, 0f);
        _fireMat.color = new Color(1f, Mathf.Lerp(0.6f, 0.35f, grow), 0.15f, 0.85f * (1f - grow));
        _fire.gameObject.SetActive(grow < 1f);
        // The core is 60% of the fireball's size and shrinks to nothing by 0.3 s.
        _core.localScale = Vector3.one * Mathf.Max(0f, fr * 0.6f * (1f - Mathf.Clamp01(since / 0.3f)));
        _core.localPosition = _fire.localPosition;
        _core.gameObject.SetActive(since < 0.3f);

        float wt = Mathf.Clamp01(since / 0.35f);
        // The bright shock ring expands to 0.5 + 1.25 × _r and fades out over 0.35 s.
        _wave.localScale = new Vector3(0.5f + _r * 1.25f * wt, 1f, 0.5f + _r * 1.25f * wt);
        _waveMat.color = new Color(1f, 0.9f, 0.75f, 0.85f * (1f - wt));
        _wave.gameObject.SetActive(wt < 1f);

        float ut = Mathf.Clamp01(since / 1.1f);
        // The dust ring is slower, spreading to 0.5 + 1.1 × _r over 1.1 s.
        _dust.localScale = new Vector3(0.5f + _r * 1.1f * ut, 1f, 0.5f + _r * 1.1f * ut);
        _dustMat.color = new Color(0.6f, 0.53f, 0.45f, 0.5f * (1f - ut));
        _dust.gameObject.SetActive(ut < 1f);

        float pt = Mathf.Clamp01(since / 0.3f);
        _flash.color = Color.Lerp(new Color(1f, 0.95f, 0.85f), new Color(1f, 0.5f, 0.2f), pt);
        // The flash drops from intensity 10 to 3 while turning orange over 0.3 s, then reaches
        // zero by 1.8 s.
        _flash.intensity = Mathf.Lerp(10f, 3f, pt) * (1f - Mathf.Clamp01((since - 0.3f) / 1.5f));
        _flash.enabled = _flash.intensity > 0.01f;

        // Embers fade linearly and are hidden at 3.5 s.
        _emberMat.color = new Color(1f, 0.45f, 0.1f, 0.9f * (1f - Mathf.Clamp01(since / 3.5f)));
        _embers.gameObject.SetActive(since < 3.5f);

        // Uses the total _t, not since, so the fade is tied to Life.
        _scorchMat.color = new Color(0.06f, 0.05f, 0.04f, 0.9f * Mathf.Clamp01((Life - _t) / ScorchFade));
    }

    /// <summary>
    /// The null check covers the blast materials, which exist only if Impact ran before
    /// destruction.
    /// </summary>
    private void OnDestroy()
    {
        _smoke?.Clear();
        foreach (var m in new[] { _lockMat, _beamMat, _glintMat, _spikeMat, _fireMat, _waveMat, _dustMat, _emberMat, _scorchMat })
            if (m != null) Destroy(m);
    }
}
