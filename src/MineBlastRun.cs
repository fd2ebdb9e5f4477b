using UnityEngine;

namespace HelldiverTree;

internal enum MineKind { AntiPersonnel, Incendiary, Gas }

/// <summary>
/// A mine going off where it lay: it takes the spent mine on its hex, then plays its kind's blast. The
/// anti-personnel mine flashes and throws shrapnel and dust; the incendiary one throws burning gel that
/// sticks and burns where it lands; the gas one pops and leaves a green cloud. Then it removes itself.
/// </summary>
internal class MineBlastRun : MonoBehaviour
{
    private static readonly Color Shrapnel = new(1f, 0.8f, 0.45f);
    private static readonly Color Fire = new(1f, 0.48f, 0.12f);
    private static readonly Color Casing = new(0.15f, 0.16f, 0.1f);

    private MineKind _kind;
    private Vector3 _at;
    private Color _color;
    private float _r, _t, _life, _nextPuff;
    private Transform _flash, _wave;
    private Material _flashMat, _waveMat;
    private Light _light;
    private Flecks _flecks;
    private Puffs _smoke;

    internal void Init(MineKind kind, Vector3 at, int radius, int layer)
    {
        _kind = kind;
        gameObject.layer = layer;
        // The spent mine on this hex is taken, so it goes off here and no other blast claims it.
        var marker = Mines.Claim(kind, at, 0.8f, true);
        _at = marker != null ? marker.At : Mines.OnGround(at);
        // A round still on its way to this mine is dropped: it never lands now.
        var shell = marker != null ? marker.PendingShell : null;
        if (shell != null) shell.Drop();
        transform.position = _at;
        // Hex radius to world units: a radius of 1 gives (1 + 0.5) * 1.47 = 2.2.
        _r = (radius + 0.5f) * Barrage380.HexWidth;
        _life = kind == MineKind.Gas ? 6f : kind == MineKind.Incendiary ? 4.5f : 2.5f;
        _color = kind == MineKind.Gas ? GasStrike.Gas : kind == MineKind.Incendiary ? Fire : Shrapnel;
        _flecks = new Flecks(transform);
        _smoke = new Puffs(transform);
        Blast(marker != null && marker.Shown);
    }

    private void Blast(bool shown)
    {
        Sfx.Play(_kind switch
        {
            MineKind.Gas => "mine_blast_gas",
            MineKind.Incendiary => "mine_blast_fire",
            _ => "mine_blast_ap",
        });
        CameraController.instance?.Shake(ShakeIntensity.Low);

        _flashMat = Barrage380.Glow("MineFlash", _color);
        _flash = Barrage380.Piece(transform, "Flash", SentryModel.Sphere, _flashMat, new Vector3(0f, 0.3f, 0f), Vector3.one * 0.1f);
        _light = Barrage380.PointLight(transform, new Vector3(0f, 0.8f, 0f), _color, _r * 2f, _kind == MineKind.Gas ? 2f : 6f);

        // A mine that was showing is torn apart: its casing flies.
        if (shown)
            for (int i = 0; i < 5; i++)
                _flecks.Add(_at + Vector3.up * 0.1f, Random.insideUnitSphere * 2f + Vector3.up * Random.Range(3f, 5f), 1.2f, 0.06f, Casing);

        switch (_kind)
        {
            case MineKind.AntiPersonnel:
                // A ground wave, shrapnel flying flat and fast, a ring of dust and a little dark smoke.
                _waveMat = Barrage380.Glow("MineWave", new Color(1f, 0.85f, 0.65f, 0.7f));
                _wave = Barrage380.Piece(transform, "Wave", Barrage380.Ring, _waveMat, new Vector3(0f, 0.1f, 0f), Vector3.one * 0.3f);
                for (int i = 0; i < 28; i++)
                {
                    var d = Heading(Random.value * Mathf.PI * 2f);
                    _flecks.Add(_at + Vector3.up * 0.25f, (d + Vector3.up * Random.Range(0.1f, 0.6f)) * _r * Random.Range(2.5f, 4f),
                        Random.Range(0.35f, 0.7f), 0.03f, Shrapnel);
                }
                Ring(8, 0.6f, 0.8f, TurretShots.Dust);
                for (int i = 0; i < 3; i++)
                    _smoke.Add(new Vector3(Random.Range(-0.3f, 0.3f), 0.4f + 0.4f * i, Random.Range(-0.3f, 0.3f)),
                        new Vector3(0f, 1f, 0f), 0.8f, 1.8f, 0.7f, new Color(0.22f, 0.2f, 0.19f));
                break;
            case MineKind.Incendiary:
                // Burning gel thrown up and out, sticking where it lands; a burst of fire at the mine.
                for (int i = 0; i < 18; i++)
                {
                    var d = Heading(Random.value * Mathf.PI * 2f);
                    _flecks.Add(_at + Vector3.up * 0.2f, d * _r * Random.Range(0.4f, 1.1f) + Vector3.up * Random.Range(2f, 4f),
                        Random.Range(2.5f, 3.5f), 0.07f, Fire, true);
                }
                for (int i = 0; i < 8; i++)
                    _smoke.Add(new Vector3(0f, 0.3f, 0f), Random.insideUnitSphere * 1.5f + Vector3.up, 0.7f, 0.6f, 0.9f, Fire);
                break;
            default:
                // The gas bursts out over the blast and hangs there.
                Ring(10, _r * 0.4f, _r * 0.45f, GasStrike.Gas);
                break;
        }
    }

