/*
 * Plays a whole napalm strike on its own object from Begin until 7 s have passed or the battle is
 * left. Begin stores the target and a scaled radius, takes the flight line, builds the jet with
 * five canisters in its bay, and runs Step(0) so the first frame is already posed. Each Step then
 * advances, in order, the beacon, jet, canisters, splashes, gel blobs, wall of fire, glow light
 * and smoke. A canister leaves the bay at its release time and falls for 0.55 s. On landing, Burst
 * spawns a splash, flames, smoke and gel blobs and moves the one shared glow light there.
 * OnDestroy clears the smoke, splash materials, jet and beacon.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HelldiverTree
{
    // The Eagle's napalm run: the jet passes over the target along the flight
    // line and drops five canisters, one every 0.08 s. Each one bursts into a
    // splash, gel blobs, fire and smoke, and a wall of fire then runs along
    // the line for about a second.
    internal class NapalmRun : EagleRun
    {
        private const float Speed = 30f;
        private const float Altitude = 6f;
        /// <summary>
        /// Time at which the jet is straight over the target: JetAt(Over) puts it at the target's
        /// horizontal spot.
        /// </summary>
        private const float Over = 1f;
        private const float Life = 7f;
        private const float JetFrom = -30f;
        /// <summary>
        /// Time at which the jet is disposed.
        /// </summary>
        private const float JetGone = 2.6f;
        private readonly List<Canister> _canisters = new List<Canister>();
        private readonly List<Blob> _blobs = new List<Blob>();
        private readonly List<Splash> _splashes = new List<Splash>();
        private Vector3 _at;
        private Vector3 _dir;
        private float _r;
        private float _t;
        private float _nextWall;
        private StratagemBeacon _beacon;
        private EagleJet _eagle;
        private Light _glow;
        private Puffs _smoke;

        internal override void Begin(Vector3 at, int radius, int layer)
        {
            _at = at;
            // Example: radius 2 gives (2.5)·1.47 = 3.675, the spread used for canister spots, the
            // wall of fire and the light range.
            _r = (radius + 0.5f) * 1.47f;
            gameObject.layer = layer;
            transform.position = at;
            _dir = EagleJet.FlightLine();
            _smoke = new Puffs(transform);
            _beacon = new StratagemBeacon(transform, "Napalm");

            Sfx.Say("vo_eagle");
            Sfx.Play("eagle_flyby");
            Sfx.EndAt("napalm_incoming", 1.34f);
            Pilot(Napalm.ImpactAt);
            BuildJet();
            // Runs after BuildJet so the jet and canister parts, including inactive ones, take the
            // layer too.
            foreach (Transform part in GetComponentsInChildren<Transform>(true))
                part.gameObject.layer = layer;
            // Poses everything for t = 0 before the first frame renders.
            Step(0f);
        }

        /// <summary>
        /// Ground height under p, from GroundY with the target's height as its second argument.
        /// </summary>
        private float Ground(Vector3 p) => Barrage380.GroundY(p, _at.y);

        // Dead level over the target, then into the climb shortly after.
        private Vector3 JetAt(float t)
        {
            float climb = Mathf.Max(0f, t - 1.1f);
            // Example: at t = 0 the jet is 30 back along the line at altitude 6. At t = 1 it is
            // over the target. At t = 2.1 the climb is 1, so it is 33 past at altitude 13.
            return _at + _dir * (Speed * (t - Over)) + Vector3.up * (Altitude + 7f * climb * climb);
        }

        private void BuildJet()
        {
            _eagle = new EagleJet(transform, _at, _r);

            // Five canisters hang in the bay and are released 0.08 s apart;
            // each lands at its own spot spread along the flight line.
            Quaternion rot = EagleJet.Along;
            Vector3[] bay =
            {
                new Vector3(-1.05f, -0.28f, -0.35f), new Vector3(1.05f, -0.28f, -0.35f),
                new Vector3(0f, -0.38f, 0.1f), new Vector3(-0.6f, -0.3f, -0.15f),
                new Vector3(0.6f, -0.3f, -0.15f),
            };
            for (int k = 0; k < 5; k++)
            {
                // This is the landing time, 1.34–1.66 s. Release is kept 0.55 s earlier so the
                // fall ends exactly then; canister 0 leaves at 0.79 and lands at 1.34.
                float release = 1.34f + 0.08f * k;
                Canister c = new Canister
                {
                    T = CanisterModel(_eagle.Root, bay[k], rot), Index = k,
                    Release = release - 0.55f,
                    Offset = Mathf.Lerp(-0.8f, 0.8f, k / 4f) * _r,
                };
                Vector3 g = _at + _dir * c.Offset;
                // The landing point is set once, at ground height under its spot on the flight
                // line.
                c.To = new Vector3(g.x, Ground(g), g.z);
                _canisters.Add(c);
            }
        }

        private static Transform CanisterModel(Transform parent, Vector3 at, Quaternion rot)
        {
            // A fuel drum: body, band, nose cap and two crossed fins.
            Transform t = new GameObject("Canister").transform;
            t.SetParent(parent, false);
            t.localPosition = at;
            t.localRotation = rot;
            Barrage380.Piece(t, "Body", SentryModel.Prism(10), SentryModel.Dark, Vector3.zero, new Vector3(0.24f, 0.9f, 0.24f));
            Barrage380.Piece(t, "Band", SentryModel.Prism(10), SentryModel.Trim, new Vector3(0f, 0.22f, 0f), new Vector3(0.26f, 0.07f, 0.26f));
            Barrage380.Piece(t, "Nose", SentryModel.Sphere, SentryModel.Dark, new Vector3(0f, 0.45f, 0f), new Vector3(0.24f, 0.3f, 0.24f));
            Barrage380.Piece(t, "FinA", SentryModel.Cube, SentryModel.Armor, new Vector3(0f, -0.42f, 0f), new Vector3(0.4f, 0.16f, 0.03f));
            Barrage380.Piece(t, "FinB", SentryModel.Cube, SentryModel.Armor, new Vector3(0f, -0.42f, 0f), new Vector3(0.03f, 0.16f, 0.4f));

            return t;
        }

        private void Update()
        {
            if (BattleLeft)
            {
                Object.Destroy(gameObject);
                return;
            }
            _t += Time.deltaTime;
            Step(Time.deltaTime);
        }

        private void Step(float dt)
        {
            // The beacon fades over 0.5 s after impact and is dropped as soon as its Update
            // returns false.
            if (_beacon != null && !_beacon.Update(_t, 1f - Mathf.Clamp01((_t - Napalm.ImpactAt) / 0.5f))) _beacon = null;
            UpdateJet();
            UpdateCanisters();
            UpdateSplashes(dt);
            UpdateBlobs(dt);

            // The wall of fire: flames thrown along the line every 0.09 s
            // for 1.1 s.
            float wallAt = 1.66f;
            // Open from 1.66 s, when the last canister lands, to 2.76 s. One flame every 0.09 s
            // gives about a dozen.
            if (_t > wallAt && _t < wallAt + 1.1f && _t >= _nextWall)
            {
                _nextWall = _t + 0.09f;
                float tail = Random.Range(-0.85f, 0.85f) * _r;
                // Perpendicular to the flight line; flames scatter up to 0.8 either side of it.
                Vector3 side = Vector3.Cross(Vector3.up, _dir);
                Fire(_dir * tail + side * Random.Range(-0.8f, 0.8f), 1f);
            }

            if (_glow != null)
            {
                float burst = Mathf.Clamp01((_t - Napalm.ImpactAt) / 5.5f);
                float sputter = 0.85f + 0.15f * Mathf.PerlinNoise(_t * 6f, 0.3f);
                // Intensity falls at most 18 per second from a burst's 7 but never below a floor.
                // The floor shrinks from 2.6 to 0 over the 5.5 s after impact.
                _glow.intensity = Mathf.Max(_glow.intensity - dt * 18f, 2.6f * (1f - burst) * sputter);
                // Once the wall is under way, the light drifts at 6 per second from the last burst
                // back over the target.
                if (_t > wallAt + 0.2f)
                    _glow.transform.position = Vector3.MoveTowards(_glow.transform.position,
                        _at + Vector3.up * 1.4f, dt * 6f);
            }

            _smoke.Update(_t);
            if (_t >= Life) Object.Destroy(gameObject);
        }

        private void UpdateJet()
        {
            if (_eagle == null) return;
            if (_t >= JetGone)
            {
                // The jet is disposed once and the field nulled, so later Steps return at the
                // guard.
                _eagle.Dispose();
                _eagle = null;
                return;
            }
            Vector3 p = JetAt(_t);
            // Velocity by finite difference over 0.02 s of the flight path.
            Vector3 v = (JetAt(_t + 0.02f) - p) / 0.02f;
            _eagle.Pose(p, v, 10f * Mathf.Clamp01(_t - Over), _t, (JetGone - _t) / 0.6f, Ground(p));
        }

        private void UpdateCanisters()
        {
            // Each canister leaves the bay at its release time and falls to
            // its spot over 0.55 s, then bursts.
            for (int i = _canisters.Count - 1; i >= 0; i--)
            {
                Canister c = _canisters[i];
                if (!c.Dropped)
                {
                    // A canister drops only while the jet still exists; otherwise it stays in the
                    // bay.
                    if (_t < c.Release || _eagle == null) continue;
                    c.Dropped = true;
                    // Reparented keeping its world position, so it stops following the jet.
                    c.T.SetParent(transform, true);
                    c.From = c.Last = c.T.position;
                }
                float k = Mathf.Clamp01((_t - c.Release) / 0.55f);
                // Horizontal ease 1 − 0.6(1−k)² − 0.4(1−k): 0 at k = 0, 0.65 at k = 0.5, 1 at k =
                // 1, so it covers most of the ground early.
                Vector3 flat = Vector3.Lerp(c.From, c.To, 1f - (1f - k) * (1f - k) * 0.6f - 0.4f * (1f - k));
                // Height follows k², so at k = 0.5 only a quarter of the drop is done and the fall
                // speeds up.
                float drop = Mathf.Lerp(c.From.y, c.To.y, k * k);
                Vector3 at = new Vector3(flat.x, drop, flat.z);

                // They fall nose first, spinning about their long axis.
                Vector3 fall = at - c.Last;
                // Skipped when it has barely moved, such as the first frame when From and Last are
                // equal, to avoid normalising a zero vector.
                if (fall.sqrMagnitude > 1e-6f)
                    c.T.rotation = Quaternion.FromToRotation(Vector3.up, fall.normalized)
                        * Quaternion.Euler(0f, _t * 400f + i * 70f, 0f);
                c.T.position = c.Last = at;
                if (k < 1f) continue;

                Burst(c);
                Object.Destroy(c.T.gameObject);
                // The list is walked backwards so RemoveAt does not skip the next entry.
                _canisters.RemoveAt(i);
            }
        }

        private void Burst(Canister c)
        {
            Vector3 local = c.To - _at;
            // Shakes and sound are keyed to fixed canister indices, so each plays once per run.
            if (c.Index == 0) CameraController.instance?.Shake(ShakeIntensity.Medium);
            if (c.Index == 2) CameraController.instance?.Shake(ShakeIntensity.Large);
            if (c.Index == 0) Sfx.Play("napalm_impact");

            if (c.Index == 1 || c.Index == 3)
            {
                Hellbomb.GameBoom(c.To, Sfx.Has("napalm_impact"));
            }

            // One light serves every burst: it is made on the first and moved to each newer burst
            // at intensity 7.
            if (_glow == null)
                _glow = Barrage380.PointLight(transform, Vector3.zero, new Color(1f, 0.55f, 0.2f), _r * 2.4f);
            _glow.transform.position = c.To + Vector3.up * 1.4f;
            _glow.intensity = 7f;

            // A gel splash, four flames, three smoke puffs and four gel blobs.
            Material gel = Barrage380.Glow("NapalmSplash", new Color(1f, 0.55f, 0.15f, 0.85f), HellpodDrop.SmokeTex, 3050);
            Transform splash = Barrage380.Piece(transform, "Splash", SentryModel.Sphere, gel,
                local + Vector3.up * 0.2f, Vector3.one * 0.05f, Quaternion.LookRotation(_dir, Vector3.up));
            _splashes.Add(new Splash { T = splash, M = gel, Born = _t });

            Vector3 side = Vector3.Cross(Vector3.up, _dir);
            for (int i = 0; i < 4; i++)
                Fire(local + side * Random.Range(-0.7f, 0.7f) + _dir * Random.Range(-0.4f, 0.9f), 1.25f);
            for (int i = 0; i < 3; i++)
                _smoke.Add(local + Vector3.up * (0.6f + 0.4f * i) + side * Random.Range(-0.6f, 0.6f),
                    new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(0.9f, 1.5f), Random.Range(-0.3f, 0.3f)) + _dir * 0.4f,
                    Random.Range(1.7f, 2.4f), Random.Range(3f, 4f), 0.75f, new Color(0.07f, 0.06f, 0.05f));

            // The gel blobs fly off forward and up, and fall under gravity.
            for (int b = 0; b < 4; b++)
            {
                Transform t = Barrage380.Piece(transform, "Gel", SentryModel.Sphere,
                    Napalm.Hot, local + Vector3.up * 0.3f, Vector3.one * 0.2f);
                Vector3 v = _dir * Random.Range(2.5f, 6f) + side * Random.Range(-3f, 3f)
                    + Vector3.up * Random.Range(3f, 5.5f);
                _blobs.Add(new Blob { T = t, V = v, Ground = c.To.y, Size = Random.Range(0.14f, 0.26f) });
            }
        }

        private void Fire(Vector3 local, float size)
        {
            Color flame = Color.Lerp(new Color(1f, 0.42f, 0.08f), new Color(1f, 0.82f, 0.35f), Random.value);
            // A flame here is a bright, short-lived puff in the shared smoke; size scales it.
            _smoke.Add(local + Vector3.up * 0.35f,
                new Vector3(Random.Range(-1f, 1f), Random.Range(1.2f, 2.2f), Random.Range(-1f, 1f)),
                Random.Range(1.1f, 1.7f) * size, Random.Range(0.6f, 1f), 0.9f, flame);
        }

        // The gel hits and fans out on the ground, fading as it thins.
        private void UpdateSplashes(float dt)
        {
            for (int i = _splashes.Count - 1; i >= 0; i--)
            {
                Splash sp = _splashes[i];
                float age = _t - sp.Born;
                float grow = Mathf.Clamp01(age / 0.18f);
                // grow is full at 0.18 s. spread runs from 0.15 s to 0.95 s of age, after which
                // the splash and its material are removed.
                float spread = Mathf.Clamp01((age - 0.15f) / 0.8f);
                if (spread >= 1f)
                {
                    Object.Destroy(sp.T.gameObject);
                    Object.Destroy(sp.M);
                    _splashes.RemoveAt(i);
                    continue;
                }
                float s = Mathf.Sqrt(grow);
                // Example: at spread 0.5 and full grow the scale is (2.4, 1.43, 3.4)·0.825.
                sp.T.localScale = new Vector3(2.4f * s, 1.1f * s * (1f + 0.6f * spread), 3.4f * s) * (1f - 0.35f * spread);
                Vector3 p = sp.T.localPosition;
                sp.T.localPosition = new Vector3(p.x, p.y + dt * 1.2f * spread, p.z);
                sp.M.color = Color.Lerp(new Color(1f, 0.75f, 0.35f, 0.9f), new Color(0.9f, 0.3f, 0.05f, 0f), spread);
            }
        }

        private void UpdateBlobs(float dt)
        {
            for (int i = _blobs.Count - 1; i >= 0; i--)
            {
                Blob b = _blobs[i];
                if (b.Landed < 0f)
                {
                    b.V += Vector3.down * 16f * dt;
                    Vector3 p = b.T.position + b.V * dt;
                    float g = Ground(p);
                    // A landing only counts while moving down, so the upward launch is not caught
                    // near the ground.
                    if (b.V.y < 0f && p.y <= g + 0.05f)
                    {
                        p.y = g + 0.05f;
                        b.Landed = _t;
                    }
                    b.T.position = p;
                    b.T.localScale = Vector3.one * b.Size;
                    continue;
                }
                // After landing, a blob flattens and shrinks to nothing over 1.6 s, then is
                // destroyed.
                float k = Mathf.Clamp01((_t - b.Landed) / 1.6f);
                if (k >= 1f)
                {
                    Object.Destroy(b.T.gameObject);
                    _blobs.RemoveAt(i);
                    continue;
                }
                b.T.localScale = new Vector3(b.Size * 1.8f, b.Size * 0.5f, b.Size * 1.8f) * (1f - k);
            }
        }

        private void OnDestroy()
        {
            _smoke?.Clear();
            // Splash objects are children and go with this object, but their own materials have to
            // be destroyed here.
            foreach (Splash sp in _splashes)
                if (sp.M != null) Object.Destroy(sp.M);
            _eagle?.Dispose();
            _beacon?.Dispose();
        }

        private sealed class Canister
        {
            public Transform T;
            public int Index;
            /// <summary>
            /// The time the canister leaves the bay, 0.55 s before it lands.
            /// </summary>
            public float Release;
            public float Offset;
            /// <summary>
            /// From is the world position at release; Last is the previous frame's position, used
            /// for the fall direction.
            /// </summary>
            public Vector3 From, To, Last;
            public bool Dropped;
        }

        private sealed class Blob
        {
            public Transform T;
            public Vector3 V;
            public float Ground;
            public float Size;
            /// <summary>
            /// Negative means the blob is still in the air; otherwise it holds the landing time.
            /// </summary>
            public float Landed = -1f;
        }

        private sealed class Splash
        {
            public Transform T;
            public Material M;
            public float Born;
        }
    }
}
