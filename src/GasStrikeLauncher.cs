/*
 * Spawns and plays a scripted gas shell strike. GasStrikeLauncher sits on the strike's tick prefab
 * and marks itself pending on each enable; on the next LateUpdate it creates a separate root
 * GasRun at its position, passing its radius and layer. GasRun.Begin registers the coming impact
 * with GasStrike.Bursts and builds the beacon, reticle and shell. Update drives all of it from the
 * one clock _t: the fall and reticle until ImpactAt, Impact exactly once, then the pulse, wave,
 * venting and sinking until Life, when the object destroys itself. OnDestroy releases the puffs,
 * the beacon and the materials the run created.
 */
using HarmonyLib;
using UnityEngine;

namespace HelldiverTree
{
    /// <summary>
    /// Sits on the strike's tick prefab; once enabled, it starts a scripted gas run at
    /// its position on the next late update.
    /// </summary>
    internal class GasStrikeLauncher : MonoBehaviour
    {
        /// <summary>
        /// Blast radius in hexes; GasStrike.Dress overwrites this default with the strike's radius.
        /// </summary>
        public int Radius = 3;

        /// <summary>
        /// Defers the spawn from OnEnable to LateUpdate, so each enable starts exactly one run.
        /// </summary>
        private bool _pending;

        private void OnEnable()
        {
            _pending = true;
        }

        private void LateUpdate()
        {
            if (!_pending) return;
            _pending = false;
            // The run is its own root object, so it outlives the tick object and keeps running
            // after it is disabled or destroyed.
            new GameObject("HD_GasRun").AddComponent<GasRun>().Begin(transform.position, Radius, gameObject.layer);
        }
    }

    /// <summary>
    /// The scripted strike: a blinking ground reticle, the gas shell falling onto it, the
    /// impact flash and shock wave, then the shell venting gas until the run ends.
    /// </summary>
    internal class GasRun : EagleRun
    {
        /// <summary>
        /// Seconds from Begin until the run destroys itself; the glow fade and the shell sinking
        /// both end at this time.
        /// </summary>
        private const float Life = 10f;
        /// <summary>
        /// Length of the trail streak at impact; it grows from 3.5 to this value during the fall.
        /// </summary>
        private const float Trail = 14f;

        private Vector3 _at, _from;
        private float _blast;
        private Transform _shell, _trail, _nose, _reticle, _core, _wave;
        private Transform[] _dashes;
        private Light _shellLight, _flash, _glow;
        private Material _reticleMat, _coreMat, _waveMat;
        private Puffs _gas;
        private float _t;
        private float _nextVent;
        private bool _hit;
        private StratagemBeacon _beacon;

        private const float ShellSize = 0.7f;
        private const float VentFor = 6f;      // how long the landed shell keeps venting.
        private const float SinkFor = 1.5f;
        private const int Dashes = 20;         // reticle dashes around the blast radius.
        private const int Roll = 28;           // low rolling clouds at impact.
        private const int Plume = 8;           // rising plume clouds at impact.

        /// <summary>
        /// Example: radius 3 gives _blast = 3.5 hex widths, which sizes the reticle ring, the
        /// lights, the core and the wave.
        /// </summary>
        internal override void Begin(Vector3 at, int radius, int layer)
        {
            _at = at;
            _blast = (radius + 0.5f) * Barrage380.HexWidth;
            gameObject.layer = layer;
            transform.position = at;
            _from = ShellRun.StartPoint(at, 12f);

            _gas = new Puffs(transform);
            // Registers the impact time rather than the current time, so GasStrike.ArrivalDelay
            // sees a negative age before the shell lands and delays gas seeds by that wait plus
            // the spread time.
            GasStrike.Bursts(at, Time.time + GasStrike.ImpactAt);
            Build();
            Sfx.Say("vo_orbital");
            Sfx.EndAt("gas_whistle", GasStrike.ImpactAt);
        }

