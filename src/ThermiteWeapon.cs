/*
 * A thermite detonation is turned into a one-off visual blast. ThermiteDetonation waits for the
 * first LateUpdate after it is enabled, then spawns a separate ThermiteBlast object with its
 * position, radius and layer. Begin places the blast on the ground, builds fireball, shockwave
 * ring, ground flash, scorch disc and light, seeds slag, sparks and smoke, then plays the sound
 * and camera shake. Update drives every piece from the elapsed time _t and destroys the blast at
 * Life seconds or when BattleLeft. OnDestroy clears the particle sets and destroys the four
 * materials.
 */
using UnityEngine;

namespace HelldiverTree;

// Thermite grenade: a white-hot blast that throws sparks and molten slag
// and leaves a scorch on the ground.

internal class ThermiteDetonation : MonoBehaviour
{
    /// <summary>
    /// Begin turns this into world size: a radius of 2 gives a blast of 2.5 hex widths.
    /// </summary>
    public int Radius = 2;

    private bool _pending;

    private void OnEnable()
    {
        // Set on every enable, so an object that is enabled again fires another blast.
        _pending = true;
    }

    private void LateUpdate()
    {
        if (!_pending)
        {
            return;
        }
        // Cleared before spawning so each enable makes exactly one blast.
        _pending = false;
        // The blast gets its own unparented GameObject, so it plays on even if this object is
        // disabled or destroyed.
        new GameObject("HD_ThermiteBlast").AddComponent<ThermiteBlast>().Begin(transform.position, Radius,
            gameObject.layer);
    }
}

/// <summary>The blast's look: fireball, shockwave, ground flash, scorch, sparks, slag and smoke.</summary>
internal class ThermiteBlast : EagleRun
{
    /// <summary>
    /// Total seconds the blast lives; the scorch fades out over the last 2 of them.
    /// </summary>
    private const float Life = 8f;
    private const int Blobs = 30;
    private const int SparkCount = 70;
    private const int PuffCount = 10;

    private Vector3 _at, _core;
    private float _blast, _t;
    private Transform _ball, _wave, _flash, _scorch;
    private Material _ballMat, _waveMat, _flashMat, _scorchMat;
    private Light _light;
    private Sparks _sparks;
    private Slag _slag;
    private Puffs _smoke;

    internal override void Begin(Vector3 at, int radius, int layer)
    {
        gameObject.layer = layer;
        _blast = (radius + 0.5f) * Barrage380.HexWidth;
        _at = new Vector3(at.x, Barrage380.GroundY(at, at.y), at.z);
        // When Detonating gives no point, the core sits 1 unit above the ground point.
        _core = Thermite.Detonating(at, 2.5f) ?? _at + Vector3.up;
        transform.position = _at;
        _sparks = new Sparks(transform);
        _slag = new Slag(transform);
        _smoke = new Puffs(transform);

        // The flash: white at the core, going orange as it cools
        _ballMat = Barrage380.Glow("ThermiteBall", Thermite.WhiteHot, HellpodDrop.SmokeTex, 3064);
        // Pieces are placed by offsets from _at, where this transform sits; the ball starts almost
        // invisible and Update grows it.
        _ball = Barrage380.Piece(transform, "Ball", SentryModel.Sphere, _ballMat, _core - _at, Vector3.one * 0.01f);
        _waveMat = Barrage380.Glow("ThermiteWave", Thermite.Orange, null, 3050);
        _wave = Barrage380.Piece(transform, "Wave", Barrage380.Ring, _waveMat, new Vector3(0f, 0.1f, 0f),
            Vector3.one * 0.3f);
        _flashMat = Barrage380.Glow("ThermiteFlash", Thermite.Yellow, HellpodDrop.SmokeTex, 3052);
        _flash = Barrage380.Piece(transform, "GroundFlash", Barrage380.Disc, _flashMat,
            new Vector3(0f, 0.06f, 0f), new Vector3(_blast, 1f, _blast));
        // The scorch starts fully transparent and Update fades it in.
        _scorchMat = Barrage380.Glow("ThermiteScorch", new Color(0.05f, 0.04f, 0.035f, 0f), HellpodDrop.SmokeTex, 3004);
        _scorch = Barrage380.Piece(transform, "Scorch", Barrage380.Disc, _scorchMat,
            new Vector3(0f, 0.04f, 0f), Vector3.one * _blast * 0.55f);
        _light = Barrage380.PointLight(transform, _core - _at + (Vector3.up * 0.3f), Thermite.WhiteHot, _blast * 2.2f, 9f);

        // Slag thrown out from the core
        for (int i = 0; i < Blobs; i++)
        {
            float a = Random.value * Mathf.PI * 2f;
            float speed = Random.Range(1.2f, 4.2f);
            // Slag flies out in a random direction at 1.2 to 4.2 across and 2.5 to 5.5 upward.
            var vel = new Vector3(Mathf.Cos(a) * speed, Random.Range(2.5f, 5.5f), Mathf.Sin(a) * speed);
            _slag.Add(_core + (Random.insideUnitSphere * 0.15f), vel,
                Random.Range(0.07f, 0.16f), Random.Range(3.5f, 5.5f));
        }

        for (int i = 0; i < SparkCount; i++)
        {
            // Adding half of up before normalising tilts the sparks upward, at speeds of 3 to 8.
            var vel = (Random.onUnitSphere + (Vector3.up * 0.5f)).normalized * Random.Range(3f, 8f);
            _sparks.Add(_core, vel, Random.Range(0.4f, 1f), Random.Range(0.03f, 0.05f));
        }

        // A few quick molten puffs first, then the slow dirty column
        for (int i = 0; i < PuffCount; i++)
        {
            bool burst = i < 4;
            _smoke.Add(_core - _at + (Random.insideUnitSphere * 0.4f),
                new Vector3(Random.Range(-0.8f, 0.8f), Random.Range(0.8f, 1.6f), Random.Range(-0.8f, 0.8f)),
                burst ? Random.Range(1f, 1.4f) : Random.Range(1.2f, 1.8f),
                burst ? Random.Range(0.6f, 0.9f) : Random.Range(2.5f, 3.5f),
                burst ? 0.8f : 0.5f, burst ? Thermite.Orange : Thermite.Smoke);
        }

        Hellbomb.GameBoom(_at, Sfx.Play("thermite_blast"));
        CameraController.instance?.Shake(ShakeIntensity.Medium);
    }

