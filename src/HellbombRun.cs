using UnityEngine;

namespace HelldiverTree
{
    // The call-in: the telemetry ping beacons down, then the bomb detonates into a fireball, shockwaves,
    // sparks, rubble and a smoke column, and the scorch fades out before the end.
    internal class HellbombRun : MonoBehaviour
    {
        private const float Life = 14f;
        private const float ScorchFade = 3f;
        private const float CapAt = 0.25f;
        private const float Charge = 0.45f;
        private const float SparkLife = 1.8f;
        private const int SparkCount = 28;
        private static readonly float[] BoomAt = { 0f, 0.2f, 0.4f };

        private Vector3 _at;
        private float _r;
        private float _t;
        private float _yaw;
        private bool _detonated;
        private bool _cap;
        private bool _secondShake;
        private bool _thirdShake;
        private int _booms;
        private HellbombModel _model;
        private Transform _warn;
        private Transform _charge;
        private Transform _core;
        private Transform _fire;
        private Transform _wave;
        private Transform _wave2;
        private Transform _fireRing;
        private Transform _pillar;
        private Transform _flare;
        private Transform _dust;
        private Transform _cond;
        private Transform _embers;
        private Transform[] _sparks;
        private Vector3[] _sparkV;
        private Light _flash;
        private Material _warnMat;
        private Material _chargeMat;
        private Material _coreMat;
        private Material _fireMat;
        private Material _waveMat;
        private Material _wave2Mat;
        private Material _fireRingMat;
        private Material _pillarMat;
        private Material _flareMat;
        private Material _sparkMat;
        private Material _dustMat;
        private Material _condMat;
        private Material _emberMat;
        private Material _scorchMat;
        private Puffs _smoke;

        internal void Begin(Vector3 near, int radius, int layer)
        {
            // Same spot the ping was painted: a claimed marker gives both the spot and the heading.
            HellbombMarker claimed = Hellbomb.Claim(near);
            if (claimed != null)
            {
                _at = claimed.At;
                _yaw = claimed.Yaw;
            }
            else
            {
                _at = near;
                _yaw = Random.Range(0f, 360f);
            }
            // The blast radius scales from the grid radius with half a cell added. For example,
            // radius 2 gives (2.5) * 1.47 = 3.675 world units, and every ring, fireball and light
            // range below is sized from _r.
            _r = (radius + 0.5f) * 1.47f;
            gameObject.layer = layer;
            // The countdown plays from the start.
            Sfx.Play("hellbomb_countdown");
            transform.position = _at;
            _smoke = new Puffs(transform);
            Transform bomb = SentryModel.Group(transform, "Bomb", new Vector3(0f, -0.06f, 0f),
                new Vector3(0f, _yaw, 0f));
            _model = HellbombModel.Build(bomb, layer);
            _warnMat = Barrage380.Glow("HellbombWarn", new Color(1f, 0.12f, 0.06f, 0f), queue: 3050);
            _warn = Barrage380.Piece(transform, "Warn", Barrage380.Ring, _warnMat, new Vector3(0f, 0.1f, 0f),
                new Vector3(_r, 1f, _r));
            _chargeMat = Barrage380.Glow("HellbombCharge", new Color(1f, 0.95f, 0.85f, 0f), queue: 3050);
            _charge = Barrage380.Piece(transform, "Charge", SentryModel.Sphere, _chargeMat, new Vector3(0f, 0.9f, 0f),
                Vector3.one * 0.01f);
            _charge.gameObject.SetActive(false);
        }

