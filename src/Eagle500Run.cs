/*
 * Runs one 500 kg Eagle strike from call-in to cleanup, with _t, the seconds since Begin, as the
 * single clock. Begin fixes the target, blast radius, heading and screen offset, then builds the
 * beacon, reticle, jet and the bomb hung under the jet. Update advances _t and calls Step, which
 * flies the jet, shrinks the reticle and, from 1.0 s, dives the detached bomb onto the target. At
 * ImpactAt, Impact swaps those for blast pieces that Blast animates against time since impact. The
 * object destroys itself at Life, and OnDestroy releases smoke, jet, beacon and the materials it
 * created.
 */
using UnityEngine;

namespace HelldiverTree;

/// <summary>
/// One 500 kg bomb from the Eagle-1 flyby; not public.
/// </summary>
internal class Eagle500Run : EagleRun
{
    /// <summary>
    /// Times are seconds on the _t clock: the bomb drops at Over - Lead = 1.0 s, the jet passes
    /// over the target at Over = 1.3 s, leaves at JetGone and the whole run ends at Life. Over and
    /// Lead also set the reticle radius, which shrinks from 1.3 to 1.0 times _r. ScreenTop,
    /// MinLift, ScreenLift and MaxPull bound the screen correction in TowardCamera, and Tilt is the
    /// random heading spread in degrees.
    /// </summary>
    private const float Speed = 14f, Lead = 0.3f, Over = 1.3f, Life = 14f,
        ScorchFade = 4f, DiveFrom = 8f, Level = 5.5f, Climb = 5f, JetGone = 3.2f,
        ScreenLift = 2.5f, ScreenTop = 0.72f, MinLift = 0.4f, MaxPull = 16f,
        Tilt = 8f, EmbersFor = 7f;
    /// <summary>
    /// Seconds after impact at which each game-side explosion fires; Blast works through them with
    /// _booms.
    /// </summary>
    private static readonly float[] BoomAt = { 0f, 0.12f, 0.26f };
    private const int Dashes = 28;
    /// <summary>
    /// _at is the target, _dir the flat heading, _pull the screen offset; _from, _last and _side
    /// are set at the drop and used by the dive.
    /// </summary>
    private Vector3 _at, _dir, _from, _last, _pull, _side;
    /// <summary>
    /// _r is the blast radius in world units; _t counts seconds since Begin.
    /// </summary>
    private float _r, _t;
    private bool _dropped, _hit, _secondShake;
    private int _booms;
    private EagleJet? _eagle;
    private StratagemBeacon? _beacon;
    private Transform? _bomb, _streak, _reticle, _core, _fire, _flashDisc, _wave, _dust,
        _embers, _scorch, _ash;
    private Transform[] _dashes = null!;
    private Light? _flash;
    private Material? _reticleMat, _streakMat, _coreMat, _fireMat, _flashMat, _waveMat,
        _dustMat, _emberMat, _scorchMat, _ashMat;
    private Puffs? _smoke;

