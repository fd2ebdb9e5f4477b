using UnityEngine;

namespace HelldiverTree
{
    // Orbital laser strike: a ground reticle (dashed ring, four corner brackets, crosshair,
    // centre dot and fill) closes in over 700 ms, then a layered beam (white-hot core, orange
    // glow, wide haze, ground flare) sweeps a figure-eight about the strike spot, stamping
    // heat scars that cool to char and throwing sparks and smoke, before the whole effect fades.
    internal class LaserRun : MonoBehaviour
    {
        internal static Material Core => _core ??=
            SentryModel.Mat("LaserCore", new Color(1f, 0.95f, 0.85f), 0f, 0f, new Color(1f, 0.8f, 0.55f) * 6f);

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TexId = Shader.PropertyToID("_MainTex");
        private const float Height = 60f;     // Column height in metres.
        private const float CoreWidth = 0.32f;
        private const float GlowWidth = 1.1f;
        private const float ScarEvery = 0.05f;   // Heat-scar stamp rate.
        private const float SparkEvery = 0.03f;  // Shard particle rate.
        private const float SmokeEvery = 0.12f;  // Rising scorch smoke rate.
        private const float ScarCool = 2.5f;     // Scars cool from white-hot to char over this many seconds.
        private const float ScarFade = 2f;       // ... and fade out over the strike's last 2 s.

        private static Material _core;           // Shared by the charge column and the beam core.
        private static Material _scarShared;
        private static MaterialPropertyBlock _block;

        private Vector3 _at; // Spot this strike landed on.
        private Vector3 _top; // Crown of the column: 60 m up, leaning a little toward the camera's up.
        private Vector3 _contact; // Where the column meets the ground - the X/Z sweep about the centre.
        private float _blast;     // The blast radius in metres - sizes the reticle and the scorch.

        private float _t;
        private float _nextScar;
        private float _nextSpark;
        private float _nextSmoke;
        private float _spin;      // Sweep direction, +1 or -1.
        private bool _on;    // At 0.9 s the reticle goes and the beam draws.
        private bool _off;    // The beam burns 1.95 s; the scars outlive it.

        private Transform _aim, _reticle, _beam; // Charge column, ground reticle, and the beam's root.
        private Transform _coreT, _glowT, _hazeT, _flare; // Beam layers and the ground flare.
        private Transform _scorch;               // Scorch disc under the strike.
        private Transform[] _reticleDashes; // The reticle on the ground: a dashed ring of 16 marks,
        private Transform[] _brackets;      // four corner brackets, a crosshair, and a dot at the centre.
        private Transform[] _crossBars;
        private Transform _fill;         // The centre fill that brightens at full charge.
        private Transform _aimGlow;      // A wider translucent column around the charge column.
        private Material _aimMat, _reticleMat, _fillMat; // Glow copies we tint over the animation.
        private Material _glowMat, _hazeMat, _flareMat;
        private Material _scorchMat;     // The scorch disc's own copy so its fade touches only it.
        private Light _light;            // Flickers while the beam burns, fades out after.
        private Puffs _smoke;            // Rising smoke puffs.
        private readonly System.Collections.Generic.List<Scar> _scars = new System.Collections.Generic.List<Scar>();
        private readonly System.Collections.Generic.List<Spark> _sparks = new System.Collections.Generic.List<Spark>();

        private sealed class Scar { public Transform T; public MeshRenderer R; public float Born; }
        private sealed class Spark { public Transform T; public Vector3 V; public float Born, Life; }

        private static Material ScarShared
        {
            get
            {
                if (_scarShared != null) return _scarShared;
                _scarShared = Barrage380.Glow("LaserScar", Color.white, HellpodDrop.SmokeTex, 3006);
                _scarShared.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return _scarShared;
            }
        }