        private void Update()
        {
            // Once detonation starts the model is set to null on purpose, so a null model only
            // ends the run while still counting down, when the bomb parts were torn down from
            // outside.
            if (_model == null && !_detonated) { Destroy(gameObject); return; }
            _t += Time.deltaTime;
            if (!_detonated)
            {
                float p = Mathf.Clamp01(_t / Hellbomb.FuseAt);
                // The telemetry ping beaconing down: beep faster, ping brighter, screen hotter.
                float rate = Mathf.Lerp(0.5f, 0.15f, p);
                // The beep is on for the first half of each period. The period shrinks from 0.5 s
                // to 0.15 s as p goes 0 to 1, so the lamp blinks about 3x faster by the end.
                bool beep = Mathf.Repeat(_t, rate) < rate * 0.5f;
                float pulse = 0.5f + 0.5f * Mathf.Sin(_t * Mathf.Lerp(4f, 12f, p));
                _model.Lamp.localScale = Vector3.one * (beep ? 0.17f : 0.08f);
                _model.Light.intensity = beep ? 3f + 3f * p : 0.6f;
                _model.ScreenMat.color = new Color(1f, beep ? 0.6f : 0.2f, 0.1f, 0.95f);
                // The shake grows with p, up to 0.02 units at full countdown. It is reset to a
                // fresh offset every frame, not added, so the model never drifts off.
                _model.Root.localPosition = Random.insideUnitSphere * 0.02f * p;
                _warnMat.color = new Color(1f, 0.12f, 0.06f, Mathf.Lerp(0.3f, 0.8f, pulse));
                // The charge sphere grows only over the last Charge (0.45) s of the 1.5 s
                // countdown. At _t = 1.05 chg is 0, at 1.275 it is 0.5 (scale 0.4), and at 1.5 it
                // is 1 (scale 1.6).
                float chg = Mathf.Clamp01((_t - (Hellbomb.FuseAt - Charge)) / Charge); // the final charge-up before it lands
                _charge.gameObject.SetActive(chg > 0f);
                _charge.localScale = Vector3.one * Mathf.Max(0.01f, 1.6f * chg * chg);
                _chargeMat.color = new Color(1f, 0.95f, 0.85f, 0.9f * chg);
                // This is added after the base intensity is set above, so this line must stay
                // after it or the charge-up glow is lost.
                _model.Light.intensity += 8f * chg * chg;
                _model.Light.color = Color.Lerp(new Color(1f, 0.15f, 0.08f), new Color(1f, 0.9f, 0.75f), chg);
                // Detonate runs once, because it sets _detonated and later frames go to Blast. The
                // countdown is a fixed 1.5 s and Blast gets time measured from that mark, so k
                // starts at about 0 on the frame after detonation.
                if (_t >= Hellbomb.FuseAt) Detonate();
            }
            else Blast(_t - Hellbomb.FuseAt);
            _smoke.Update(_t);
            if (_t >= Life) Destroy(gameObject);
        }

