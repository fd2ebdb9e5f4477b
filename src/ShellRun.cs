using System.Linq;
using UnityEngine;

namespace HelldiverTree;

/*
 * The ground-bombardment strike: a pulsing reticle first, a shell falling onto it from above, and then a
 * fireball, a shock wave, a scorch mark, smoke and thrown rubble.
 */
class ShellRun : MonoBehaviour
{
    internal sealed class Caliber
    {
        public float ImpactAt, Size, Trail, Life, Flash, Throw;
        public int Reticle, Dust, Column, Rocks;
        public ShakeIntensity Shake;
    }

    /// <summary>The heavy shell, and the light one: smaller, quicker and with less smoke and rubble.</summary>
    static readonly Caliber Heavy = new()
    {
        ImpactAt = 1.1f, Size = 1.0f, Trail = 18f, Life = 9f, Flash = 10f, Throw = 1.4f,
        Reticle = 24, Dust = 16, Column = 10, Rocks = 12, Shake = ShakeIntensity.Large,
    };
    static readonly Caliber Small = new()
    {
        ImpactAt = 0.7f, Size = 0.55f, Trail = 14f, Life = 6f, Flash = 6f, Throw = 1.0f,
        Reticle = 14, Dust = 8, Column = 4, Rocks = 5, Shake = ShakeIntensity.Medium,
    };

    /// <summary>
    /// true picks the light shell.
    /// </summary>
    internal static Caliber Spec(bool light) => light ? Small : Heavy;

    const float Drop = 32f;         // the farthest the shell starts from the impact
    const float ScorchFade = 2.5f;

    Caliber _c;
    Vector3 _at, _from;
    float _blast, _t;
    bool _hit;
    Transform _shell, _trail, _reticle, _core, _fireball, _wave, _scorch;
    Transform[] _reticleDashes;
    Light _shellLight, _flash;
    Material _reticleMat, _fireMat, _waveMat, _scorchMat;
    Puffs _smoke;

    internal void Begin(Vector3 at, int blastRadius, bool light, int layer)
    {
        _c = Spec(light);
        _at = at;
        // Hex radius to world units: a radius of 2 gives (2 + 0.5) * 1.47 = 3.675.
        _blast = (blastRadius + 0.5f) * Barrage380.HexWidth;
        gameObject.layer = layer;
        transform.position = at;
        _from = StartPoint(at);
        _smoke = new Puffs(transform);
        Build();
        // The falling whistle ends on the impact, which the shell then makes itself.
        Sfx.EndAt("orbital_whistle", _c.ImpactAt, light ? 0.6f : 1f, light ? 1.15f : 1f);
    }

    /// <summary>
    /// The start point: along the camera's up, turned by a random lean about its forward axis. Without a
    /// camera the shell starts Drop straight above the impact; with the impact behind the camera or well
    /// off the screen, Drop along the lean. Otherwise the shell starts just beyond the top of the view,
    /// no nearer than 3 and no farther than Drop.
    /// </summary>
    internal static Vector3 StartPoint(Vector3 at, float lean = 12f)
    {
        var cam = Camera.main;
        if (!cam) return at + Vector3.up * Drop;
        var along = Quaternion.AngleAxis(UnityEngine.Random.Range(-lean, lean), cam.transform.forward) * cam.transform.up;
        var depth = Vector3.Dot(at - cam.transform.position, cam.transform.forward);
        var viewY = cam.WorldToViewportPoint(at).y;
        // Behind or nearly level with the camera the perspective depth is meaningless, and far off
        // screen the distance to the top edge would be huge, so both use the fixed Drop.
        if (depth <= 0.1f || viewY < -0.5f || viewY > 1.5f) return at + along * Drop;
        var halfHeight = cam.orthographic ? cam.orthographicSize : depth * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // The gap from the impact to 8% above the top of the view, in world units: at viewY 0.5
        // with halfHeight 10, (1.08 - 0.5) * 2 * 10 = 11.6.
        var toScreen = Mathf.Clamp((1.08f - viewY) * 2f * halfHeight, 3f, Drop);
        return at + along * toScreen;
    }