        private void Build()
        {
            _beacon = new StratagemBeacon(transform, "Gas");
            _reticle = new GameObject("Reticle").transform;
            _reticle.SetParent(transform, false);
            _reticleMat = Barrage380.Glow("GasReticle", Color.clear);
            _dashes = new Transform[Dashes];
            for (int i = 0; i < Dashes; i++)
                _dashes[i] = Barrage380.Piece(_reticle, "Dash" + i, SentryModel.Cube, _reticleMat,
                    Vector3.zero, new(0.14f, 0.03f, 0.55f));

            // The shell: armored body with green bands, a steel cap and a glowing nose.
            _shell = new GameObject("Shell").transform;
            _shell.SetParent(transform, false);
            _shell.localScale = Vector3.one * ShellSize;
            Barrage380.Piece(_shell, "Body", SentryModel.Prism(12), SentryModel.Armor, new(0f, 0.9f, 0f), new(0.42f, 1.5f, 0.42f));
            Barrage380.Piece(_shell, "Band", SentryModel.Prism(12), SentryModel.Trim, new(0f, 0.45f, 0f), new(0.45f, 0.1f, 0.45f));
            Barrage380.Piece(_shell, "Band2", SentryModel.Prism(12), GasStrike.Band, new(0f, 0.62f, 0f), new(0.45f, 0.1f, 0.45f));
            Barrage380.Piece(_shell, "Cap", SentryModel.Prism(12), SentryModel.Steel, new(0f, 1.6f, 0f), new(0.3f, 0.1f, 0.3f));
            _nose = Barrage380.Piece(_shell, "Nose", SentryModel.Sphere, GasStrike.Nose, new(0f, 0.08f, 0f), new(0.4f, 0.65f, 0.4f));
            _trail = Barrage380.Piece(_shell, "Trail", SentryModel.Prism(8), GasStrike.Streak, Vector3.zero, Vector3.one);   // streak length = live speed
            _shellLight = Barrage380.PointLight(_shell, Vector3.zero, GasStrike.Gas, 7f, 3f);

            // Turns the shell's local down onto the flight direction, so the nose leads and the
            // trail, which extends along local up, streams back along the path.
            _shell.rotation = Quaternion.FromToRotation(Vector3.down, (_at - _from).normalized);
            _shell.position = _from;

            // Copies the run's layer onto every child, inactive ones included, because the pieces
            // are created on the default layer.
            foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = gameObject.layer;
        }