        private void Detonate()
        {
            _detonated = true;
            Sfx.Play("hellbomb_blast");
            // Dispose runs before the parent object is destroyed and before _model is nulled,
            // because OnDestroy only disposes a model that is still set. Keeping this order means
            // the model is disposed once.
            _model.Dispose();
            // Root's parent is the "Bomb" group made in Begin, so this removes the whole bomb
            // group, not just the model root.
            Destroy(_model.Root.parent.gameObject);
            _model = null;
            Destroy(_warn.gameObject); // the ring was the telemetry ping — the bomb draws its own scorch now
            Destroy(_charge.gameObject);
            CameraController.instance?.Shake(ShakeIntensity.Large); // heavy rumble when the bomb lands
            _flash = Barrage380.PointLight(transform, new Vector3(0f, 3f, 0f), new Color(1f, 0.95f, 0.85f),
                _r * 1.3f, 10f);
            _scorchMat = Barrage380.Glow("HellbombScorch", new Color(0.09f, 0.07f, 0.05f, 0.92f), HellpodDrop.SmokeTex, 3005);
            Barrage380.Piece(transform, "Scorch", Barrage380.Disc, _scorchMat, new Vector3(0f, 0.09f, 0f),
                new Vector3(_r * 0.7f, 1f, _r * 0.7f), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            // Embers glowing in the crater.
            _emberMat = Barrage380.Glow("HellbombEmbers", new Color(1f, 0.45f, 0.1f, 0.9f), HellpodDrop.SmokeTex, 3006);
            _embers = Barrage380.Piece(transform, "Embers", Barrage380.Disc, _emberMat, new Vector3(0f, 0.1f, 0f),
                new Vector3(_r * 0.45f, 1f, _r * 0.45f), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            _waveMat = Barrage380.Glow("HellbombWave", new Color(1f, 0.9f, 0.7f, 0.8f), queue: 3050);
            _wave = Barrage380.Piece(transform, "Wave", Barrage380.Ring, _waveMat, new Vector3(0f, 0.15f, 0f),
                Vector3.one * 0.5f);
            _dustMat = Barrage380.Glow("HellbombDustWave", new Color(0.6f, 0.53f, 0.45f, 0.45f), queue: 3050);
            _dust = Barrage380.Piece(transform, "DustWave", Barrage380.Ring, _dustMat, new Vector3(0f, 0.12f, 0f),
                Vector3.one * 0.5f);
            _fireMat = Barrage380.Glow("HellbombFire", new Color(1f, 0.55f, 0.15f, 0.85f), HellpodDrop.SmokeTex, 3050);
            // A hot core just above the ground, the fireball riding up out of it.
            _fire = Barrage380.Piece(transform, "Fireball", SentryModel.Sphere, _fireMat, new Vector3(0f, 0.8f, 0f),
                Vector3.one * 0.01f);
            _coreMat = Barrage380.Glow("HellbombCore", new Color(1f, 0.97f, 0.88f, 1f), queue: 3050);
            _core = Barrage380.Piece(transform, "Core", SentryModel.Sphere, _coreMat, new Vector3(0f, 0.8f, 0f),
                Vector3.one * 0.01f);
            // The condensation ring ballooning off the top of the column.
            _condMat = Barrage380.Glow("HellbombCondensation", new Color(1f, 1f, 1f, 0f), queue: 3050);
            _cond = Barrage380.Piece(transform, "Condensation", Barrage380.Ring, _condMat, new Vector3(0f, 3.6f, 0f),
                Vector3.one * 2f);
            _cond.gameObject.SetActive(false);
            _wave2Mat = Barrage380.Glow("HellbombWave2", new Color(1f, 0.5f, 0.12f, 0f), queue: 3050);
            _wave2 = Barrage380.Piece(transform, "Wave2", Barrage380.Ring, _wave2Mat, new Vector3(0f, 0.17f, 0f),
                Vector3.one * 0.5f);
            _wave2.gameObject.SetActive(false);
            _fireRingMat = Barrage380.Glow("HellbombFireRing", new Color(1f, 0.4f, 0.08f, 0.85f), HellpodDrop.SmokeTex, 3050);
            _fireRing = Barrage380.Piece(transform, "FireRing", Barrage380.Ring, _fireRingMat, new Vector3(0f, 0.2f, 0f),
                Vector3.one * 0.5f);
            _pillarMat = Barrage380.Glow("HellbombPillar", new Color(1f, 0.92f, 0.75f, 0.9f), queue: 3050);
            _pillar = Barrage380.Piece(transform, "Pillar", SentryModel.Prism(8), _pillarMat, new Vector3(0f, 30f, 0f),
                new Vector3(0.01f, 60f, 0.01f));
            _flareMat = Barrage380.Glow("HellbombFlare", new Color(1f, 0.95f, 0.85f, 1f), HellpodDrop.SmokeTex, 3060);
            _flare = Barrage380.Piece(transform, "Flare", HellpodDrop.Quad, _flareMat, new Vector3(0f, 1.2f, 0f),
                Vector3.one * 0.01f);
            // Sparks flung up and out of the blast.
            _sparkMat = Barrage380.Glow("HellbombSparks", new Color(1f, 0.8f, 0.35f, 1f), queue: 3050);
            _sparks = new Transform[SparkCount];
            _sparkV = new Vector3[SparkCount];
            for (int i = 0; i < SparkCount; i++)
            {
                Vector3 d = Random.onUnitSphere;
                // Forcing y positive and at least 0.35 makes every spark fly upward. For example,
                // d.y = 0 gives 0.35 before normalizing, so none start out heading into the
                // ground.
                d.y = Mathf.Abs(d.y) * 1.2f + 0.35f;
                _sparkV[i] = d.normalized * Random.Range(8f, 20f);
                _sparks[i] = Barrage380.Piece(transform, "Spark" + i, SentryModel.Cube, _sparkMat, new Vector3(0f, 1f, 0f),
                    new Vector3(0.09f, 0.09f, Random.Range(0.5f, 0.9f)), Quaternion.LookRotation(_sparkV[i]));
            }

            // The detonation itself + a low ground plume that rolls out under the wave.
            for (int i = 0; i < 14; i++)
            {
                // One puff per 1/14 turn, with up to 0.6 of a step of jitter.
                float a = (i + Random.value * 0.6f) * Mathf.PI * 2f / 14f;
                Vector3 h = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                _smoke.Add(h * 1f + Vector3.up * 0.3f, h * Random.Range(9f, 12f) + Vector3.up * Random.Range(0.2f, 0.6f),
                    Random.Range(1.8f, 2.4f), Random.Range(2.4f, 3.2f), 0.85f, new Color(0.58f, 0.52f, 0.45f));
            }
            // The fireball churning as it climbs.
            for (int i = 0; i < 4; i++)
                _smoke.Add(new Vector3(Random.Range(-0.6f, 0.6f), 0.5f + 0.8f * i, Random.Range(-0.6f, 0.6f)),
                    new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(0.8f, 1.1f), Random.Range(-0.3f, 0.3f)),
                    Random.Range(1.2f, 1.6f), Random.Range(1.2f, 1.8f), 0.7f, new Color(1f, 0.5f, 0.15f));
            // The column: rises and drifts.
            for (int i = 0; i < 7; i++)
                _smoke.Add(new Vector3(Random.Range(-0.5f, 0.5f), 0.4f + 0.5f * i, Random.Range(-0.5f, 0.5f)),
                    new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(0.6f, 0.9f), Random.Range(-0.3f, 0.3f)),
                    Random.Range(1.4f, 1.9f), Random.Range(4.5f, 6f), 0.85f, new Color(0.3f, 0.27f, 0.25f));

            // Ground ripped up and thrown around before it settles into the crater.
            Transform rubble = new GameObject("Rubble").transform;
            rubble.SetParent(transform, false);
            for (int i = 0; i < 20; i++)
            {
                float a = Random.value * Mathf.PI * 2f;
                float d = Random.Range(0.2f, 1.2f);
                Barrage380.Piece(rubble, "Rock" + i, i % 3 == 0 ? SentryModel.Prism(6) : SentryModel.Cube,
                    i % 2 == 0 ? SentryModel.Dark : SentryModel.Armor,
                    new Vector3(Mathf.Cos(a) * d, 0.2f, Mathf.Sin(a) * d), Vector3.one * Random.Range(0.15f, 0.4f),
                    Random.rotation);
            }
            // The rubble is scattered around the crater.
            Scrap.Scatter(rubble, _at, _at.y, 2.8f);
            // The temporary rubble holder is destroyed right after Scatter, so the rocks only need
            // to exist for that call.
            Destroy(rubble.gameObject);
        }