    void Build()
    {
        _reticle = new GameObject("Reticle").transform;
        _reticle.SetParent(transform, false);
        _reticle.localPosition = new Vector3(0, 0.07f, 0);
        _reticleMat = Barrage380.Glow("Reticle", new Color(1f, 0.15f, 0.08f, 0f), null, 3050);
        _reticleDashes = new Transform[_c.Reticle];
        for (int i = 0; i < _reticleDashes.Length; i++)
        {
            // The reticle is a ring of dashes, not a disc.
            var a = i * Mathf.PI * 2f / _reticleDashes.Length;
            _reticleDashes[i] = Barrage380.Piece(_reticle, "Dash" + i, SentryModel.Cube, _reticleMat,
                new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)), new Vector3(0.12f, 0.03f, 0.5f),
                Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f));
        }
        Barrage380.Piece(_reticle, "Dot", Barrage380.Disc, _reticleMat, Vector3.zero, new Vector3(0.3f, 1f, 0.3f));

        _shell = new GameObject("Shell").transform;
        _shell.SetParent(transform, false);
        _shell.localScale = Vector3.one * _c.Size;
        // The shell is built here from primitives, scaled to the caliber.
        Barrage380.Piece(_shell, "Body", SentryModel.Prism(12), SentryModel.Armor, new Vector3(0, 0.9f, 0), new Vector3(0.42f, 1.5f, 0.42f));
        Barrage380.Piece(_shell, "Band", SentryModel.Prism(12), SentryModel.Trim, new Vector3(0, 0.35f, 0), new Vector3(0.45f, 0.08f, 0.45f));
        Barrage380.Piece(_shell, "Band2", SentryModel.Prism(12), SentryModel.Steel, new Vector3(0, 1.5f, 0), new Vector3(0.45f, 0.06f, 0.45f));
        Barrage380.Piece(_shell, "Nose", SentryModel.Sphere, Hot, new Vector3(0, 0.05f, 0), new Vector3(0.4f, 0.75f, 0.4f));
        // The trail is the one read of height, so it is tall and over-bright on purpose.
        _trail = Barrage380.Piece(_shell, "Trail", SentryModel.Prism(8), Streak, new Vector3(0, 1.65f + _c.Trail * 0.5f, 0), new Vector3(0.2f, _c.Trail, 0.2f));
        _shellLight = Barrage380.PointLight(_shell, Vector3.zero, new Color(1f, 0.6f, 0.3f), 9f * _c.Size, 4f);

        // Points the shell's down axis at the target so the nose leads and the trail, built above,
        // stays behind.
        _shell.rotation = Quaternion.FromToRotation(Vector3.down, (_at - _from).normalized);
        _shell.position = _from;
        // Every child gets the caller's layer so the whole run is seen by the same cameras and
        // culling.
        foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = gameObject.layer;
    }

    static Material _streakMat;
    static Material Streak => _streakMat ??= SentryModel.Mat("380Streak",
        new Color(1f, 0.6f, 0.3f), 0f, 0f, new Color(1f, 0.55f, 0.2f) * 1.6f);
    /// <summary>The white-hot material of the shell's nose and the blast's core.</summary>
    static Material _hotMat;
    static Material Hot => _hotMat ??= SentryModel.Mat("380Hot",
        new Color(1f, 0.9f, 0.7f), 0f, 0f, new Color(1f, 0.75f, 0.4f) * 4f);

    void Update()
    {
        _t += Time.deltaTime;
        if (!_hit)
        {
            var falling01 = Mathf.Clamp01(_t / _c.ImpactAt);
            // A power of 1.25 keeps the end at 1, so the shell is exactly on the impact when
            // falling01 reaches 1.
            _shell.position = Vector3.LerpUnclamped(_from, _at, Mathf.Pow(falling01, 1.25f)); // easing in: an artillery fall, not a constant drift
            // The trail stretches as the speed builds, from a blob to a full span, and follows the shell down.
            var len = Mathf.Lerp(_c.Trail * 0.22f, _c.Trail, falling01);
            _trail.localScale = new Vector3(0.2f, len, 0.2f);
            _trail.localPosition = new Vector3(0, 1.65f + len * 0.5f, 0);
            // The reticle contracts before the shell lands...
            var contract = 1.35f - 0.35f * falling01;
            for (int i = 0; i < _reticleDashes.Length; i++)
            {
                var a = i * Mathf.PI * 2f / _reticleDashes.Length;
                // Dashes are placed in world space each frame so each can follow the ground
                // height; the ring starts 1.35 times the blast radius wide and closes to it.
                var p = _at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * _blast * contract;
                _reticleDashes[i].position = new Vector3(p.x, Barrage380.GroundY(p, _at.y) + 0.07f, p.z); // on the slope it sits over
            }
            // ...and pulses until it does.
            var pulse = Mathf.Repeat(_t, 0.16f) < 0.1f;
            // The alpha also fades in over the first 0.15 seconds so the reticle does not pop in.
            _reticleMat.color = new Color(1f, 0.15f, 0.08f, Mathf.Clamp01(_t / 0.15f) * (pulse ? 0.95f : 0.45f));
            if (_t >= _c.ImpactAt) Impact();
        }
        else
        {
            var since = _t - _c.ImpactAt;
            var boom01 = Mathf.Clamp01(since / 0.18f);
            var cool = Mathf.Clamp01((since - 0.18f) / 0.7f);
            // The square root makes the fireball jump out fast over 0.18 seconds, then it shrinks
            // to half while it rises over the next 0.7.
            var blast = _blast * 0.75f * Mathf.Sqrt(boom01) * (1f - 0.5f * cool);
            _fireball.localScale = Vector3.one * Mathf.Max(0.01f, blast);
            _fireball.localPosition = new Vector3(0, 0.4f + 2.2f * cool, 0);
            _fireMat.color = new Color(1f, 0.5f, 0.15f, 0.75f * (1f - cool));
            _core.localScale = Vector3.one * Mathf.Max(0f, blast * 0.55f * (1f - Mathf.Clamp01(since / 0.35f)));
            _core.localPosition = _fireball.localPosition;
            var waveT = Mathf.Clamp01(since / 0.4f);
            _wave.localScale = new Vector3(0.5f + _blast * 1.15f * waveT, 1f, 0.5f + _blast * 1.15f * waveT);
            _waveMat.color = new Color(1f, 0.85f, 0.65f, 0.7f * (1f - waveT));
            _wave.gameObject.SetActive(waveT < 1f);
            _flash.intensity = Mathf.MoveTowards(_flash.intensity, 0f, Time.deltaTime * 16f);
            // The scorch holds full and fades out over the last ScorchFade seconds before Life;
            // with the heavy shell's Life of 9 it starts fading at 6.5.
            var fade = Mathf.Clamp01((_c.Life - _t) / ScorchFade);
            _scorchMat.color = new Color(0.05f, 0.04f, 0.035f, 0.8f * fade);
        }
        _smoke.Update(_t);
        // Life runs from the call, not from the impact, so it must stay above ImpactAt or the
        // shell never lands.
        if (_t >= _c.Life) Destroy(gameObject);
    }

    void Impact()
    {
        _hit = true;
        // The shell and reticle are destroyed here, so the falling branch must not run again; _hit
        // guarantees that.
        Destroy(_shell.gameObject);
        Destroy(_reticle.gameObject);
        Destroy(_reticleMat);
        CameraController.instance?.Shake(_c.Shake);
        // Reference comparison against the shared light spec, which works because Spec hands out
        // the same two instances.
        var small = _c == Small;
        Hellbomb.GameBoom(_at, Sfx.Play("orbital_impact", small ? 0.65f : 1f, 0f, small ? 1.15f : 1f));
        _flash = Barrage380.PointLight(transform, new Vector3(0, 1.5f, 0), new Color(1f, 0.7f, 0.4f), _blast * 2.2f, _c.Flash);
        _fireMat = Barrage380.Glow("Fireball", new Color(1f, 0.5f, 0.15f, 0.75f), HellpodDrop.SmokeTex, 3050);
        _fireball = Barrage380.Piece(transform, "Fireball", SentryModel.Sphere, _fireMat, new Vector3(0, 0.4f, 0), Vector3.one * 0.01f);
        _core = Barrage380.Piece(transform, "Core", SentryModel.Sphere, Hot, new Vector3(0, 0.4f, 0), Vector3.zero);
        _waveMat = Barrage380.Glow("Wave", new Color(1f, 0.85f, 0.65f, 0.7f), null, 3050);
        _wave = Barrage380.Piece(transform, "Wave", Barrage380.Ring, _waveMat, new Vector3(0, 0.12f, 0), Vector3.one * 0.5f);
        _scorchMat = Barrage380.Glow("Scorch", new Color(0.05f, 0.04f, 0.035f, 0.8f), HellpodDrop.SmokeTex, 3005);
        _scorch = Barrage380.Piece(transform, "Scorch", Barrage380.Disc, _scorchMat, new Vector3(0, 0.04f, 0), new Vector3(_blast * 0.55f, 1f, _blast * 0.55f), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));

        var scale = Mathf.Sqrt(_c.Size);
        for (int i = 0; i < _c.Dust; i++)
        {
            // Spaced evenly round the circle with a random jitter of up to 0.6 of a slot so the
            // ring of dust is not regular.
            var a = (i + UnityEngine.Random.value * 0.6f) * Mathf.PI * 2f / _c.Dust;
            var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            _smoke.Add(dir * 0.6f + Vector3.up * 0.25f, (dir * UnityEngine.Random.Range(3f, 4.5f) + Vector3.up * UnityEngine.Random.Range(0.2f, 0.5f)) * scale, UnityEngine.Random.Range(1.4f, 2.0f) * scale, UnityEngine.Random.Range(1.8f, 2.6f) * scale, 0.85f, new Color(0.55f, 0.5f, 0.44f));
        }
        for (int i = 0; i < _c.Column; i++)
            _smoke.Add(new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), 0.6f + 0.45f * i, UnityEngine.Random.Range(-0.6f, 0.6f)) * scale, new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(1.2f, 2.2f), UnityEngine.Random.Range(-0.3f, 0.3f)) * scale, (UnityEngine.Random.Range(1.4f, 2.1f) + 0.12f * i) * scale, UnityEngine.Random.Range(3f, 4.2f) * scale, 0.8f, new Color(0.22f, 0.2f, 0.19f));

        // The debris: dark rocks thrown up in the cloud, so the run does not end in one spotless puff.
        var rubble = new GameObject("Rubble").transform;
        rubble.SetParent(transform, false);
        for (int i = 0; i < _c.Rocks; i++)
        {
            var a = UnityEngine.Random.value * Mathf.PI * 2f;
            var r = UnityEngine.Random.Range(0.1f, 0.6f);
            Barrage380.Piece(rubble, "Rock" + i, i % 3 == 0 ? SentryModel.Prism(6) : SentryModel.Cube, 
                i % 2 == 0 ? SentryModel.Dark : SentryModel.Armor, new Vector3(Mathf.Cos(a) * r, 0.2f, Mathf.Sin(a) * r),
                Vector3.one * UnityEngine.Random.Range(0.12f, 0.32f) * scale, UnityEngine.Random.rotation);
        }
        Scrap.Scatter(rubble, _at, _at.y, _c.Throw);
        // Scatter is given the rocks and the container is then destroyed, so any rocks that
        // outlast the run must have been taken out of it.
        Destroy(rubble.gameObject);
    }

    void OnDestroy()
    {
        _smoke?.Clear();
        // These materials are built per run and destroyed here; Streak and Hot are shared across
        // runs and left alone.
        foreach (var m in new[] { _reticleMat, _fireMat, _waveMat, _scorchMat })
            if (m != null) Destroy(m);
    }
}