    internal override void Begin(Vector3 at, int radius, int layer)
    {
        _at = at;
        // Grid radius to world radius, e.g. radius 2 gives (2 + 0.5) * 1.47 = 3.675.
        _r = (radius + 0.5f) * 1.47f;
        gameObject.layer = layer;
        transform.position = at;
        _dir = FlightLine(_at);
        _pull = TowardCamera(_at, 5.95f);
        _smoke = new Puffs(transform);
        _beacon = new StratagemBeacon(transform, "500kg");
        Sfx.Say("vo_eagle");
        Sfx.Play("eagle_flyby");
        Sfx.EndAt("bomb500_fall", ImpactAt);
        Pilot(ImpactAt);
        BuildReticle();
        _eagle = new EagleJet(transform, _at, _r);
        _bomb = BombModel(_eagle.Root);
        // Runs after the reticle, jet and bomb exist so all of their children take the given
        // layer.
        foreach (Transform t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        // Poses everything at _t = 0 so nothing shows at a default spot before the first Update.
        Step();
    }

    /// <summary>
    /// Ground height under p from Barrage380.GroundY, given the target height as its second
    /// argument.
    /// </summary>
    private float Ground(Vector3 p) => Barrage380.GroundY(p, _at.y);

    /// <summary>How far the whole run slides toward its camera foot to stay on the lower screen.</summary>
    private static Vector3 TowardCamera(Vector3 at, float height)
    {
        // Returns zero, so no shift, for a missing or perspective camera, one looking straight
        // down, one whose screen up has no pull away from the viewer, or a target well off screen.
        Camera? cam = Camera.main;
        if (cam == null || !cam.orthographic) return Vector3.zero;
        Vector3 toward = -cam.transform.forward;
        toward.y = 0f;
        if (toward.sqrMagnitude < 0.01f) return Vector3.zero;
        toward.Normalize();
        Vector3 screenUp = cam.transform.up;
        float vertical = Vector3.Dot(Vector3.up, screenUp);
        float depth = Vector3.Dot(toward, screenUp);
        if (depth > -0.05f) return Vector3.zero;
        // Viewport y of the target; rejecting values past 1.5 or below -0.5 keeps far off-screen
        // targets from being pulled.
        float have = cam.WorldToViewportPoint(at).y;
        if (have > 1.5f || have < -0.5f) return Vector3.zero;
        // need is how far above the target the jet may appear on screen, in world units: with
        // orthographicSize 10 and the target at viewport y 0.5 it is (0.72 - 0.5) * 20 = 4.4,
        // clamped to 2.5.
        float need = Mathf.Clamp((ScreenTop - have) * 2f * cam.orthographicSize, MinLift, ScreenLift);
        // Lifting by height raises the screen image by height * vertical, and sliding d toward the
        // camera moves it by d * depth, which is negative; d solves height * vertical + d * depth
        // = need. With vertical 0.7, depth -0.7, height 5.95 and need 2.5 that is (2.5 - 4.165) /
        // -0.7 ≈ 2.38.
        return toward * Mathf.Clamp((need - height * vertical) / depth, 0f, MaxPull);
    }

    /// <summary>Flat heading across the screen, slightly tilted at random; the side depends on where the target sits.</summary>
    private static Vector3 FlightLine(Vector3 at)
    {
        Camera? cam = Camera.main;
        Vector3 right = cam != null ? cam.transform.right : Vector3.right;
        right.y = 0f;
        if (right.sqrMagnitude < 0.01f) right = Vector3.right;
        right = Quaternion.Euler(0f, Random.Range(-Tilt, Tilt), 0f) * right.normalized;
        // A target on the right half of the view, or a coin flip with no camera, gives the
        // camera-right heading; otherwise camera-left.
        bool fromLeft = (cam != null ? cam.WorldToViewportPoint(at).x : Random.value) >= 0.5f;
        return fromLeft ? right : -right;
    }

    private Vector3 JetAt(float t)
    {
        // Before the drop (t < Over - Lead = 1.0) the jet eases down from Level + ScreenLift to
        // Level; descend falls from 1 to 0 quadratically, so at t = 0 the jet is 8 units up and at t =
        // 1.0 it is 5.5.
        float descend = Mathf.Clamp01(1f - t / (Over - Lead));
        float sinceDrop = Mathf.Max(0f, t - (Over - Lead));
        // Along the heading the jet is at 0 when t = Over, so at t = 0 it starts 14 * 1.3 = 18.2
        // units back. After the drop it climbs 5 * s²; by JetGone that is 5 * 2.2² = 24.2 units.
        return _at + _pull + _dir * (Speed * (t - Over))
               + Vector3.up * (Level + ScreenLift * descend * descend + Climb * sinceDrop * sinceDrop);
    }

    private void BuildReticle()
    {
        _reticle = new GameObject("Reticle").transform;
        _reticle.SetParent(transform, false);
        _reticleMat = Barrage380.Glow("500kgReticle", new Color(1f, 0.15f, 0.08f, 0f));
        // Dashes start at the centre with zero alpha; UpdateReticle places them on the ring and
        // fades them in.
        _dashes = new Transform[Dashes];
        for (int i = 0; i < Dashes; i++)
        {
            float bearing = i * 2f * Mathf.PI / Dashes;
            _dashes[i] = Barrage380.Piece(_reticle, "Dash" + i, SentryModel.Cube, _reticleMat,
                Vector3.zero, new Vector3(0.14f, 0.03f, 0.6f),
                Quaternion.Euler(0f, -bearing * Mathf.Rad2Deg, 0f));
        }
    }

    /// <summary>The 500 kg bomb, nose-first, hung under the jet.</summary>
    private static Transform BombModel(Transform jet)
    {
        Transform root = new GameObject("Bomb").transform;
        root.SetParent(jet, false);
        root.localPosition = new Vector3(0f, -0.64f, 0.1f);
        // Parts given pitch are turned so their long axis lies along local z, where the nose, fuze
        // and tail are placed.
        Quaternion pitch = EagleJet.Along;   // nose down the flight line
        Barrage380.Piece(root, "Body", SentryModel.Prism(12), SentryModel.Armor,
            Vector3.zero, new Vector3(0.5f, 1.15f, 0.5f), pitch);
        Barrage380.Piece(root, "Nose", SentryModel.Sphere, SentryModel.Trim,
            new Vector3(0f, 0f, 0.56f), new Vector3(0.5f, 0.5f, 0.8f));
        Barrage380.Piece(root, "Fuze", SentryModel.Sphere, SentryModel.Steel,
            new Vector3(0f, 0f, 0.95f), Vector3.one * 0.1f);
        Barrage380.Piece(root, "Tail", SentryModel.Prism(12), SentryModel.Dark,
            new Vector3(0f, 0f, -0.75f), new Vector3(0.34f, 0.38f, 0.34f), pitch);
        Barrage380.Piece(root, "BandFront", SentryModel.Prism(12), SentryModel.Trim,
            new Vector3(0f, 0f, 0.3f), new Vector3(0.52f, 0.07f, 0.52f), pitch);
        Barrage380.Piece(root, "BandBack", SentryModel.Prism(12), SentryModel.Trim,
            new Vector3(0f, 0f, -0.3f), new Vector3(0.52f, 0.07f, 0.52f), pitch);
        for (int i = 0; i < 4; i++)
        {
            // Four fins at 45°, 135°, 225° and 315° round the tail, each pushed out along its own
            // rolled up-axis.
            float spin = 45f + 90f * i;
            Quaternion roll = Quaternion.Euler(0f, 0f, spin);
            Barrage380.Piece(root, "Fin" + i, SentryModel.Cube, SentryModel.Armor,
                roll * new Vector3(0f, 0.27f, 0f) + new Vector3(0f, 0f, -0.88f),
                new Vector3(0.035f, 0.3f, 0.36f), roll);
            Barrage380.Piece(root, "FinTip" + i, SentryModel.Cube, SentryModel.Trim,
                roll * new Vector3(0f, 0.43f, 0f) + new Vector3(0f, 0f, -0.92f),
                new Vector3(0.04f, 0.04f, 0.3f), roll);
        }
        return root;
    }

    private void Update()
    {
        // Once BattleLeft is true the run is torn down at once, skipping the rest of its timeline.
        if (BattleLeft) { Destroy(gameObject); return; }
        _t += Time.deltaTime;
        Step();
    }

    private void Step()
    {
        // The second argument stays 1 until impact, then falls to 0 over 0.4 s; the beacon is
        // dropped once its Update returns false.
        if (_beacon != null && !_beacon.Update(_t, 1f - Mathf.Clamp01((_t - ImpactAt) / 0.4f)))
            _beacon = null;
        UpdateJet();
        if (!_hit)
        {
            UpdateReticle();
            UpdateBomb();
            // Impact only builds the blast; Blast first runs on the next frame, with k counted
            // from ImpactAt.
            if (_t >= ImpactAt) Impact();
        }
        else Blast(_t - ImpactAt);
        _smoke!.Update(_t);
        if (_t >= Life) Destroy(gameObject);
    }

    /// <summary>
    /// Drop at 1.0 s plus the 0.8 s dive, so the bomb reaches the target exactly at impact.
    /// </summary>
    private static float ImpactAt => 1.8f;

    private void UpdateJet()
    {
        if (_eagle == null) return;
        // Past JetGone the jet is disposed and never posed again.
        if (_t >= JetGone)
        {
            _eagle.Dispose();
            _eagle = null;
            return;
        }
        Vector3 p = JetAt(_t);
        Vector3 next = JetAt(_t + 0.02f);
        Vector3 velocity = (next - p) / 0.02f;     // follows the flyby's easing
        // Wing value rises from 0 to 18 over the half second after the drop.
        float wings = 18f * Mathf.Clamp01((_t - (Over - Lead)) / 0.5f);
        // (JetGone - _t) / 0.6 is above 1 until 2.6 s and reaches 0 at JetGone.
        _eagle.Pose(p, velocity, wings, _t, (JetGone - _t) / 0.6f, Ground(p));
    }

    private void UpdateReticle()
    {
        float k = Mathf.Clamp01(_t / ImpactAt);
        // Ring radius factor goes from Over to Over - Lead as k goes 0 to 1, so the ring ends at
        // exactly _r on impact.
        float reach = Over - Lead * k;
        float spin = 25f * _t;
        for (int i = 0; i < _dashes.Length; i++)
        {
            float bearing = i * 2f * Mathf.PI / _dashes.Length + spin * Mathf.Deg2Rad;
            Vector3 p = _at + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * (_r * reach);
            // Each dash follows the ground 0.07 above it, so the ring bends over uneven terrain.
            _dashes[i].position = new Vector3(p.x, Ground(p) + 0.07f, p.z);
            _dashes[i].rotation = Quaternion.Euler(0f, -bearing * Mathf.Rad2Deg, 0f);
        }
        // Closes in and flickers faster, like the tightening set of red brackets.
        float period = Mathf.Lerp(0.35f, 0.1f, k);
        // Lit for 60% of each period; at k = 0.5 the period is 0.225 s, lit for 0.135 s of it.
        bool lit = (_t % period) < period * 0.6f;
        // Alpha ramps in over the first 0.15 s, then toggles between 0.95 and 0.4.
        _reticleMat!.color = new Color(1f, 0.15f, 0.08f, Mathf.Clamp01(_t / 0.15f) * (lit ? 0.95f : 0.4f));
    }

    private void UpdateBomb()
    {
        if (_bomb == null) return;
        if (!_dropped)
        {
            // Waits for the drop time and needs the jet still present to take the bomb from.
            if (_t < Over - Lead || _eagle == null) return;
            _dropped = true;
            // Keeps its world pose when leaving the jet, so the dive starts where the bomb hung.
            _bomb.SetParent(transform, true);    // world space; the dive owns it now
            _from = _last = _bomb.position;
            Vector3 toward = new Vector3(_at.x - _from.x, 0f, _at.z - _from.z);
            // _side is the flat perpendicular to the path to the target, used as the roll
            // reference; if the bomb is right above the target the heading stands in.
            _side = Vector3.Cross(Vector3.up, toward.sqrMagnitude > 0.0001f
                ? toward.normalized : _dir);
            _streakMat = Barrage380.Glow("500kgStreak", new Color(1f, 1f, 1f, 0f));
            _streak = Barrage380.Piece(_bomb, "Streak", SentryModel.Prism(6), _streakMat,
                Vector3.zero, Vector3.one * 0.01f, EagleJet.Along);
        }
        // u runs 0 to 1 over 0.8 s after the drop, ending at ImpactAt.
        float u = Mathf.Clamp01((_t - (Over - Lead)) / 0.8f);
        // Exponent 11.2 / distance shapes ground progress: at 11.2 units it is linear; at 5.6 it
        // is 2, so half way through u the bomb has covered 75%; the 0.5 floor caps the exponent at
        // 22.4.
        float along = 1f - Mathf.Pow(1f - u, 11.2f / Mathf.Max(0.5f, FlatDistance()));
        Vector3 ground = Vector3.Lerp(_from, _at, along);
        // Height follows u², so the fall speeds up toward the ground.
        Vector3 p = new Vector3(ground.x, Mathf.Lerp(_from.y, _at.y, u * u), ground.z);
        Vector3 velocity = p - _last;
        // On the first dive frame p equals _last, and LookRotation would get a zero vector, so
        // rotation is left as is.
        if (velocity.sqrMagnitude > 1e-6f)
            _bomb.rotation = Quaternion.LookRotation(velocity.normalized,
                Vector3.Cross(velocity.normalized, _side)) * Quaternion.Euler(0f, 0f, _t * 90f);
        _bomb.position = p;
        _last = p;
        // The needle gets longer and brighter as it picks up speed.
        float len = Mathf.Lerp(0.5f, 4f, u);
        _streak!.localScale = new Vector3(0.07f, len, 0.07f);
        // Placed so its near end stays 1 unit behind the bomb as it stretches; alpha reaches its
        // full 0.35 at u = 0.25.
        _streak.localPosition = new Vector3(0f, 0f, -1f - len * 0.5f);
        _streakMat!.color = new Color(1f, 1f, 1f, 0.35f * Mathf.Clamp01(u * 4f));
    }

    private float FlatDistance() =>
        new Vector2(_from.x - _at.x, _from.z - _at.z).magnitude;

    private void Impact()
    {
        // Setting _hit stops the reticle and bomb updates and hands Step to Blast.
        _hit = true;
        Sfx.Play("bomb500_blast");
        if (_bomb != null) Destroy(_bomb.gameObject);
        Destroy(_reticle!.gameObject);
        CameraController.instance?.Shake(ShakeIntensity.Large);
        _flash = Barrage380.PointLight(transform, new Vector3(0f, 2.5f, 0f),
            new Color(1f, 0.95f, 0.85f), _r * 1.8f, 9f);
        BuildCrater();
        // Pieces made here start tiny or at full colour, and Blast grows and fades each one
        // against time since impact.
        _flashMat = Barrage380.Glow("500kgGroundFlash", new Color(1f, 0.7f, 0.35f, 0.7f),
            HellpodDrop.SmokeTex, 3007);
        _flashDisc = Barrage380.Piece(transform, "GroundFlash", Barrage380.Disc, _flashMat,
            new Vector3(0f, 0.1f, 0f), new Vector3(_r, 1f, _r));
        _waveMat = Barrage380.Glow("500kgWave", new Color(1f, 0.9f, 0.7f, 0.8f), null, 3050);
        _wave = Barrage380.Piece(transform, "Wave", Barrage380.Ring, _waveMat,
            new Vector3(0f, 0.15f, 0f), Vector3.one * 0.5f);
        _dustMat = Barrage380.Glow("500kgDustWave", new Color(0.6f, 0.53f, 0.45f, 0.45f), null, 3050);
        _dust = Barrage380.Piece(transform, "DustWave", Barrage380.Ring, _dustMat,
            new Vector3(0f, 0.12f, 0f), Vector3.one * 0.5f);
        _fireMat = Barrage380.Glow("500kgFire", new Color(1f, 0.55f, 0.15f, 0.85f),
            HellpodDrop.SmokeTex, 3050);
        _fire = Barrage380.Piece(transform, "Fireball", SentryModel.Sphere, _fireMat,
            new Vector3(0f, 0.6f, 0f), Vector3.one * 0.01f);
        _coreMat = Barrage380.Glow("500kgCore", new Color(1f, 0.97f, 0.88f, 1f), null, 3050);
        _core = Barrage380.Piece(transform, "Core", SentryModel.Sphere, _coreMat,
            new Vector3(0f, 0.6f, 0f), Vector3.one * 0.01f);
        // Ten brown puffs rising from near the centre to form the main column.
        for (int i = 0; i < 10; i++)
        {
            Vector2 o = Random.insideUnitCircle * 1.2f;
            _smoke!.Add(new Vector3(o.x * 0.4f, 0.5f, o.y * 0.4f),
                new Vector3(o.x * 2.5f, Random.Range(2.6f, 4.2f), o.y * 2.5f),
                Random.Range(1.5f, 2.3f), Random.Range(1.6f, 2.3f), 0.9f,
                new Color(0.4f, 0.32f, 0.24f));
        }
        // 16 ring puffs, evenly spaced with a jitter of up to 0.6 of a slot.
        for (int i = 0; i < 16; i++)
        {
            float a = (i + Random.value * 0.6f) * Mathf.PI * 2f / 16f;
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            _smoke!.Add(dir * 0.8f + Vector3.up * 0.3f,
                dir * Random.Range(7f, 9.5f) + Vector3.up * Random.Range(0.2f, 0.6f),
                Random.Range(1.7f, 2.3f), Random.Range(2.2f, 3f), 0.85f,
                new Color(0.58f, 0.52f, 0.45f));
        }
        // Five orange puffs stacked 0.4 apart for fire inside the column.
        for (int i = 0; i < 5; i++)
            _smoke!.Add(new Vector3(Random.Range(-0.8f, 0.8f), 0.4f + 0.4f * i,
                    Random.Range(-0.8f, 0.8f)),
                new Vector3(Random.Range(-0.6f, 0.6f), Random.Range(1f, 1.8f), Random.Range(-0.6f, 0.6f)),
                Random.Range(1.3f, 1.8f), Random.Range(0.8f, 1.3f), 0.85f,
                new Color(1f, 0.5f, 0.15f));
        // Seven dark puffs stacked higher, each a little larger than the one below.
        for (int i = 0; i < 7; i++)
            _smoke!.Add(new Vector3(Random.Range(-0.6f, 0.6f), 0.6f + 0.55f * i,
                    Random.Range(-0.6f, 0.6f)),
                new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(0.9f, 1.5f), Random.Range(-0.3f, 0.3f)),
                Random.Range(1.6f, 2.2f) + 0.1f * i, Random.Range(4f, 5.5f), 0.85f,
                new Color(0.24f, 0.22f, 0.2f));
        // Torn bits of ground that tumble out with the column.
        Transform rubble = new GameObject("Rubble").transform;
        rubble.SetParent(transform, false);
        for (int i = 0; i < 18; i++)
        {
            float bearing = Random.value * Mathf.PI * 2f;
            float dist = Random.Range(0.2f, 1.1f);
            Barrage380.Piece(rubble, "Rock" + i, i % 3 == 0 ? SentryModel.Prism(6) : SentryModel.Cube,
                i % 2 == 0 ? SentryModel.Dark : SentryModel.Armor,
                new Vector3(Mathf.Cos(bearing) * dist, 0.2f, Mathf.Sin(bearing) * dist),
                Vector3.one * Random.Range(0.14f, 0.38f), Random.rotation);
        }
        // The rocks serve only as input to Scrap.Scatter; their parent is removed in this same
        // frame.
        Scrap.Scatter(rubble, _at, _at.y);
        Destroy(rubble.gameObject);
    }