        // Built the instant the strike spot is known, before that frame paints, so the charge
        // never flashes at world origin.
        internal void Begin(Vector3 at, int blastRadius, int layer)
        {
            _at = at;
            _contact = at; // Scars, sparks, the sweep and the smoke all anchor here from the first frame.
            // Blast radius in metres from the integer radius, e.g. radius 2 gives (2 + 0.5) * 1.47
            // = 3.675 m; radius 0 still gives 0.735 m.
            _blast = (blastRadius + 0.5f) * Barrage380.HexWidth;
            _spin = Random.value < 0.5f ? 1f : -1f;
            gameObject.layer = layer;
            transform.position = at;
            Camera main = Camera.main;
            // With no main camera the column stands straight up; otherwise the lean is the
            // camera's up flattened onto the ground, a quarter of unit length.
            Vector3 lean = main != null ? Vector3.ProjectOnPlane(main.transform.up, Vector3.up).normalized * 0.25f : Vector3.zero;
            // Normalising after adding the lean keeps the crown exactly Height metres from the
            // strike spot whatever the lean.
            _top = at + (Vector3.up + lean).normalized * Height;
            _smoke = new Puffs(transform);

            Build();
            // The charge sound is set to end at 0.9 s, the moment Update calls Fire.
            Sfx.EndAt("laser_charge", OrbitalLaser.BeamOn, 1f, 1f, null);
        }

        private void Build()
        {
            // Thin charge column and its wider glow, both standing from the strike spot to the crown.
            _aimMat = Barrage380.Glow("LaserAim", new Color(1f, 0.25f, 0.08f, 0f), null, 3050);
            _aim = Barrage380.Piece(transform, "Aim", SentryModel.Prism(6), Core, Vector3.zero, Vector3.one);
            _aimGlow = Barrage380.Piece(transform, "AimGlow", SentryModel.Prism(8), _aimMat, Vector3.zero, Vector3.one);
            Stretch(_aim, _at, 0.06f);
            Stretch(_aimGlow, _at, 0.4f);

            // Reticle group: dashed ring, brackets, crosshair, dot and fill.
            _reticle = new GameObject("Reticle").transform;
            _reticle.SetParent(transform, false);
            _reticleMat = Barrage380.Glow("LaserReticle", new Color(1f, 0.3f, 0.08f, 0f), null, 3050);
            _fillMat = Barrage380.Glow("LaserFill", new Color(1f, 0.3f, 0.08f, 0f), null, 3010);

            _reticleDashes = new Transform[16];
            for (int i = 0; i < _reticleDashes.Length; i++)
                _reticleDashes[i] = Barrage380.Piece(_reticle, "Dash" + i, SentryModel.Cube, _reticleMat, Vector3.zero, new Vector3(0.24f, 0.05f, 1f));
            _brackets = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                Transform g = new GameObject("Bracket" + i).transform;
                g.SetParent(_reticle, false);
                // Two arms at +45 and -45 degrees form each corner.
                Barrage380.Piece(g, "A", SentryModel.Cube, _reticleMat, new Vector3(-0.45f, 0f, 0.45f), new Vector3(0.22f, 0.05f, 1.1f), Quaternion.Euler(0f, 45f, 0f));
                Barrage380.Piece(g, "B", SentryModel.Cube, _reticleMat, new Vector3(0.45f, 0f, 0.45f), new Vector3(0.22f, 0.05f, 1.1f), Quaternion.Euler(0f, -45f, 0f));
                _brackets[i] = g;
            }
            _crossBars = new Transform[4];
            for (int i = 0; i < 4; i++)
                _crossBars[i] = Barrage380.Piece(_reticle, "Cross" + i, SentryModel.Cube, _reticleMat, Vector3.zero, new Vector3(0.16f, 0.05f, 1f));
            Barrage380.Piece(_reticle, "Dot", Barrage380.Disc, _reticleMat, new Vector3(0f, 0.08f, 0f), new Vector3(0.45f, 1f, 0.45f));
            _fill = Barrage380.Piece(_reticle, "Fill", Barrage380.Disc, _fillMat, new Vector3(0f, 0.05f, 0f), new Vector3(_blast, 1f, _blast));

