using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace HelldiverTree
{
    // The mine dispenser. A pod comes down under the middle of the beacons called on it, blows its cap,
    // throws one mine onto each beacon's cell, and once they are all down it digs itself back out.
    internal class MineDispenser : EagleRun
    {
        private const float Quiet       = 0.15f;  // pause after the last beacon call before the pod picks its cell
        private const float ChooseBy    = 0.7f;   // the latest the pod picks its cell
        private const float Fall        = 0.1f;   // delay from picking the cell to the start of the fall
        private const float LandAfter   = 0.65f;  // from picking the cell to touchdown
        private const float OpenAfter   = 0.85f;  // from picking the cell to the cap blowing off
        private const float Drop        = 30f;    // how much higher than the cell the pod starts
        private const float Embed       = 0.12f;  // how far the landed pod sits below the ground
        private const float HoldAfter   = 1.6f;   // after the last mine, before the pod digs back out
        private const float SinkFor     = 1.2f;
        private const float Muzzle      = 1.5f;   // height of the launcher's tubes

        internal MineKind                Kind;                    // what this mine is: every mine on this pod
        internal Vector3                 First;                   // the first call's cell, used when no shell was added
        private Vector3                  _at;                     // the ground cell under the pod
        private float                    _t;
        private float                    _launcherYaw;            // where the tubes point
        private float                    _kick;                   // the launcher's recoil
        private float                    _lastCall;
        private float                    _chooseT;                // when it chose the ground
        private bool                     _chosen;
        private bool                     _landed;
        private bool                     _opened;
        private Transform                _pod;
        private Transform                _cap;                    // the body cap that blows off
        private Transform                _launcher;
        private Transform                _beam;
        private Transform                _glow;                   // removed once it is down
        private Transform                _trail;                  // removed once it is down
        private Light                    _light;
        private Material                 _beamMat;
        private Puffs                    _smoke;
        private readonly List<MineShell> _shells = new List<MineShell>();
        private float                    _sinkAt = -1f;
        internal bool Accepting => _sinkAt < 0f;                  // beacons are still taken until the pod
                                                                  // starts to dig back out

        private float FallStart => _chooseT + Fall;
        private float Land      => _chooseT + LandAfter;
        private float Open      => _chooseT + OpenAfter;

        internal override void Begin(Vector3 at, int radius, int layer)
        {
            Init(MineKind.AntiPersonnel, at, layer);
        }

        internal void Init(MineKind kind, Vector3 at, int layer)
        {
            Kind = kind;

            // A dispenser, not a harmless beacon: the same call as every other strike marker.
            Sfx.Play("beacon");
            Sfx.Say("vo_structure");

            First = at;
            gameObject.layer = layer;
            transform.position = Mines.OnGround(at);
            _smoke = new Puffs(transform);
        }

        // One throw per beacon. `target` is the cell of the beacon that was called.
        internal MineShell Add(Vector3 target)
        {
            MineShell shell = new MineShell { Kind = Kind, Target = target, CallT = _t,
                                              Yaw = Random.Range(0f, 360f) };
            _lastCall = _t;
            _shells.Add(shell);
            return shell;
        }

        private void Update()
        {
            if (BattleLeft) { Destroy(gameObject); return; }
            float dt = Time.deltaTime;
            _t += dt;

            // The pod waits for a Quiet gap after the latest call so beacons called together share
            // one pod, but never later than ChooseBy, so a steady stream of calls cannot hold it
            // off forever.
            if (!_chosen && (_t - _lastCall >= Quiet || _t >= ChooseBy))
            {
                Choose();
            }

            if (_chosen) Pod(dt);
            Fly();
            _smoke.Update(_t);

            // _sinkAt is only set once rounds are down, so a pod whose shells never settle stays
            // until the battle is left.
            if (_sinkAt > 0f && _t >= _sinkAt + SinkFor) Destroy(gameObject);
        }

        // Where the pod puts itself: the hex cell under the middle of the beacons called on it.
        private void Choose()
        {
            _chosen = true;
            _chooseT = _t;

            Vector3 centre = Vector3.zero;
            foreach (MineShell s in _shells) centre += s.Target;
            // With no shells the centre falls back to the first call's cell; this also keeps the
            // division off a zero count.
            centre = _shells.Count > 0 ? centre / _shells.Count : First;

            HexCellManager manager = HexCellManager.instance;
            HexCell cell = manager != null ? manager.GetHexCellFromPos(centre) : null;
            // Snapping to the hex cell's own position puts the pod on a cell centre; without a
            // cell manager or a cell it sits on the ground under the average instead.
            _at = cell != null ? cell.transform.position : Mines.OnGround(centre);
            transform.position  = _at;
            Build();
        }

        private void Build()
        {
            // A green beam marking where the pod comes down.
            _beamMat = Barrage380.Glow("MineBeam", new Color(Mines.Green.r, Mines.Green.g, Mines.Green.b, 0.5f), null, 3050);
            _beam = Barrage380.Piece(transform, "Beam", SentryModel.Prism(8), _beamMat,
                                     new Vector3(0f, Drop * 0.5f, 0f), new Vector3(0.07f, Drop, 0.07f));

            // The pod: a shut armoured cylinder with a collar, a stripe and a band, starting high above the cell.
            _pod = SentryModel.Group(transform, "Pod", new Vector3(0f, Drop, 0f), new Vector3(0f, Random.Range(0f, 60f), 0f));
            SentryModel.Part(_pod, "Body",   SentryModel.Prism(6), SentryModel.Armor, new Vector3(0f, 0.6f, 0f), new Vector3(0.85f, 1.2f, 0.85f));
            SentryModel.Part(_pod, "Collar", SentryModel.Prism(6), SentryModel.Dark,  new Vector3(0f, 0.1f, 0f), new Vector3(0.95f, 0.2f, 0.95f));
            SentryModel.Part(_pod, "Stripe", SentryModel.Prism(6), Mines.Stripe,       new Vector3(0f, 0.95f, 0f), new Vector3(0.87f, 0.06f, 0.87f));
            SentryModel.Part(_pod, "Band",   SentryModel.Prism(6), SentryModel.Trim,   new Vector3(0f, 0.32f, 0f), new Vector3(0.87f, 0.05f, 0.87f));

            // The body cap the tubes come up through. It blows off as the pod opens.
            _cap = SentryModel.Group(_pod, "Cap", Vector3.zero, Vector3.zero);
            SentryModel.Part(_cap, "Lid", SentryModel.Prism(6), SentryModel.Armor, new Vector3(0f, 1.26f, 0f), new Vector3(0.82f, 0.12f, 0.82f));
            SentryModel.Part(_cap, "Top", SentryModel.Prism(6), SentryModel.Dark,  new Vector3(0f, 1.36f, 0f), new Vector3(0.5f, 0.1f, 0.5f));

            // The dispenser itself: a turret, and four tubes on it.
            _launcher = SentryModel.Group(_pod, "Launcher", new Vector3(0f, 0.95f, 0f), Vector3.zero);
            SentryModel.Part(_launcher, "Turret", SentryModel.Prism(8), SentryModel.Dark, new Vector3(0f, 0.15f, 0f), new Vector3(0.45f, 0.3f, 0.45f));
            for (int i = 0; i < 4; i++)
            {
                SentryModel.Part(_launcher, "Tube" + i, SentryModel.Prism(8), SentryModel.Steel,
                                 new Vector3(i % 2 == 0 ? -0.09f : 0.09f, 0.42f, i < 2 ? 0.02f : 0.16f),
                                 new Vector3(0.12f, 0.36f, 0.12f), new Vector3(-30f, 0f, 0f));
            }

            // A glow under the pod and a trail above it while it falls, and its light.
            _glow = SentryModel.Part(_pod, "Glow", SentryModel.Sphere, SentryModel.FlashFire,
                                     new Vector3(0f, -0.05f, 0f), new Vector3(0.9f, 0.45f, 0.9f));
            _trail = SentryModel.Part(_pod, "Trail", SentryModel.Prism(8), Hellbomb.Streak,
                                      new Vector3(0f, 5.4f, 0f), new Vector3(0.18f, 8f, 0.18f));
            _light = Barrage380.PointLight(transform, new Vector3(0f, 0.8f, 0f),
                                           new Color(1f, 0.8f, 0.5f), 5f, 0f);

            foreach (Transform t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = gameObject.layer;
            foreach (MeshRenderer m in GetComponentsInChildren<MeshRenderer>(true))
            {
                m.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        // ------------------------------------------------------------------
        // The pod: descend, thump, open, dispense, and dig back out.
        // ------------------------------------------------------------------
        private void Pod(float dt)
        {
            if (_beam != null)
            {
                // The beam flickers, and shrinks away over the first moments after the pod lands.
                float k = 1f - Mathf.Clamp01((_t - Land) / 0.3f);
                float r = 0.07f * k * (1f + 0.25f * Mathf.Sin(_t * 30f));
                _beam.localScale = new Vector3(r, Drop, r);
                if (k <= 0f) { Destroy(_beam.gameObject); _beam = null; }
            }

            if (!_landed)
            {
                // Fall: accelerating down onto the cell, ending a little below the ground.
                float f = Mathf.Clamp01((_t - FallStart) / (Land - FallStart));
                // f runs 0 to 1 between FallStart and Land, and f*f makes it accelerate: at f =
                // 0.5 the pod is at 30 * 0.75 - 0.06 = 22.44 above the cell, and at f = 1 it is at
                // -Embed.
                _pod.localPosition = new Vector3(0f, Drop * (1f - f * f) - Embed * f, 0f);
                if (_t >= Land) Touchdown();
            }
            else if (!_opened)
            {
                // Settle: it rises half way back out of the ground before it opens.
                float s = Mathf.Clamp01((_t - Land) / 0.2f);
                // s runs over 0.2s after landing, lifting the pod from -0.12 to -0.06, the same
                // height the dig-out starts from below.
                _pod.localPosition = new Vector3(0f, -Embed * (1f - 0.5f * s), 0f);
                if (_t >= Open) BlowCap();
            }
            else
            {
                // Dispensing: the launcher rises out of the pod, recoils as each round goes and turns
                // towards the cell of the last round fired.
                float q = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_t - Open) / 0.15f));
                _kick = Mathf.MoveTowards(_kick, 0f, dt * 0.8f);
                _launcher.localPosition = new Vector3(0f, 0.95f + 0.3f * q - _kick, 0f);
                _launcher.rotation = Quaternion.Slerp(_launcher.rotation,
                                                      Quaternion.Euler(0f, _launcherYaw, 0f), dt * 25f);

                // Burying starts only once there is nothing left in the air: HoldAfter after the last
                // round lands.
                if (_sinkAt < 0f && _shells.Count > 0)
                {
                    // Only checked while Accepting and once at least one shell exists; an empty
                    // list would make All true and Max throw.
                    if (_shells.All(s => s.Landed || s.Gone))
                    {
                        // Measured from the latest landing time, not from now, so a round that
                        // landed long ago does not delay the dig-out any further.
                        _sinkAt = _shells.Max(s => s.LandT) + HoldAfter;
                    }
                }
                if (_sinkAt > 0f && _t >= _sinkAt)
                {
                    float g = Mathf.Clamp01((_t - _sinkAt) / SinkFor);
                    // From -0.06 the pod sinks 1.6 more over SinkFor, accelerating: half way
                    // through it is at -0.06 - 0.4 = -0.46.
                    _pod.localPosition = new Vector3(0f, -0.06f - 1.6f * g * g, 0f);
                    // About ten puffs a second on average, independent of frame rate while dt
                    // stays small.
                    if (Random.value < dt * 10f)
                    {
                        _smoke.Add(new Vector3(Random.Range(-0.5f, 0.5f), 0.1f, Random.Range(-0.5f, 0.5f)),
                                   new Vector3(Random.Range(-0.6f, 0.6f), 0.3f, Random.Range(-0.6f, 0.6f)),
                                   0.6f, 1.2f, 0.6f, new Color(0.55f, 0.5f, 0.44f));
                    }
                }
            }

            if (_light != null) _light.intensity = Mathf.MoveTowards(_light.intensity, 0f, dt * 12f);
        }

        // The thump as it lands: the impact sound, a camera shake and a ring of dust kicked outward.
        private void Touchdown()
        {
            _landed = true;
            Sfx.Play("hellpod_impact", 0.7f);

            _pod.localPosition = new Vector3(0f, -Embed, 0f);
            if (_glow != null)  Destroy(_glow.gameObject);
            if (_trail != null) Destroy(_trail.gameObject);
            _light.intensity = 5f;
            if (CameraController.instance != null) CameraController.instance.Shake(ShakeIntensity.Low);

            for (int i = 0; i < 9; i++)
            {
                float a = (i + Random.value * 0.6f) * Mathf.PI * 2f / 9f;
                Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                _smoke.Add(d * 0.45f + Vector3.up * 0.12f, d * Random.Range(1.4f, 2.2f) + Vector3.up * Random.Range(0.2f, 0.5f),
                           Random.Range(0.8f, 1.1f), Random.Range(1.2f, 1.8f), 0.85f,
                           new Color(0.55f, 0.51f, 0.46f));
            }
        }

        // The cap comes off: it is thrown as scrap and a few puffs of smoke go up from the opening.
        private void BlowCap()
        {
            _opened = true;
            Sfx.Play("mine_dispense");
            _light.intensity = 2.5f;

            Scrap.Scatter(_cap, _cap.TransformPoint(0f, 1.3f, 0f), _at.y, 0.45f);
            _cap.gameObject.SetActive(false);
            for (int i = 0; i < 3; i++)
            {
                _smoke.Add(new Vector3(Random.Range(-0.2f, 0.2f), 1.4f, Random.Range(-0.2f, 0.2f)),
                           new Vector3(Random.Range(-0.4f, 0.4f), 0.8f, Random.Range(-0.4f, 0.4f)),
                           0.5f, 1f, 0.55f, new Color(0.7f, 0.7f, 0.68f));
            }
        }

        // ------------------------------------------------------------------
        // Each round: out of its tube and over to its own cell.
        // ------------------------------------------------------------------
        private void Fly()
        {
            Vector3 muzzle = _at + Vector3.up * Muzzle;

            foreach (MineShell s in _shells)
            {
                // Adopted shells now belong to a beacon, so the pod stops moving them.
                if (s.Gone || s.Adopted) continue;

                if (!s.Launched)
                {
                    if (!_opened) continue;

                    // Each is fired so that it lands 2.2s after its beacon was called.
                    float dist = Mines.Flat(s.Target - _at);
                    // Flight time grows with flat distance: a cell 5 away takes 0.28 + 0.3 =
                    // 0.58s.
                    float flight = 0.28f + 0.06f * dist;
                    // Held back until CallT + 2.2 - flight so it lands at CallT + 2.2; a shell
                    // whose time has passed fires as soon as the pod is open.
                    if (_t < s.CallT + 2.2f - flight) continue;
                    Launch(s, muzzle, flight, dist);
                }

                if (s.T == null) continue;
                if (!s.Landed)
                {
                    float p = Mathf.Clamp01((_t - s.LaunchT) / (s.LandT - s.LaunchT));
                    // The arc adds 4*Arc*p*(1-p), which is zero at both ends and peaks at Arc half
                    // way.
                    s.T.position = Vector3.Lerp(s.From, s.Target, p) + Vector3.up * (4f * s.Arc * p * (1f - p));
                    // Two full forward tumbles over the flight, ending level so Settle's rotation
                    // matches.
                    s.T.rotation = Quaternion.Euler(720f * p, s.Yaw, 0f);
                    if (p >= 1f) Settle(s);
                }
                else
                {
                    // Landed: one small bounce, and it is dropped if no beacon has taken it within 3s.
                    float t = _t - s.LandT;
                    // One bounce 0.12 high over 0.18s; after that the sine is clamped at pi and
                    // the mine rests on the target.
                    s.T.position = s.Target + Vector3.up * (0.12f * Mathf.Max(0f, Mathf.Sin(Mathf.Clamp01(t / 0.18f) * Mathf.PI)));
                    // A shell no beacon has adopted within 3s of landing is dropped.
                    if (t > 3f) s.Drop();
                }
            }
        }

        private void Launch(MineShell s, Vector3 muzzle, float flight, float dist)
        {
            s.Launched = true;
            s.LaunchT  = _t;
            s.LandT    = _t + flight;
            s.From     = muzzle;
            s.Arc      = 0.6f + 0.22f * dist;

            Vector3 dir = s.Target - _at; dir.y = 0f;
            // A target straight under the muzzle has no direction, so the launcher keeps its last
            // yaw.
            if (dir.sqrMagnitude > 0.001f) _launcherYaw = Quaternion.LookRotation(dir).eulerAngles.y;
            _kick = 0.08f;

            s.T = new GameObject("HD_MineShell").transform;
            s.T.SetParent(transform, true);
            s.T.gameObject.layer = gameObject.layer;
            s.T.position = muzzle;
            Mines.BuildMine(s.T, Kind, out _);

            _smoke.Add(muzzle - _at + Vector3.up * 0.1f, new Vector3(dir.normalized.x, 0.6f, dir.normalized.z) * 0.8f,
                       0.4f, 0.7f, 0.6f, new Color(0.75f, 0.75f, 0.72f));
            _light.intensity = Mathf.Max(_light.intensity, 1.5f);
        }

        private void Settle(MineShell s)
        {
            s.Landed   = true;
            s.T.position = s.Target;
            s.T.rotation = Quaternion.Euler(0f, s.Yaw, 0f);
            _smoke.Add(s.Target - _at + Vector3.up * 0.08f, new Vector3(Random.Range(-0.3f, 0.3f), 0.25f, Random.Range(-0.3f, 0.3f)),
                       0.45f, 0.8f, 0.6f, new Color(0.55f, 0.5f, 0.44f));
        }

        private void OnDestroy()
        {
            // Shells a beacon took over are left to it; all others are dropped with the pod.
            foreach (MineShell s in _shells) if (!s.Adopted) s.Drop();
            _smoke?.Clear();
            if (_beamMat != null) Destroy(_beamMat);
        }
    }
}