        private void Update()
        {
            // Leaves the battle with no cleanup beyond OnDestroy.
            if (EagleRun.BattleLeft) { Destroy(gameObject); return; }
            _t += Time.deltaTime;
            // The beacon's fade factor stays 1 until _t = 1.1 and falls to 0 at 1.4; once its
            // Update returns false the beacon is dropped and no longer updated.
            if (_beacon != null && !_beacon.Update(_t, Mathf.Clamp01((1.4f - _t) / 0.3f)))
                _beacon = null;

            if (!_hit)
            {
                float k = Mathf.Clamp01(_t / GasStrike.ImpactAt);
                // Raising k to the power 1.25 makes the shell speed up as it falls; k is clamped,
                // so at k = 1 the shell sits exactly on _at.
                _shell.position = Vector3.LerpUnclamped(_from, _at, Mathf.Pow(k, 1.25f));
                float tall = Mathf.Lerp(3.5f, Trail, k);
                _trail.localScale = new(0.18f, tall, 0.18f);
                _trail.localPosition = new(0f, 1.65f + tall * 0.5f, 0f);

                // Reticle: the dashes close in and turn while the shell falls.
                float span = 1.3f - 0.3f * k;
                // The span goes from 1.3 to 1.0 of the blast radius while the ring turns through
                // 30 degrees, so the dashes close onto the blast radius at impact.
                float spin = k * 30f * Mathf.Deg2Rad;
                for (int i = 0; i < _dashes.Length; i++)
                {
                    float a = i * 2f * Mathf.PI / _dashes.Length + spin;
                    Vector3 p = _at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * _blast * span;
                    // Each dash is placed on the ground under its own point, 0.07 above it, so the
                    // ring follows uneven terrain.
                    _dashes[i].position = new(p.x, Barrage380.GroundY(p, _at.y) + 0.07f, p.z);
                    _dashes[i].rotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f);
                }
                float rate = Mathf.Lerp(0.3f, 0.12f, k);                // blink, accelerating to the bang
                // Each dash is lit for the first 60% of every period; at the start that is 0.18 s
                // lit and 0.12 s dim, shrinking to a period of 0.12 s at impact. The alpha fades
                // in over the first 0.15 s.
                bool lit = Mathf.Repeat(_t, rate) < rate * 0.6f;
                _reticleMat.color = new(GasStrike.Pale.r, GasStrike.Pale.g, GasStrike.Pale.b,
                    Mathf.Clamp01(_t / 0.15f) * (lit ? 0.95f : 0.4f));

                // Impact runs on the frame _t reaches ImpactAt, and it sets _hit, so it never runs
                // twice.
                if (_t >= GasStrike.ImpactAt) Impact();
            }
            else
            {
                // Everything after impact is timed from u, the seconds since impact.
                float u = _t - GasStrike.ImpactAt;
                // Impact core: a short bright pulse.
                float pulse = Mathf.Clamp01(u / 0.08f) * (1f - Mathf.Clamp01((u - 0.08f) / 0.25f));
                // The pulse rises from 0 to 1 over 0.08 s and falls back to 0 by u = 0.33; the
                // 0.01 floor keeps the scale from reaching zero.
                _core.localScale = Vector3.one * Mathf.Max(0.01f, _blast * 0.4f * pulse);
                _coreMat.color = new(GasStrike.Pale.r, GasStrike.Pale.g, GasStrike.Pale.b, 0.85f * pulse);
                // Shock wave ring expanding and fading out.
                float wk = Mathf.Clamp01(u / 0.55f);
                _wave.localScale = new(0.5f + _blast * 1.05f * wk, 1f, 0.5f + _blast * 1.05f * wk);
                _waveMat.color = new(GasStrike.Gas.r, GasStrike.Gas.g, GasStrike.Gas.b, 0.65f * (1f - wk));
                // The ring reaches 0.5 + 1.05 × _blast at u = 0.55, fully faded, and is hidden
                // from then on.
                _wave.gameObject.SetActive(wk < 1f);
                _flash.intensity = Mathf.MoveTowards(_flash.intensity, 0f, Time.deltaTime * 12f);
                // The glow ramps up over 0.4 s and fades over the last 2 s of Life, from _t = 8 to
                // 10.
                _glow.intensity = 1.4f * Mathf.Clamp01(u / 0.4f) * Mathf.Clamp01((Life - _t) / 2f);

                if (_shell != null)
                {
                    // The landed shell vents small rising puffs, then sinks into the ground.
                    if (u < VentFor && _t >= _nextVent)
                    {
                        _nextVent = _t + Random.Range(0.15f, 0.25f);
                        // The vent point is the shell's top, given relative to the run's position.
                        var at = _shell.TransformPoint(new Vector3(0f, 1.7f, 0f)) - transform.position;
                        var d = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)).normalized;
                        _gas.Add(at, d * Random.Range(0.6f, 1.2f) + Vector3.up * Random.Range(0.5f, 0.9f),
                            Random.Range(0.5f, 0.8f), Random.Range(1.6f, 2.2f),
                            0.55f, Color.Lerp(GasStrike.Gas, GasStrike.Pale, Random.value * 0.5f));
                    }
                    // Sinking starts at _t = 8.5 and ends at 10, when Life ends; the shell drops
                    // from 0.45 to 1.36 below the impact point.
                    float sink = Mathf.Clamp01((_t - 8.5f) / SinkFor);
                    if (sink > 0f) _shell.position = _at + Vector3.down * (0.45f + 0.91f * sink);
                }
            }
            _gas.Update(_t);
            if (_t >= Life) Destroy(gameObject);
        }

        /// <summary>Impact: the shell lands, the flash, core and wave start, and the gas
        /// rolls out low with a smaller plume rising on top.</summary>
        private void Impact()
        {
            _hit = true;
            // Destroying the reticle root also removes every dash.
            Destroy(_reticle.gameObject);
            CameraController.instance?.Shake(ShakeIntensity.Low);
            // If the impact sound plays, the cloud sound is layered on it; if not, the Pop effect
            // stands in, reached through VisualEffectManager's static field "instance" by
            // reflection.
            if (Sfx.Play("gas_impact", 1f))
                Sfx.Play("gas_cloud", 0.8f, 0.4f);
            else if (GasStrike.Pop != null)
            {
                var effects = AccessTools.Field(typeof(VisualEffectManager), "instance")?.GetValue(null) as VisualEffectManager;
                if (effects != null)
                    effects.CreateVisualEffect(GasStrike.Pop, _at, true);
            }

            Destroy(_trail.gameObject);
            Destroy(_nose.gameObject);
            Destroy(_shellLight.gameObject);
            // The landed shell gets a random heading and a tilt of up to 14 degrees, half buried.
            _shell.rotation = Quaternion.Euler(Random.Range(-14f, 14f), Random.Range(0f, 360f), Random.Range(-14f, 14f));
            _shell.position = _at + Vector3.down * 0.45f;
            // The first vent puff comes 0.3 s after impact.
            _nextVent = _t + 0.3f;

            _flash = Barrage380.PointLight(transform, new(0f, 1.2f, 0f), GasStrike.Gas, _blast * 2f, 6f);
            _glow = Barrage380.PointLight(transform, new(0f, 1.5f, 0f), GasStrike.Gas, _blast * 1.6f, 0f);
            _coreMat = Barrage380.Glow("GasCore", Color.clear, texture: HellpodDrop.SmokeTex);
            _core = Barrage380.Piece(transform, "Core", SentryModel.Sphere, _coreMat, new(0f, 0.5f, 0f), Vector3.one * 0.01f);
            _waveMat = Barrage380.Glow("GasWave", Color.clear);
            _wave = Barrage380.Piece(transform, "Wave", Barrage380.Ring, _waveMat, new(0f, 0.12f, 0f), Vector3.one * 0.5f);

            // The air burst rolls a broad cover outward.
            for (int i = 0; i < Roll; i++)
            {
                // The puffs are spread evenly, one every 2π/28 radians, each shifted by up to 0.7
                // of a step so the ring looks uneven.
                float a = (i + Random.value * 0.7f) * Mathf.PI * 2 / Roll;
                var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                _gas.Add(d * 0.5f + Vector3.up * 0.35f, d * (_blast * 2.5f) * Random.Range(0.7f, 0.95f) + Vector3.up * Random.Range(0.05f, 0.2f),
                    Random.Range(1.6f, 2.4f), Random.Range(3f, 4.2f), 0.7f,
                    Color.Lerp(GasStrike.Gas, GasStrike.Olive, Random.value));
            }
            // Then the smaller plume bursting upward.
            for (int i = 0; i < Plume; i++)
                _gas.Add(new(Random.Range(-0.4f, 0.4f), 0.5f + 0.35f * i, Random.Range(-0.4f, 0.4f)),
                    new(Random.Range(-0.25f, 0.25f), Random.Range(0.6f, 1.2f), Random.Range(-0.25f, 0.25f)),
                    Random.Range(1.8f, 2.6f) + 0.1f * i, Random.Range(3.5f, 5f), 0.6f,
                    Color.Lerp(GasStrike.Olive, GasStrike.Gas, Random.value * 0.6f));
        }

        private void OnDestroy()
        {
            _gas?.Clear();
            _beacon?.Dispose();
            // Only the three materials made by this run are destroyed; the shell's materials come
            // from cached shared properties and are left alone.
            foreach (var m in new[] { _reticleMat, _coreMat, _waveMat })
                if (m != null) Destroy(m);
        }
    }
}