            // Runs after every piece is built so all children, including the bracket groups, draw
            // on the strike's layer.
            foreach (Transform tr in GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = gameObject.layer;
        }

        private void OnGround(Transform piece, Vector3 offset, float yaw, float lift)
        {
            Vector3 p = _at + offset;
            piece.position = new Vector3(p.x, Barrage380.GroundY(p, _at.y) + lift, p.z);
            piece.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        // Re-poses a standing column to run its current contact point up at the crown.
        private void Stretch(Transform piece, Vector3 ground, float width)
        {
            Vector3 v = _top - ground;
            piece.position = ground + v * 0.5f;
            piece.rotation = Quaternion.FromToRotation(Vector3.up, v);
            piece.localScale = new Vector3(width, v.magnitude, width);
        }

        private void Update()
        {
            _t += Time.deltaTime;
            if (!_on)
            {
                // Charge progress runs 0 to 1 over the first 0.7 s and holds at 1 until Fire at
                // 0.9 s.
                float p = Mathf.Clamp01(_t / 0.7f);
                // Ease-out: at p = 0.5, q = 0.75, so the ring does most of its closing early.
                float q = 1f - (1f - p) * (1f - p);
                bool full = p >= 1f;
                // Fade-in over the first 0.12 s so nothing pops in at full strength
                // on the first frame.
                float s = Mathf.Clamp01(_t / 0.12f);
                bool bright = full || Random.value < 0.8f; // Flickers 80/20 until charged.

                _aimMat.color = new Color(1f, 0.25f, 0.08f, (bright ? 0.55f : 0.2f) * s);

                // The dashed ring closes in while spinning at 1.2 rad/s.
                float rs = Mathf.Lerp(1.6f, 1f, q); // Ring shrinks from 1.6x to 1x the blast radius.
                for (int i = 0; i < _reticleDashes.Length; i++)
                {
                    float a = i * 2f * Mathf.PI / _reticleDashes.Length + _t * 1.2f; // 1.2 rad/s spin.
                    OnGround(_reticleDashes[i], new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * _blast * rs, -a * Mathf.Rad2Deg, 0.09f);
                }

                // Brackets close in from 1.9x to 1.1x the blast radius as the reticle locks in.
                float ri = Mathf.Lerp(1.9f, 1.1f, 1f - Mathf.Pow(1f - p, 3f));
                for (int i = 0; i < 4; i++)
                {
                    float b = (45f + 90f * i) * Mathf.Deg2Rad;
                    Vector3 o = new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b));
                    // Yaw is in degrees while b is in radians, so b is converted before
                    // subtracting from 90.
                    OnGround(_brackets[i], o * _blast * ri, 90f - b * Mathf.Rad2Deg, 0.1f);
                }

                // Four crosshair bars, one per axis direction.
                for (int i = 0; i < 4; i++)
                {
                    float b = i * Mathf.PI * 0.5f;
                    Vector3 o = new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b));
                    Transform t = _crossBars[i];
                    t.localScale = new Vector3(0.16f, 0.05f, _blast * 0.35f);
                    OnGround(t, o * _blast * 0.43f, 90f - b * Mathf.Rad2Deg, 0.09f);
                }

                // Find looks up the dot by name each frame, so renaming the "Dot" piece in Build
                // breaks this line.
                _reticle.Find("Dot").position = _at + Vector3.up * 0.09f;

                // The reticle blinks at 0.14 s period, bright for 0.09 s of each, until fully
                // charged.
                bool pop = Mathf.Repeat(_t, 0.14f) < 0.09f;
                float reticleAlpha = full ? 1f : pop ? 0.95f : 0.45f;
                _reticleMat.color = new Color(1f, full ? 0.45f : 0.3f, full ? 0.15f : 0.08f, reticleAlpha * s);
                _fillMat.color = new Color(1f, 0.3f, 0.08f, (full ? 0.28f : 0.1f + 0.1f * Mathf.Sin(_t * 18f)) * s);