        private void Blast(float k)
        {
            // A while rather than an if, so a long frame that passes several BoomAt marks still
            // fires every boom it skipped, in order. _booms only grows, so each boom fires once;
            // past index 2 the loop stops.
            while (_booms < BoomAt.Length && k >= BoomAt[_booms])
            {
                // Three booms: the center first, then two satellites about half a blast radius out.
                Vector3 off = _booms == 0 ? Vector3.zero
                    : Quaternion.Euler(0f, 90f * _booms + Random.Range(-30f, 30f), 0f) * Vector3.forward * _r * Random.Range(0.35f, 0.55f);
                Vector3 boom = _at + off;
                Hellbomb.GameBoom(new Vector3(boom.x, Barrage380.GroundY(boom, _at.y), boom.z),
                    Sfx.Has("hellbomb_blast"));
                _booms++;
            }

            // A big second shake when the flame comes up; a third through the climb.
            if (!_secondShake && k >= 0.45f) { _secondShake = true; CameraController.instance?.Shake(ShakeIntensity.Large); }
            if (!_thirdShake && k >= 0.9f) { _thirdShake = true; CameraController.instance?.Shake(ShakeIntensity.Medium); }
            if (!_cap && k >= CapAt) Cap();

            // The column: rises off the ground, then boils away.
            float cu = Mathf.Clamp01(k / 0.8f);
            // The width uses a sqrt on the first 0.05 s so the column snaps open fast, then
            // narrows linearly to nothing at k = 0.8 s. The Max keeps the scale above zero.
            float cw = Mathf.Max(0.01f, _r * 0.16f * Mathf.Sqrt(Mathf.Clamp01(k / 0.05f)) * (1f - cu));
            _pillar.localScale = new Vector3(cw, 60f, cw);
            _pillarMat.color = new Color(1f, Mathf.Lerp(0.92f, 0.6f, cu), Mathf.Lerp(0.75f, 0.3f, cu), 0.9f * (1f - cu));
            _pillar.gameObject.SetActive(cu < 1f);

            // The flash: huge, instant, gone in a few frames.
            float fl = Mathf.Clamp01(k / 0.5f);
            Camera cam = Camera.main;
            if (cam != null) _flare.rotation = cam.transform.rotation;
            _flare.localScale = new Vector3(Mathf.Max(0.01f, _r * 3.2f * (1f - 0.4f * fl)), Mathf.Max(0.01f, 0.9f * (1f - fl)), 1f);
            _flareMat.color = new Color(1f, 0.95f, 0.85f, 1f - fl);
            _flare.gameObject.SetActive(fl < 1f);

            // The flung-up sparks: arc out and fall back under gravity.
            if (_sparks != null)
            {
                float dt = Time.deltaTime;
                // Sparks fade from k = 0.6 s to SparkLife (1.8 s). At 1.2 s shown is 0.5, and at
                // 1.8 s they are all destroyed and _sparks is nulled, so this block is skipped
                // after that.
                float shown = Mathf.Clamp01((k - 0.6f) / (SparkLife - 0.6f));
                for (int i = 0; i < _sparks.Length; i++)
                {
                    Transform s = _sparks[i];
                    // A spark that hit the ground stays inactive until the group is destroyed, so
                    // it is no longer moved.
                    if (!s.gameObject.activeSelf) continue;
                    // Gravity is 20 units/s² on the stored velocity. Rotation follows the velocity
                    // so the stretched cube points along its arc.
                    _sparkV[i].y -= 20f * dt;
                    s.localPosition += _sparkV[i] * dt;
                    s.localRotation = Quaternion.LookRotation(_sparkV[i]);
                    if (s.localPosition.y < 0f) s.gameObject.SetActive(false); // fell through the ground
                }

                _sparkMat.color = new Color(1f, Mathf.Lerp(0.8f, 0.4f, shown), Mathf.Lerp(0.35f, 0.1f, shown), 1f - shown);
                if (shown >= 1f)
                {
                    foreach (Transform s in _sparks) Destroy(s.gameObject);
                    _sparks = null;
                }
            }

            // The fireball: throws light, climbs while it cools orange...
            float grow = Mathf.Clamp01(k / 0.12f);
            float coreFade = Mathf.Clamp01((k - 0.12f) / 0.5f);
            _core.localScale = Vector3.one * Mathf.Max(0.01f, _r * 0.38f * Mathf.Sqrt(grow) * (1f - coreFade));
            _coreMat.color = new Color(1f, 0.97f, 0.88f, 1f - coreFade);
            _core.gameObject.SetActive(coreFade < 1f);
            float dome = Mathf.Clamp01(k / 0.35f);
            float rise = Mathf.Clamp01((k - 0.3f) / 2.2f);
            float fade = Mathf.Clamp01((k - 1.2f) / 1.6f);
            // The fireball reaches full size at k = 0.35 s, then shrinks to 45% while rising 2.8
            // units between k = 0.3 and 2.5 s. It fades out from 1.2 to 2.8 s, and after that it
            // is hidden.
            _fire.localScale = Vector3.one * Mathf.Max(0.01f, _r * 0.52f * Mathf.Sqrt(dome) * (1f - 0.55f * rise));
            _fire.localPosition = new Vector3(0f, 0.8f + 2.8f * Mathf.SmoothStep(0f, 1f, rise), 0f);
            // Multiplying k by 14 gives a Perlin flicker of about 14 samples per second.
            float flick = 0.85f + 0.15f * Mathf.PerlinNoise(k * 14f, 0.7f);
            _fireMat.color = new Color(1f, Mathf.Lerp(0.6f, 0.35f, fade) * flick, 0.15f * flick, 0.85f * (1f - fade));
            _fire.gameObject.SetActive(fade < 1f);

            _core.localPosition = new Vector3(0f, 0.8f, 0f);
            // The shockwave racing out across the ground, and the dust wave right behind it.
            float w = Mathf.Clamp01(k / 0.55f);
            _wave.localScale = new Vector3(0.5f + _r * 1.3f * w, 1f, 0.5f + _r * 1.3f * w);
            _waveMat.color = new Color(1f, 0.9f, 0.7f, 0.8f * (1f - w));
            _wave.gameObject.SetActive(w < 1f);
            float w2 = Mathf.Clamp01((k - 0.08f) / 0.75f); // a second front just behind
            _wave2.localScale = new Vector3(0.5f + _r * 1.2f * w2, 1f, 0.5f + _r * 1.2f * w2);
            _wave2Mat.color = new Color(1f, 0.5f, 0.12f, 0.75f * (1f - w2));
            // The test on k is needed because w2 is clamped to 0, and for k below 0.08 it would
            // otherwise show a tiny ring before its start.
            _wave2.gameObject.SetActive(k >= 0.08f && w2 < 1f);
            float w3 = Mathf.Clamp01(k / 1.3f); // the fire ring, easing out as it rolls
            // Ease-out: w3 = 0.5 gives 0.75 of the full spread, so the fire ring moves fast early
            // and slows as it reaches about 0.95 _r.
            float w3e = 1f - (1f - w3) * (1f - w3);
            _fireRing.localScale = new Vector3(0.5f + _r * 0.95f * w3e, 1f, 0.5f + _r * 0.95f * w3e);
            _fireRingMat.color = new Color(1f, Mathf.Lerp(0.5f, 0.25f, w3), 0.08f, 0.85f * (1f - w3 * w3));
            _fireRing.gameObject.SetActive(w3 < 1f);
            float w4 = Mathf.Clamp01(k / 1.4f); // dust out a touch behind the shockwave
            _dust.localScale = new Vector3(0.5f + _r * 1.15f * w4, 1f, 0.5f + _r * 1.15f * w4);
            _dustMat.color = new Color(0.6f, 0.53f, 0.45f, 0.45f * (1f - w4));
            _dust.gameObject.SetActive(w4 < 1f);

            // The condensation ring lifting and spreading off the column.
            float cb = Mathf.Clamp01((k - 0.35f) / 1.3f);
            _cond.gameObject.SetActive(cb > 0f && cb < 1f);
            _cond.localScale = new Vector3(2f + 6f * cb, 1f, 2f + 6f * cb);
            _cond.localPosition = new Vector3(0f, 3.6f + 0.5f * k, 0f);
            // The sine brings the alpha up and back to zero over cb 0 to 1, peaking at 0.55 at cb
            // = 0.5, which is k = 1.0 s.
            _condMat.color = new Color(1f, 1f, 1f, 0.55f * Mathf.Sin(Mathf.PI * cb));

            // And the explosion light. HDR, white → warm, falls off.
            float lf = Mathf.Clamp01(k / 0.4f);
            _flash.color = Color.Lerp(new Color(1f, 0.95f, 0.85f), new Color(1f, 0.5f, 0.2f), lf);
            // The first term drops from 10 to 3 over 0.4 s, and the second fades it to zero from k
            // = 0.4 to 2.9 s. Below 0.01 the light is turned off.
            _flash.intensity = Mathf.Lerp(10f, 3f, lf) * (1f - Mathf.Clamp01((k - 0.4f) / 2.5f));
            _flash.enabled = _flash.intensity > 0.01f;
            _emberMat.color = new Color(1f, 0.45f, 0.1f, 0.9f * (1f - Mathf.Clamp01(k / 4f)));
            _embers.gameObject.SetActive(k < 4f);
            // The scorch holds full alpha until ScorchFade (3 s) before Life ends, then fades
            // linearly to 0 at _t = 14, the frame the object is destroyed.
            _scorchMat.color = new Color(0.09f, 0.07f, 0.05f, 0.92f * Mathf.Clamp01((Life - _t) / ScorchFade));
        }