    private void BuildCrater()
    {
        Quaternion turn = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
        // The scorch disc is turned at random so repeated strikes differ; the embers disc below
        // reuses the same turn.
        _scorchMat = Barrage380.Glow("500kgScorch", Scorch(1f), HellpodDrop.SmokeTex, 3005);
        _scorch = Barrage380.Piece(transform, "Scorch", Barrage380.Disc, _scorchMat,
            new Vector3(0f, 0.08f, 0f), new Vector3(_r * 0.8f, 1f, _r * 0.8f), turn);
        // Burn and Crater are smaller discs nested in the scorch and offset slightly upward so
        // each sits above the one below it.
        Barrage380.Piece(_scorch, "Burn", Barrage380.Disc, _scorchMat,
            new Vector3(0f, 0.004f, 0f), new Vector3(0.7f, 1f, 0.7f));
        Barrage380.Piece(_scorch, "Crater", Barrage380.Disc, _scorchMat,
            new Vector3(0f, 0.008f, 0f), new Vector3(0.4f, 1f, 0.4f));
        // Ash starts transparent; Blast fades it in over the first 0.6 s after impact.
        _ashMat = Barrage380.Glow("500kgAsh", Ash(0f), HellpodDrop.SmokeTex, 3006);
        _ash = new GameObject("Ash").transform;
        _ash.SetParent(transform, false);
        for (int i = 0; i < 16; i++)
        {
            // One heap per sixteenth of the circle, jittered by up to 0.3 of a slot.
            float bearing = (i + Random.Range(-0.3f, 0.3f)) * Mathf.PI * 2f / 16f;
            float reach = _r * Random.Range(0.55f, 0.7f);
            Vector3 p = _at + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * reach;
            float size = Random.Range(1f, 1.6f);
            // Positions are local to the run, which sits at _at, and follow the ground at each
            // heap's own spot.
            Barrage380.Piece(_ash, "Heap" + i, Barrage380.Disc, _ashMat,
                new Vector3(p.x - _at.x, Ground(p) - _at.y + 0.1f, p.z - _at.z),
                new Vector3(size * 1.5f, 1f, size),
                Quaternion.Euler(0f, -bearing * Mathf.Rad2Deg, 0f));
        }
        _emberMat = Barrage380.Glow("500kgEmbers", Embers(1f), HellpodDrop.SmokeTex, 3007);
        _embers = Barrage380.Piece(transform, "Embers", Barrage380.Disc, _emberMat,
            new Vector3(0f, 0.11f, 0f), new Vector3(_r * 0.18f, 1f, _r * 0.18f), turn);
        for (int i = 0; i < 10; i++)
        {
            // These local offsets are scaled by the embers disc, _r * 0.18; with _r 3.675 that is
            // 0.66, so 2.6 becomes about 1.7 world units.
            Vector2 o = Random.insideUnitCircle * 2.6f;
            Barrage380.Piece(_embers, "Hot" + i, Barrage380.Disc, _emberMat,
                new Vector3(o.x, 0.004f, o.y), Vector3.one * Random.Range(0.18f, 0.32f));
        }
    }