                // Fire destroys the charge pieces and nulls their materials, so the branch above
                // must not run again; _on guards that.
                if (_t >= OrbitalLaser.BeamOn) Fire();
            }
            else if (!_off)
            {
                // Beam time since Fire; slightly above zero on the first beam frame because Fire
                // runs at the end of a charge frame.
                float a = _t - OrbitalLaser.BeamOn;
                // Figure-eight sweep about the strike spot, one period over the 1.95 s burn.
                float u = 2f * Mathf.PI * a / 1.95f;
                // The X swing is 0.45x blast and the Z swing 0.22x; _spin mirrors the X path so
                // strikes vary.
                Vector3 r = new Vector3(Mathf.Sin(u) * 0.45f * _spin, 0f, Mathf.Sin(2f * u) * 0.22f) * _blast;
                // The whole figure is then turned 40 degrees, left or right with _spin.
                Vector3 p = _at + Quaternion.Euler(0f, _spin * 40f, 0f) * r;
                _contact = new Vector3(p.x, Barrage380.GroundY(p, _at.y), p.z);
                // Beam width grows from zero over the first 80 ms of the burn.
                Beam(Mathf.Clamp01(a / 0.08f));
                // One stamp at most per frame, so at frame rates below 20 fps scars land sparser
                // than ScarEvery.
                if (_t >= _nextScar) { _nextScar = _t + ScarEvery; AddScar(); }
                if (_t >= _nextSpark) { _nextSpark = _t + SparkEvery; AddSpark(); AddSpark(); }
                // Smoke offset is local to the strike root, hence the subtraction of _at.
                if (_t >= _nextSmoke) { _nextSmoke = _t + SmokeEvery; _smoke.Add(_contact - _at + Vector3.up * 0.3f, new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(1.4f, 2.2f), Random.Range(-0.3f, 0.3f)), Random.Range(0.9f, 1.4f), Random.Range(1.8f, 2.6f), 0.7f, new Color(0.2f, 0.18f, 0.17f)); }
                // 2.85 s = 0.9 s charge + 1.95 s burn.
                if (_t >= OrbitalLaser.BeamOff) _off = true;
            }
            else
            {
                // Shrink-out runs 300 ms from 2.85 s.
                float d = Mathf.Clamp01((_t - OrbitalLaser.BeamOff) / OrbitalLaser.ShutDown);
                // _beam is nulled once destroyed so the shrink and destroy run only once.
                if (_beam != null)
                {
                    Beam(1f - d); // The column shrinks to nothing over 300 ms as it vanishes.
                    // The flare is parented to the strike root, not the beam, so it needs its own
                    // destroy.
                    if (d >= 1f) { Destroy(_beam.gameObject); _beam = null; Destroy(_flare.gameObject); } // Scars keep rendering.
                }
                // The scorch fades out over the strike's last 2 s, ending at 7.5 s.
                float e = Mathf.Clamp01((OrbitalLaser.Life - _t) / 2f);
                _scorchMat.color = new Color(0.05f, 0.04f, 0.035f, 0.75f * e);
            }

            if (_light != null)
                _light.intensity = _off ? Mathf.MoveTowards(_light.intensity, 0f, Time.deltaTime * 25f) : Random.Range(6f, 9f);
            Scars();
            Sparks();
            _smoke.Update(_t);
            // 7.5 s is also the zero point of the scar and scorch fades, so everything is
            // invisible when the object goes.
            if (_t >= OrbitalLaser.Life) Destroy(gameObject);
        }

        private void Fire()
        {
            _on = true;
            Sfx.Play("laser_beam", 1f, 0f, 1f, null);
            // Queued with a 1.95 s delay so it lands as the burn ends.
            Sfx.Play("laser_end", 1f, 1.95f, 1f, null);
            Destroy(_aim.gameObject); Destroy(_aimGlow.gameObject); Destroy(_reticle.gameObject);
            Destroy(_aimMat); Destroy(_reticleMat); Destroy(_fillMat);
            // Nulled so OnDestroy does not destroy these materials a second time.
            _aimMat = _reticleMat = _fillMat = null;
            CameraController.instance?.Shake(ShakeIntensity.Medium);

            _beam = new GameObject("Beam").transform;
            _beam.SetParent(transform, false);

            _hazeMat = Barrage380.Glow("LaserHaze", new Color(1f, 0.3f, 0.06f, 0.15f), null, 3050);
            _hazeT = Barrage380.Piece(_beam, "Haze", SentryModel.Prism(12), _hazeMat, Vector3.zero, Vector3.one);
            _glowMat = Barrage380.Glow("LaserGlow", new Color(1f, 0.35f, 0.08f, 0.4f), null, 3050);
            _glowT = Barrage380.Piece(_beam, "Glow", SentryModel.Prism(10), _glowMat, Vector3.zero, Vector3.one);
            _coreT = Barrage380.Piece(_beam, "Core", SentryModel.Prism(8), Core, Vector3.zero, Vector3.one);

            // Warm flare at the contact point.
            _flareMat = Barrage380.Glow("LaserFlare", new Color(1f, 0.7f, 0.35f, 0.8f), HellpodDrop.SmokeTex, 3050);
            _flare = Barrage380.Piece(transform, "Flare", SentryModel.Sphere, _flareMat, Vector3.zero, Vector3.one);
            // Light range scales with the blast, e.g. 3.675 m blast gives an 8.82 m range.
            _light = Barrage380.PointLight(transform, new Vector3(0f, 1f, 0f), new Color(1f, 0.45f, 0.15f), _blast * 2.4f, 8f);

            _scorchMat = Barrage380.Glow("LaserScorch", new Color(0.05f, 0.04f, 0.035f, 0.75f), HellpodDrop.SmokeTex, 3005);
            _scorch = Barrage380.Piece(transform, "Scorch", Barrage380.Disc, _scorchMat, new Vector3(0f, 0.035f, 0f), new Vector3(_blast * 0.55f, 1f, _blast * 0.55f), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));

            // Opening burst of sparks on the first beam frame.
            for (int i = 0; i < 14; i++) AddSpark();
        }

        // The three-layer column re-posed to run from the contact point up to the crown: core
        // 0.32, glow 1.1, haze 2.31 wide. `w` is the draw-in or shrink-out multiplier; the
        // flicker and breathing run off everything.
        private void Beam(float w)
        {
            // Two sines at unrelated rates give a non-repeating flicker of about 0.74 to 1.26.
            float s = 1f + 0.18f * Mathf.Sin(_t * 31f) + 0.08f * Mathf.Sin(_t * 57f);
            Stretch(_coreT, _contact, CoreWidth * w * s);
            Stretch(_glowT, _contact, GlowWidth * w * s);
            // The haze breathes against the other columns - tighter while they swell.
            Stretch(_hazeT, _contact, GlowWidth * 2.1f * w * (2f - s));
            _glowMat.color = new Color(1f, 0.35f, 0.08f, 0.4f * w);
            _hazeMat.color = new Color(1f, 0.3f, 0.06f, 0.15f * w);

            // Flare: scale 1.3 and opacity 0.8, pulsing with the column.
            _flare.position = _contact + Vector3.up * 0.25f;
            _flare.localScale = Vector3.one * (1.3f * w * s);
            _flareMat.color = new Color(1f, 0.7f, 0.35f, 0.8f * w);
            if (_light != null) _light.transform.position = _contact + Vector3.up;
        }

        private void AddScar()
        {
            Transform t = Barrage380.Piece(transform, "Scar", Barrage380.Disc, ScarShared, _contact - _at + Vector3.up * 0.045f, new Vector3(Random.Range(0.45f, 0.65f), 1f, Random.Range(0.45f, 0.65f)), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            _scars.Add(new Scar { T = t, R = t.GetComponent<MeshRenderer>(), Born = _t });
        }

        // Each scar cools white-hot -> orange -> ember -> char over ScarCool seconds, and all
        // of them fade out over the strike's last 2 s.
        private void Scars()
        {
            if (_scars.Count == 0) return;
            // One block is reused for every scar; each SetPropertyBlock call copies the values to
            // that renderer, so the shared material stays untouched.
            if (_block == null) _block = new MaterialPropertyBlock();
            float fade = Mathf.Clamp01((OrbitalLaser.Life - _t) / ScarFade); // End-of-life fade rides on top.
            foreach (Scar sc in _scars)
            {
                float a = Mathf.Clamp01((_t - sc.Born) / ScarCool);
                // Three-stage cool: white-hot to orange over the first 15%, to ember by 50%, then
                // to char.
                Color c = a < 0.15f ? Color.Lerp(new Color(1f, 0.95f, 0.8f), new Color(1f, 0.5f, 0.1f), a / 0.15f)
                    : a < 0.5f ? Color.Lerp(new Color(1f, 0.5f, 0.1f), new Color(0.55f, 0.08f, 0.03f), (a - 0.15f) / 0.35f)
                    : Color.Lerp(new Color(0.55f, 0.08f, 0.03f), new Color(0.06f, 0.05f, 0.045f), (a - 0.5f) / 0.5f);
                // Opacity drops from 0.95 to 0.7 as the scar cools, times the end-of-life fade.
                c.a = Mathf.Lerp(0.95f, 0.7f, a) * fade;
                _block.SetColor(ColorId, c);
                // Setting the colour alone would leave the block's texture empty, so the texture
                // is set each time too.
                _block.SetTexture(TexId, HellpodDrop.SmokeTex);
                sc.R.SetPropertyBlock(_block);
            }
        }

        private void AddSpark()
        {
            // Shards start with an upward kick before gravity takes over.
            Vector3 v = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(2f, 5.5f) + Vector3.up * Random.Range(2.5f, 6f);
            Transform t = Barrage380.Piece(transform, "Spark", SentryModel.Cube, SentryModel.FlashFire, _contact - _at + Vector3.up * 0.2f, new Vector3(0.05f, 0.05f, 0.3f));
            _sparks.Add(new Spark { T = t, V = v, Born = _t, Life = Random.Range(0.35f, 0.7f) });
        }

        private void Sparks()
        {
            float dt = Time.deltaTime;
            // Walks backwards so RemoveAt does not skip the next spark.
            for (int i = _sparks.Count - 1; i >= 0; i--)
            {
                Spark sp = _sparks[i];
                float a = _t - sp.Born;
                // A spark already destroyed elsewhere is just dropped from the list.
                if (sp.T == null || a >= sp.Life)
                {
                    if (sp.T != null) Destroy(sp.T.gameObject);
                    _sparks.RemoveAt(i);
                    continue;
                }
                // Gravity of 14 m/s², stronger than Earth's for a snappier arc.
                sp.V += Vector3.down * 14f * dt;
                sp.T.position += sp.V * dt;
                // Velocity is never zero here in practice, since gravity changes it each frame, so
                // LookRotation gets a direction.
                sp.T.rotation = Quaternion.LookRotation(sp.V);
                // Sparks shrink linearly to nothing over their life.
                sp.T.localScale = new Vector3(0.05f, 0.05f, 0.3f) * (1f - a / sp.Life);
            }
        }

        private void OnDestroy()
        {
            _smoke?.Clear();
            // Any material already destroyed in Fire was nulled, so only live copies are destroyed
            // here.
            foreach (Material m in new[] { _aimMat, _reticleMat, _fillMat, _glowMat, _hazeMat, _flareMat, _scorchMat })
                if (m != null) Destroy(m);
            // _core and _scarShared are shared statics - left alive deliberately.
        }
    }
}