        private void Cap()
        {
            _cap = true;
            // A ring of heavy smoke rolling out of the crown.
            for (int i = 0; i < 10; i++)
            {
                float a = (i + Random.value * 0.5f) * Mathf.PI * 2f / 10f;
                Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Positions sit at about 3.5 units up, matching the condensation ring's height at
                // 3.6, so the cap smoke rolls out of the crown.
                _smoke.Add(d * 1.2f + Vector3.up * Random.Range(3.2f, 3.8f), d * Random.Range(3f, 5f) + Vector3.up * Random.Range(0.4f, 0.6f),
                    Random.Range(2.2f, 2.8f), Random.Range(5f, 6.5f), 0.9f, new Color(0.32f, 0.29f, 0.27f));
            }

            // A few lit embers thrown off above the cap.
            for (int i = 0; i < 3; i++)
                _smoke.Add(new Vector3(Random.Range(-1f, 1f), Random.Range(3.3f, 3.9f), Random.Range(-1f, 1f)),
                    new Vector3(Random.Range(-1f, 1f), 0.6f, Random.Range(-1f, 1f)),
                    Random.Range(1.8f, 2.4f), Random.Range(1.4f, 1.9f), 0.8f, new Color(1f, 0.45f, 0.12f));
        }

        private void OnDestroy()
        {
            _smoke?.Clear();
            _model?.Dispose();
            // Every material is created at runtime by this object, so each is destroyed here.
            // Those made only in Detonate are still null if the run ended during the countdown,
            // hence the null check.
            Material[] mats = { _warnMat, _chargeMat, _coreMat, _fireMat, _waveMat, _wave2Mat, _fireRingMat, _pillarMat,
                _flareMat, _sparkMat, _dustMat, _condMat, _emberMat, _scorchMat };
            foreach (Material m in mats)
                if (m != null) Destroy(m);
        }
    }
}