    private void Update()
    {
        if (BattleLeft)
        {
            Destroy(gameObject);
            return;
        }
        float dt = Time.deltaTime;
        _t += dt;

        // The flash: a flicker at the very face, then the cooling fireball.
        float pop = Mathf.Clamp01(_t / 0.07f) * (1f - Mathf.Clamp01((_t - 0.07f) / 0.45f));
        // pop climbs from 0 to 1 in 0.07 s and falls back to 0 by 0.52 s; at 0.3 s it is about
        // 0.49, giving a scale near 0.93. The 0.01 floor keeps the scale from reaching zero.
        _ball.localScale = Vector3.one * Mathf.Max(0.01f, 1.9f * pop);
        var c = Color.Lerp(Thermite.Orange, Thermite.WhiteHot, pop);
        c.a = 0.95f * pop;
        _ballMat.color = c;
        _ball.gameObject.SetActive(pop > 0f);
        // Intensity drops 10 per second, so a light at 9 goes dark in 0.9 s, its colour cooling
        // toward orange as it fades.
        _light.intensity = Mathf.MoveTowards(_light.intensity, 0f, dt * 10f);
        _light.color = Color.Lerp(Thermite.Orange, Thermite.WhiteHot, _light.intensity / 9f);

        // The shockwave ring bursts out and thins away
        float wave = Mathf.Clamp01(_t / 0.4f);
        // The ring widens from 0.3 to 0.3 plus the blast width over 0.4 s as its alpha falls from
        // 0.8 to 0, then it is hidden.
        _wave.localScale = new Vector3(0.3f + (_blast * wave), 1f, 0.3f + (_blast * wave));
        _waveMat.color = new Color(Thermite.Orange.r, Thermite.Orange.g, Thermite.Orange.b, 0.8f * (1f - wave));
        _wave.gameObject.SetActive(wave < 1f);

        float flare = 1f - Mathf.Clamp01(_t / 0.6f);
        // Squaring flare makes the flash fade fast at first and slowly near its end at 0.6 s.
        _flashMat.color = new Color(Thermite.Yellow.r, Thermite.Yellow.g, Thermite.Yellow.b, 0.45f * flare * flare);
        _flash.gameObject.SetActive(flare > 0f);
        // Alpha rises to 0.6 over 0.4 s and falls over the last 2 s: at 7 s it is 0.3.
        _scorchMat.color = new Color(0.05f, 0.04f, 0.035f,
            0.6f * Mathf.Clamp01(_t / 0.4f) * Mathf.Clamp01((Life - _t) / 2f));

        _sparks.Update(dt);
        _slag.Update(dt);
        // Smoke is driven by elapsed time, while sparks and slag step by the frame time.
        _smoke.Update(_t);

        if (_t >= Life)
        {
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        // Null checks cover a blast destroyed before Begin filled these fields.
        _sparks?.Clear();
        _slag?.Clear();
        _smoke?.Clear();
        foreach (var mat in new[] { _ballMat, _waveMat, _flashMat, _scorchMat })
        {
            if (mat != null)
            {
                Destroy(mat);
            }
        }
    }
}