    /// <summary>
    /// Each helper scales only alpha by a, so fades keep the hue.
    /// </summary>
    private static Color Scorch(float a) => new Color(0.02f, 0.016f, 0.013f, 0.97f * a);
    private static Color Ash(float a) => new Color(0.8f, 0.68f, 0.52f, 0.8f * a);
    private static Color Embers(float a) => new Color(1f, 0.4f, 0.07f, 0.75f * a);

    private void Blast(float k)
    {
        // A while rather than an if, so a long frame that passes several boom times fires all of
        // them. The first is at the centre; later ones land 0.35 to 0.6 of _r away at a random
        // heading.
        while (_booms < BoomAt.Length && k >= BoomAt[_booms])
        {
            Vector3 offset = _booms == 0 ? Vector3.zero
                : Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward
                  * _r * Random.Range(0.35f, 0.6f);
            Vector3 at = _at + offset;
            Hellbomb.GameBoom(new Vector3(at.x, Ground(at), at.z), Sfx.Has("bomb500_blast"));
            _booms++;
        }
        // Second, smaller shake, once, 0.35 s after impact.
        if (!_secondShake && k >= 0.35f)
        {
            _secondShake = true;
            CameraController.instance?.Shake(ShakeIntensity.Medium);
        }
        if (_core != null)
        {
            float grow = Mathf.Clamp01(k / 0.1f);
            float fade = Mathf.Clamp01((k - 0.1f) / 0.4f);
            // Core grows over 0.1 s, with sqrt giving a fast start, then shrinks and fades to
            // nothing by 0.5 s.
            _core.localScale = Vector3.one * Mathf.Max(0.01f, _r * 0.3f * Mathf.Sqrt(grow) * (1f - fade));
            _coreMat!.color = new Color(1f, 0.97f, 0.88f, 1f - fade);
            if (fade >= 1f) Done(ref _core);
        }
        if (_flashDisc != null)
        {
            float f = Mathf.Clamp01(k / 0.35f);
            _flashMat!.color = new Color(1f, Mathf.Lerp(0.8f, 0.45f, f), 0.3f, 0.7f * (1f - f));
            if (f >= 1f) Done(ref _flashDisc);
        }
        if (_fire != null)
        {
            // Fireball grows over 0.25 s, rises from 0.6 to 3.0 between 0.2 and 1.7 s while
            // shrinking to half, and fades out between 0.5 and 1.6 s.
            float grow = Mathf.Clamp01(k / 0.25f);
            float lift = Mathf.Clamp01((k - 0.2f) / 1.5f);
            float fade = Mathf.Clamp01((k - 0.5f) / 1.1f);
            _fire.localScale = Vector3.one * Mathf.Max(0.01f, _r * 0.5f * Mathf.Sqrt(grow) * (1f - 0.5f * lift));
            _fire.localPosition = new Vector3(0f, 0.6f + 2.4f * Mathf.SmoothStep(0f, 1f, lift), 0f);
            _fireMat!.color = new Color(1f, Mathf.Lerp(0.6f, 0.3f, fade), 0.15f, 0.85f * (1f - fade));
            if (fade >= 1f) Done(ref _fire);
        }
        if (_wave != null)
        {
            float f = Mathf.Clamp01(k / 0.4f);
            // The shock ring reaches 0.5 + 1.25 * _r across in 0.4 s; the dust ring below goes to
            // 1.15 * _r more slowly, over 1.3 s.
            _wave.localScale = new Vector3(0.5f + _r * 1.25f * f, 1f, 0.5f + _r * 1.25f * f);
            _waveMat!.color = new Color(1f, 0.9f, 0.7f, 0.8f * (1f - f));
            if (f >= 1f) Done(ref _wave);
        }
        if (_dust != null)
        {
            float f = Mathf.Clamp01(k / 1.3f);
            _dust.localScale = new Vector3(0.5f + _r * 1.15f * f, 1f, 0.5f + _r * 1.15f * f);
            _dustMat!.color = new Color(0.6f, 0.53f, 0.45f, 0.45f * (1f - f));
            if (f >= 1f) Done(ref _dust);
        }
        if (_flash != null)
        {
            float f = Mathf.Clamp01(k / 0.35f);
            _flash.color = Color.Lerp(new Color(1f, 0.95f, 0.85f), new Color(1f, 0.5f, 0.2f), f);
            // Intensity eases from 9 to 3 over 0.35 s, then a second factor takes it linearly to 0
            // at 2.35 s, when the light is destroyed.
            _flash.intensity = Mathf.Lerp(9f, 3f, f) * (1f - Mathf.Clamp01((k - 0.35f) / 2f));
            if (_flash.intensity <= 0.01f) { Destroy(_flash.gameObject); _flash = null; }
        }
        if (_embers != null)
        {
            float age = Mathf.Clamp01(k / EmbersFor);
            // Embers dim with 1 - age² over EmbersFor seconds and flicker between 75% and 100%
            // through Perlin noise.
            _emberMat!.color = Embers((1f - age * age)
                * (0.75f + 0.25f * Mathf.PerlinNoise(_t * 4f, 0.4f)));
            if (age >= 1f) Done(ref _embers);
        }
        // Scorch stays fully dark until 10 s, then fades to nothing at Life; ash uses the same
        // fade on top of its 0.6 s fade-in.
        float scarred = Mathf.Clamp01((Life - _t) / ScorchFade);
        _scorchMat!.color = Scorch(scarred);
        _ashMat!.color = Ash(scarred * Mathf.Clamp01(k / 0.6f));
    }

    /// <summary>
    /// Destroys the piece and clears its field so the matching block in Blast stops running.
    /// </summary>
    private static void Done(ref Transform? part)
    {
        Destroy(part!.gameObject);
        part = null;
    }

    private void OnDestroy()
    {
        _smoke?.Clear();
        // A torn-down run still takes its jet with it.
        _eagle?.Dispose();
        _beacon?.Dispose();
        // Each material Glow returned is destroyed here; null entries are ones never created, such
        // as the blast materials when the run ends before impact.
        foreach (Material m in new[] { _reticleMat, _streakMat, _coreMat, _fireMat, _flashMat,
                     _waveMat, _dustMat, _emberMat, _scorchMat, _ashMat })
            if (m != null) Destroy(m);
    }
}