    private static Vector3 Heading(float a) => new(Mathf.Cos(a), 0f, Mathf.Sin(a));

    /// <summary>A ring of puffs thrown out along the ground from the mine.</summary>
    private void Ring(int n, float size, float speed, Color color)
    {
        for (int i = 0; i < n; i++)
        {
            var d = Heading((i + Random.value * 0.6f) * Mathf.PI * 2f / n);
            _smoke.Add(d * 0.3f + Vector3.up * 0.2f, d * speed * Random.Range(2f, 3f) + Vector3.up * 0.3f,
                size * Random.Range(0.8f, 1.2f), Random.Range(1.5f, 2.2f), _kind == MineKind.Gas ? 0.5f : 0.8f, color);
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        _t += dt;

        // The flash swells and is gone in a quarter second; the wave runs out to the blast's edge.
        float k = Mathf.Clamp01(_t / 0.25f);
        _flash.localScale = Vector3.one * _r * (_kind == MineKind.Gas ? 0.3f : 0.45f) * Mathf.Sqrt(k);
        _flashMat.color = new Color(_color.r, _color.g, _color.b, 0.9f * (1f - k));
        _flash.gameObject.SetActive(k < 1f);
        if (_wave != null)
        {
            float w = Mathf.Clamp01(_t / 0.35f);
            _wave.localScale = new Vector3(_r * w, 1f, _r * w);
            _waveMat.color = new Color(1f, 0.85f, 0.65f, 0.7f * (1f - w));
            _wave.gameObject.SetActive(w < 1f);
        }
        _light.intensity = Mathf.MoveTowards(_light.intensity, 0f, dt * (_kind == MineKind.Gas ? 4f : 20f));

        if (_t >= _nextPuff && _t < _life - 2f)
        {
            if (_kind == MineKind.Incendiary && _flecks.Landed.Count > 0)
            {
                // Small fires lick up where the gel landed, under a thin smoke.
                _nextPuff = _t + 0.05f;
                var p = _flecks.Landed[Random.Range(0, _flecks.Landed.Count)] - transform.position;
                _smoke.Add(p, new Vector3(0f, 0.8f, 0f), Random.Range(0.2f, 0.35f), 0.5f, 0.85f, Fire);
                if (Random.value < 0.2f) _smoke.Add(p + Vector3.up * 0.4f, new Vector3(0f, 0.6f, 0f), 0.4f, 1.5f, 0.35f, TurretShots.Smoke);
            }
            else if (_kind == MineKind.Gas)
            {
                // The cloud keeps billowing within the blast.
                _nextPuff = _t + 0.15f;
                var p = Heading(Random.value * Mathf.PI * 2f) * _r * Random.Range(0f, 0.8f) + Vector3.up * 0.3f;
                _smoke.Add(p, new Vector3(Random.Range(-0.2f, 0.2f), 0.15f, Random.Range(-0.2f, 0.2f)), _r * 0.5f, 2f, 0.45f,
                    Color.Lerp(GasStrike.Olive, GasStrike.Gas, Random.value));
            }
        }

        _flecks.Update(dt);
        _smoke.Update(_t);
        if (_t >= _life) Destroy(gameObject);
    }

    private void OnDestroy()
    {
        _flecks?.Clear();
        _smoke?.Clear();
        if (_flashMat != null) Destroy(_flashMat);
        if (_waveMat != null) Destroy(_waveMat);
    }
}
