/*
 * Replaces the look of an existing throw, burn status and blast with cloned effects that carry the
 * behaviours below. ThermiteGrenade draws the can flying along an arc over the projectile.
 * ThermiteCharge draws the burning can with a core, halo, light, sparks, slag and smoke.
 * ThermiteFlare, spawned with each burn tick, finds the nearest shown charge through Thermite.Near
 * and makes it flare. Charges register in a static Burning list while enabled and leave their spot
 * and time in Gone when disabled, so Detonating can still answer for one second afterwards. Sparks
 * and Slag are small per-owner pools that their owner updates every LateUpdate, both coloured
 * through Thermite.Cooling.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HelldiverTree
{
    // G-123 Thermite Grenade: the can is thrown like a frag, sticks, and burns.
    // Sparks and the slag run share one cooling curve from white through
    // yellow, orange and red to black steel.
    internal static class Thermite
    {
        /// <summary>
        /// Becomes the projectileSpeed of the dressed throw visual set.
        /// </summary>
        internal const int ThrowSpeed = 9;
        /// <summary>
        /// Passed to Barrage380.TickVisual together with the detonation prefab.
        /// </summary>
        internal const float BlastAt = 0.1f;
        internal const float CanSize = 0.34f;

        /// <summary>
        /// Both materials are built lazily on first use and then reused by every can, spark and
        /// blob.
        /// </summary>
        private static Material _band;
        private static Material _hot;

        // Gives the throw, the burn and the blast their thermite look, built on
        // the effects they already carry; any failure keeps the vanilla look.
        internal static void Dress(Burst2Flame.ActionInfo toss, Burst2Flame.ActionStatusInfo burn, Burst2Flame.ActionInfo blast, int radius)
        {
            // Falls back to SentryModel.Boom when every option is null, so the result is null only
            // if Boom is null as well.
            GameObject Template(params GameObject[] options) =>
                options.FirstOrDefault(o => o != null) ?? SentryModel.Boom;

            try
            {
                var burnSet = burn.ActionStatusVisualSet;
                var tossSet = toss.ActionVisualSet;
                var throwFx = Template(tossSet?.projectileEffect?.effect, burnSet?.tickEffectTarget?.effect);
                // Reached only when neither source set has a usable effect and SentryModel.Boom is
                // also null.
                if (throwFx == null)
                {
                    Plugin.ModLog.LogWarning("Thermite: no effect to build on: keeping Haunt's look.");
                    return;
                }
                // The grenade behaviour is attached to whatever Silenced returns, under the new
                // name.
                throwFx = Barrage380.Silenced(throwFx, "HD_Thermite Grenade", false);
                throwFx.AddComponent<ThermiteGrenade>();
                // Instantiating the existing set keeps its other settings. Without one, a blank
                // set is created instead.
                var visuals = tossSet != null ? Object.Instantiate(tossSet) : ScriptableObject.CreateInstance<ActionVisualSet>();
                visuals.name = "HD_G-123 Thermite Grenade";
                // Keeps this runtime-made asset from being dropped when unused assets are
                // unloaded.
                visuals.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // The other cast and end slots get empty visuals, so the projectile effect is the
                // only one set here.
                visuals.preCastEffect = new ActionVisual();
                visuals.startCastEffect = new ActionVisual();
                visuals.endEffectSource = new ActionVisual();
                visuals.endEffectTarget = new ActionVisual();
                visuals.applyEffect = new ActionVisual();
                visuals.projectileEffect = new ActionVisual { effect = throwFx, spawnPos = VisualEffectPosition.Projectile };
                visuals.projectileSpeed = ThrowSpeed;
                visuals.animationType = AnimationType.Throw;
                visuals.shakeIntensity = ShakeIntensity.None;
                toss.ActionVisualSet = visuals;
                // Clears every override entry, so nothing is left that could swap the set assigned
                // just above.
                toss.ActionVisualSetOverrides = System.Array.Empty<ActionVisualSetOverride>();

                // The charge prefers the burn's status effect and the flare prefers its tick
                // effect; each falls back to the other, then to Boom.
                var charge = Barrage380.Silenced(Template(burnSet?.statusEffect?.effect, burnSet?.tickEffectTarget?.effect), "HD_Thermite Charge", false);
                charge.AddComponent<ThermiteCharge>();
                var flare = Barrage380.Silenced(Template(burnSet?.tickEffectTarget?.effect, burnSet?.statusEffect?.effect), "HD_Thermite Flare", false);
                flare.AddComponent<ThermiteFlare>();
                var status = burnSet != null ? Object.Instantiate(burnSet) : ScriptableObject.CreateInstance<ActionStatusVisualSet>();
                status.name = "HD_Thermite Burn";
                status.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // The charge is the status visual at the target. The flare below is spawned at the
                // target on every tick.
                status.statusEffect = new ActionVisual { effect = charge, spawnPos = VisualEffectPosition.Target, parentEffect = true };
                status.tickEffectTarget = new ActionVisual { effect = flare, spawnPos = VisualEffectPosition.Target };
                status.tickEffectSource = new ActionVisual();
                status.endStatusEffect = new ActionVisual();
                burn.ActionStatusVisualSet = status;
                burn.DestoryVisualImmediately = true;

                // If no detonation prefab comes back, the throw and burn stay dressed while the
                // blast keeps its vanilla look.
                var detonation = Barrage380.TickPrefab(blast, "HD_Thermite Detonation", "Thermite");
                if (detonation == null) return;
                // The radius reaches the detonation only through this component field.
                detonation.AddComponent<ThermiteDetonation>().Radius = radius;
                Barrage380.TickVisual(blast, detonation, "HD_Thermite Detonation", BlastAt);
            }
            catch (System.Exception e)
            {
                Plugin.ModLog.LogWarning($"Thermite: custom look failed, keeping the vanilla one: {e}");
            }
        }

        // the band around the can
        internal static Material Band => _band ?? (_band = SentryModel.Mat("ThermiteBand",
            new Color(0.85f, 0.25f, 0.06f), 0.5f, 0f, new Color(1f, 0.3f, 0.05f) * 0.4f));
        // the glow shared by sparks and slag
        internal static Material Hot
        {
            get
            {
                if (_hot != null) return _hot;
                // Created once and flagged so asset unloading leaves it alone, since every spark
                // and slag blob shares it.
                _hot = Barrage380.Glow("ThermiteHot", Color.white, null, 3060);
                _hot.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return _hot;
            }
        }

        // The cooling curve. Heat runs 1 (burning) to 0 (black): white to yellow
        // over the last fifth, orange up to yellow over the next quarter, red
        // until iron stops glowing, then char. Sparks and the slag run draw
        // from this one lerp.
        internal static readonly Color WhiteHot = new(1f, 0.96f, 0.82f);
        internal static readonly Color Yellow = new(1f, 0.78f, 0.3f);
        internal static readonly Color Orange = new(1f, 0.45f, 0.08f);
        internal static readonly Color Red = new(0.65f, 0.09f, 0.02f);
        internal static readonly Color Cold = new(0.12f, 0.1f, 0.09f);
        internal static readonly Color Smoke = new(0.22f, 0.2f, 0.19f);
        /// <summary>
        /// Heat picks a band, then lerps inside it. For example, 0.9 gives t = 0.1/0.2 = 0.5
        /// between Yellow and WhiteHot, and 0.4 gives t = 0.15/0.3 = 0.5 between Red and Orange.
        /// Color.Lerp clamps t, so heat above 1 stays WhiteHot and heat below 0 gives Cold.
        /// </summary>
        internal static Color Cooling(float heat)
        {
            if (heat > 0.8f) return Color.Lerp(Yellow, WhiteHot, (heat - 0.8f) / 0.2f);
            if (heat > 0.55f) return Color.Lerp(Orange, Yellow, (heat - 0.55f) / 0.25f);
            if (heat > 0.25f) return Color.Lerp(Red, Orange, (heat - 0.25f) / 0.3f);
            return Color.Lerp(Cold, Red, heat / 0.25f);
        }

        // the can: body, band, stripe, a smaller cap and the spoon
        internal static Transform BuildCan(Transform parent, string name)
        {
            // The can has its own root under the parent, so callers move and rotate it as one
            // piece.
            var can = new GameObject(name).transform;
            can.SetParent(parent, false);
            // Takes the parent's layer. Pieces added by Barrage380.Piece are not re-layered here.
            can.gameObject.layer = parent.gameObject.layer;
            const float r = 0.17f;
            Barrage380.Piece(can, "Body", SentryModel.Prism(10), SentryModel.Armor, Vector3.zero, new Vector3(r, 0.68f * 0.4f, r));
            // The band sits 0.0408 below the centre and the stripe the same distance above, both
            // slightly wider than the body so they show around it.
            Barrage380.Piece(can, "Band", SentryModel.Prism(10), Band, new Vector3(0f, -0.0408f, 0f), new Vector3(r * 1.06f, 0.17f * 0.4f, r * 1.06f));
            Barrage380.Piece(can, "Stripe", SentryModel.Prism(10), SentryModel.Trim, new Vector3(0f, 0.0408f, 0f), new Vector3(r * 1.06f, 0.0204f, r * 1.06f));
            Barrage380.Piece(can, "Cap", SentryModel.Prism(8), SentryModel.Steel, new Vector3(0f, 0.1564f, 0f), new Vector3(r * 0.6f, 0.07f * 0.68f, r * 0.6f));
            Barrage380.Piece(can, "Spoon", SentryModel.Cube, SentryModel.Steel, new Vector3(r * 0.55f, 0.187f * 0.4f, 0f), new Vector3(r * 0.12f, 0.17f, r * 0.3f));
            return can;
        }

        // Charges burning right now, and those that went out within the last
        // second, each remembered with the spot they were burning.
        private static readonly List<ThermiteCharge> Burning = new();
        /// <summary>
        /// Each entry holds a spot and the Time.time at which its charge went out.
        /// </summary>
        private static readonly List<KeyValuePair<Vector3, float>> Gone = new();

        /// <summary>
        /// Enabling adds a charge once, with Contains guarding against duplicates. Disabling
        /// records the spot only if the charge was still listed and shown, so a second call
        /// (OnDisable, then OnDestroy) adds nothing. Old entries are pruned only on this disable
        /// path.
        /// </summary>
        internal static void Track(ThermiteCharge c, bool on)
        {
            if (on) { if (!Burning.Contains(c)) Burning.Add(c); return; }
            if (Burning.Remove(c) && c.Shown) Gone.Add(new(c.Where, Time.time));
            Gone.RemoveAll(g => Time.time - g.Value > 1f);
        }

        /// <summary>
        /// Returns the shown charge with the smallest horizontal distance strictly under reach, or
        /// null. Destroyed charges compare equal to null and are skipped. With reach 1.5 and
        /// charges at 1.0 and 0.4, the one at 0.4 wins; on a tie the earlier one in the list stays.
        /// </summary>
        internal static ThermiteCharge Near(Vector3 p, float reach)
        {
            ThermiteCharge found = null;
            var best = reach;
            foreach (var c in Burning)
            {
                if (c == null || !c.Shown) continue;
                var d = Flat(c.Where - p);
                if (d >= best) continue;
                best = d;
                found = c;
            }
            return found;
        }

        /// <summary>
        /// A live charge within reach always wins, even over a closer spot that went out recently.
        /// Otherwise the nearest spot within reach that went out no more than one second ago is
        /// returned. Age is checked here because Gone is only pruned when Track runs.
        /// </summary>
        internal static Vector3? Detonating(Vector3 p, float reach)
        {
            var live = Near(p, reach);
            if (live != null) return live.Where;
            Vector3? found = null;
            var best = reach;
            foreach (var g in Gone)
            {
                var d = Flat(g.Key - p);
                if (Time.time - g.Value > 1f || d >= best) continue;
                best = d;
                found = g.Key;
            }
            return found;
        }

        /// <summary>
        /// Drops the height, so distances are measured on the ground plane only.
        /// </summary>
        private static float Flat(Vector3 d) { d.y = 0f; return d.magnitude; }
    }

    // Sparks that fly, fall, bounce off the floor and go dark.
    internal sealed class Sparks
    {
        /// <summary>
        /// One property block is shared by every Sparks instance: the colour is written and then
        /// applied to each renderer in turn.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static MaterialPropertyBlock _block;
        private sealed class Spark { public Transform T; public MeshRenderer R; public Vector3 V; public float Age, Life, Width, Floor; }

        private readonly Transform _parent;
        private readonly List<Spark> _list = new();

        internal Sparks(Transform parent) { _parent = parent; }
        /// <summary>
        /// The floor height is found once, below the spawn point, so a spark bounces at that height
        /// wherever it drifts.
        /// </summary>
        internal void Add(Vector3 at, Vector3 velocity, float life, float width = 0.035f)
        {
            var t = Barrage380.Piece(_parent, "Spark", SentryModel.Cube, Thermite.Hot, Vector3.zero, Vector3.one * 0.01f);
            t.position = at;
            _list.Add(new Spark
            {
                T = t, R = t.GetComponent<MeshRenderer>(), V = velocity, Life = life, Width = width,
                Floor = Barrage380.GroundY(at, at.y - 2f),
            });
        }
        internal void Update(float dt)
        {
            _block ??= new MaterialPropertyBlock();
            // Walks backwards so RemoveAt does not skip the next spark.
            for (var i = _list.Count - 1; i >= 0; i--)
            {
                var s = _list[i];
                s.Age += dt;
                // Sparks whose object was destroyed elsewhere are dropped too.
                if (s.T == null || s.Age >= s.Life)
                {
                    if (s.T != null) Object.Destroy(s.T.gameObject);
                    _list.RemoveAt(i);
                    continue;
                }
                s.V += Vector3.down * 9f * dt;
                // At dt = 0.02 this keeps 98.4% of the speed each frame.
                s.V *= 1f - 0.8f * dt; // air drag
                var at = s.T.position + s.V * dt;
                if (at.y < s.Floor + 0.02f)
                {
                    // bounce off the floor, losing most of the speed
                    at.y = s.Floor + 0.02f;
                    // A velocity of (2, -4, 0) becomes (1, 1, 0): horizontal speed is halved and a
                    // quarter of the fall is returned upward.
                    s.V = new Vector3(s.V.x * 0.5f, Mathf.Abs(s.V.y) * 0.25f, s.V.z * 0.5f);
                }
                s.T.position = at;
                // a spark is a streak along its own path
                var speed = s.V.magnitude;
                var age = s.Age / s.Life;
                // Below 0.01 the direction is undefined, so the last rotation is kept.
                if (speed > 0.01f) s.T.rotation = Quaternion.LookRotation(s.V / speed);
                var w = s.Width * (1f - 0.6f * age);
                // The length follows speed and is clamped between the width and 0.45; at speed 4
                // it is 0.18. The width narrows to 40% by the end of the spark's life.
                s.T.localScale = new Vector3(w, w, Mathf.Clamp(speed * 0.045f, w, 0.45f));
                // the streak cools and fades as it flies
                var c = Thermite.Cooling(1f - age * 0.8f);
                c.a = 1f - age * age;
                _block.SetColor(ColorId, c);
                s.R.SetPropertyBlock(_block);
            }
        }
        /// <summary>
        /// Destroys every spark object still alive and empties the list; used when the owner is
        /// disabled or destroyed.
        /// </summary>
        internal void Clear()
        {
            foreach (var s in _list) if (s.T != null) Object.Destroy(s.T.gameObject);
            _list.Clear();
        }
    }

    // Weld slag: molten drops that fall, land as flat blobs on the floor,
    // spread a little, cool through the curve and fade out.
    internal sealed class Slag
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static MaterialPropertyBlock _block;
        /// <summary>
        /// Landed is -1 while the blob is in flight and then holds the Slag clock value at landing.
        /// Cool is how many seconds the blob takes to go from white to black.
        /// </summary>
        private sealed class Blob { public Transform T; public MeshRenderer R; public Vector3 V; public float Size, Floor, Landed = -1f, Cool; }

        private readonly Transform _parent;
        private readonly List<Blob> _list = new();
        /// <summary>
        /// The pool's own clock, advanced by the summed dt, against which Landed is measured.
        /// </summary>
        private float _t;

        internal Slag(Transform parent) { _parent = parent; }
        internal void Add(Vector3 at, Vector3 velocity, float size, float cool)
        {
            var t = Barrage380.Piece(_parent, "Slag", SentryModel.Sphere, Thermite.Hot, Vector3.zero, Vector3.one * size);
            t.position = at;
            _list.Add(new Blob
            {
                T = t, R = t.GetComponent<MeshRenderer>(), V = velocity, Size = size, Cool = cool,
                Floor = Barrage380.GroundY(at, at.y - 2f),
            });
        }

        internal void Update(float dt)
        {
            _t += dt;
            _block ??= new MaterialPropertyBlock();
            for (var i = _list.Count - 1; i >= 0; i--)
            {
                var g = _list[i];
                if (g.T == null) { _list.RemoveAt(i); continue; }
                Color c;
                if (g.Landed < 0f)
                {
                    // it falls, stretches along its path, lands molten
                    g.V += Vector3.down * 9.8f * dt;
                    var at = g.T.position + g.V * dt;
                    // On landing the sphere mesh is swapped for a flat disc at a random yaw. The
                    // small random height keeps overlapping blobs apart. The landing frame skips
                    // colouring, so the in-flight colour is kept for that frame.
                    if (at.y <= g.Floor + 0.03f)
                    {
                        g.Landed = _t;
                        g.T.position = new Vector3(at.x, g.Floor + 0.03f + Random.value * 0.01f, at.z);
                        g.T.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                        g.T.GetComponent<MeshFilter>().sharedMesh = Barrage380.Disc;
                        g.T.localScale = new Vector3(g.Size * 1.3f, 1f, g.Size * Random.Range(0.9f, 1.3f));
                        continue;
                    }
                    g.T.position = at;
                    var speed = g.V.magnitude;
                    if (speed > 0.01f) g.T.rotation = Quaternion.LookRotation(g.V / speed);
                    // The blob stretches along its path, growing by at most 120%. At speed 5 its
                    // length is 1.6 times its size.
                    g.T.localScale = new Vector3(g.Size, g.Size, g.Size * (1f + Mathf.Min(1.2f, speed * 0.12f)));
                    c = Thermite.WhiteHot;
                }
                else
                {
                    // the blob cools in place and goes out
                    var age = _t - g.Landed;
                    // With Cool = 3, heat is 0.5 after 1.5 s and 0 after 3 s. It then keeps
                    // falling while alpha fades out, and the blob is removed once heat passes
                    // -0.6, which is 4.8 s after landing.
                    var heat = 1f - age / g.Cool;
                    if (heat < -0.6f)
                    {
                        Object.Destroy(g.T.gameObject);
                        _list.RemoveAt(i);
                        continue;
                    }
                    c = Thermite.Cooling(Mathf.Clamp01(heat));
                    c.a = heat > 0f ? 1f : 1f + heat / 0.6f;
                    // widens over the first 0.3 s after landing
                    var spill = 1f + 0.25f * Mathf.Clamp01(age / 0.3f);
                    // Max keeps the random landing scale if it is already larger, so the spill
                    // never shrinks a blob.
                    g.T.localScale = new Vector3(Mathf.Max(g.T.localScale.x, g.Size * 1.3f * spill), 1f,
                                                 Mathf.Max(g.T.localScale.z, g.Size * spill));
                }
                _block.SetColor(ColorId, c);
                g.R.SetPropertyBlock(_block);
            }
        }
        internal void Clear()
        {
            foreach (var g in _list) if (g.T != null) Object.Destroy(g.T.gameObject);
            _list.Clear();
        }
    }

    // A thrown can: an arc over the projectile, the can spinning end over end,
    // shedding sparks and trailing smoke.
    internal class ThermiteGrenade : MonoBehaviour
    {
        /// <summary>
        /// Reads Projectile's private targetPos through Harmony reflection; when the field is
        /// missing, Begin never succeeds and nothing is drawn.
        /// </summary>
        private static readonly System.Reflection.FieldInfo TargetField =
            AccessTools.Field(typeof(Projectile), "targetPos");

        private Projectile _projectile;
        private Transform _fx, _can;
        private Sparks _sparks;
        private Puffs _smoke;
        private Vector3 _from, _to, _spinAxis;
        private float _t, _arc, _nextSmoke, _spin;
        private bool _started;

        private void LateUpdate()
        {
            // Begin is retried every frame until a Projectile is found on this object.
            if (!_started && !Begin()) return;
            var dt = Time.deltaTime;
            _t += dt;
            // how far along the throw the projectile is
            var span = _to - _from;
            var total = span.magnitude;
            var remaining = (_to - transform.position).magnitude;
            // Progress comes from the distance left: with a 10 m throw and 2.5 m to go, done is
            // 0.75. Throws shorter than 0.01 m count as finished.
            var done = total > 0.01f ? Mathf.Clamp01(1f - remaining / total) : 1f;
            // Once landed, the can is hidden while existing sparks and smoke keep updating and die
            // out on their own.
            var landed = done >= 0.97f || (_projectile != null && !_projectile.enabled);
            _can.gameObject.SetActive(!landed);
            if (!landed)
            {
                // A parabola over the projectile that is 0 at both ends and peaks at _arc when
                // done is 0.5.
                _can.position = transform.position + Vector3.up * (4f * _arc * done * (1f - done));
                // the can rolls end over end and the top sheds sparks and smoke
                _spin += dt * 720f;
                _can.rotation = Quaternion.AngleAxis(_spin, _spinAxis);
                var nozzle = _can.TransformPoint(new Vector3(0f, 0.17f * 1.1f, 0f));
                // About 40 sparks a second on average; at most one per frame, and one every frame
                // when dt is at least 0.025.
                if (Random.value < dt * 40f)
                    _sparks.Add(nozzle, Random.onUnitSphere * Random.Range(0.6f, 1.6f), Random.Range(0.15f, 0.3f), 0.025f);
                if (_t >= _nextSmoke)
                {
                    _nextSmoke = _t + 0.04f;
                    _smoke.Add(nozzle, Vector3.up * 0.2f, 0.18f, 0.5f, 0.35f, Thermite.Smoke);
                }
            }
            _sparks.Update(dt);
            // Puffs is given the running clock _t, while Sparks is given the frame's dt.
            _smoke.Update(_t);
        }

        private bool Begin()
        {
            _projectile = GetComponent<Projectile>();
            if (_projectile == null || TargetField == null) return false;
            _started = true;
            _from = transform.position;
            // The target is read once, so the arc and spin axis are fixed for the whole throw.
            _to = (Vector3)TargetField.GetValue(_projectile);
            // A 5 m throw gives a 1.1 m arc; the arc never drops below 0.4 m or rises above 1.8 m.
            _arc = Mathf.Clamp(Vector3.Distance(_from, _to) * 0.22f, 0.4f, 1.8f);
            var along = _to - _from;
            along.y = 0f;
            // Falls back to Vector3.forward when the throw has no horizontal component, so the
            // cross product is never zero.
            _spinAxis = Vector3.Cross(Vector3.up, along.sqrMagnitude > 0.0001f ? along.normalized : Vector3.forward);
            // The effect root is not parented to the projectile, so OnDestroy must destroy it.
            _fx = new GameObject("HD_ThermiteThrow").transform;
            _fx.gameObject.layer = gameObject.layer;
            _can = Thermite.BuildCan(_fx, "Grenade");
            _sparks = new Sparks(_fx);
            _smoke = new Puffs(_fx);
            return true;
        }

        private void OnDestroy()
        {
            _sparks?.Clear();
            _smoke?.Clear();
            if (_fx != null) Object.Destroy(_fx.gameObject);
        }
    }

    // The charge on the floor: the can tilted toward the camera, a white core
    // and an orange halo at its top, a light, sparks, smoke and dripping slag.
    internal class ThermiteCharge : MonoBehaviour
    {
        // burn model, seconds: the charge ignites, and each flare adds a
        // violent burst over the steady burn
        private const float IgniteFor = 0.35f;
        private const float FlareFor = 0.7f;

        private Transform _fx, _can, _core, _halo;
        private Material _coreMat, _haloMat;
        private Light _light;
        private Sparks _sparks;
        private Slag _slag;
        private Puffs _smoke;
        private float _t, _flareAt = -100f, _nextSmoke, _nextDrip;
        private Quaternion _tilt;
        private bool _stuck;

        /// <summary>
        /// Stays false until Build has run and while OnDisable has hidden the effect root.
        /// </summary>
        internal bool Shown => _fx != null && _fx.gameObject.activeSelf;
        /// <summary>
        /// Before Build this falls back to the component's own position.
        /// </summary>
        internal Vector3 Where => _fx != null ? _can.position : transform.position;

        /// <summary>
        /// Resetting _flareAt to -100 keeps a reused charge from starting mid-flare.
        /// </summary>
        private void OnEnable() { _t = 0f; _flareAt = -100f; _nextSmoke = _nextDrip = 0f; Thermite.Track(this, true); }
        private void OnDisable()
        {
            // Runs before the effect root is hidden, so Shown is still true and the spot is
            // recorded in Gone.
            Thermite.Track(this, false);
            _stuck = false;
            _sparks?.Clear();
            _slag?.Clear();
            _smoke?.Clear();
            if (_fx != null) _fx.gameObject.SetActive(false);
        }
        private void OnDestroy()
        {
            // If OnDisable already removed this charge, this call finds nothing and adds no second
            // Gone entry.
            Thermite.Track(this, false);
            _sparks?.Clear();
            _slag?.Clear();
            _smoke?.Clear();
            if (_fx != null) Object.Destroy(_fx.gameObject);
            // These materials were created in Build for this one charge, so they are destroyed
            // along with it.
            foreach (var m in new[] { _coreMat, _haloMat })
                if (m != null) Object.Destroy(m);
        }

        internal void Flare()
        {
            // Starts a 0.7 s burst envelope, read in LateUpdate.
            _flareAt = _t;
            Sfx.Play("thermite_burn", 0.6f, 0f);
            // The sound plays even before Build; the particle burst needs the can.
            if (_can == null) return;
            var at = _can.position;
            for (var i = 0; i < 22; i++)
                _sparks.Add(at, (Random.onUnitSphere + Vector3.up * 0.6f) * Random.Range(2f, 4.5f), Random.Range(0.35f, 0.7f), 0.035f);
            for (var i = 0; i < 3; i++)
                _slag.Add(at, new Vector3(Random.Range(-1f, 1f), Random.Range(0f, 1.2f), Random.Range(-1f, 1f)), Random.Range(0.06f, 0.1f), 3f);
            _smoke.Add(at + Vector3.up * 0.2f, new Vector3(0f, 0.8f, 0f), 0.7f, 1.6f, 0.45f, Thermite.Smoke);
        }

        private void LateUpdate()
        {
            // Build runs on the first LateUpdate. A charge hidden by OnDisable is shown again once
            // it is re-enabled.
            if (_fx == null) Build();
            if (!_fx.gameObject.activeSelf) _fx.gameObject.SetActive(true);
            // _stuck is cleared in OnDisable, so the stick and ignite sounds play once per enable.
            if (!_stuck)
            {
                _stuck = true;
                // the charge sticks and ignites as it lands
                Sfx.Play("thermite_stick", 1f, 0f);
                Sfx.Play("thermite_burn", 0.8f, 0.2f);
            }

            var dt = Time.deltaTime;
            _t += dt;
            var cam = Camera.main;
            var toward = cam != null ? -cam.transform.forward : Vector3.back;
            toward.y = 0f;
            // Falls back to Vector3.back when there is no main camera or it looks straight down,
            // which would leave no horizontal direction.
            toward = toward.sqrMagnitude > 0.0001f ? toward.normalized : Vector3.back;
            // The can sits 0.32 m from the charge toward the camera, so it stays on the viewer's
            // side.
            _can.position = transform.position + toward * 0.32f;
            _can.rotation = Quaternion.LookRotation(toward) * _tilt;

            var igniting = 1f - Mathf.Clamp01(_t / IgniteFor);
            var flaring = 1f - Mathf.Clamp01((_t - _flareAt) / FlareFor);
            // Takes the stronger of ignition and flare. For example, at _t = 0.5 with a flare at
            // 0.3, flaring is 1 - 0.2/0.7 ≈ 0.71 and ignition is already 0, so shot is 0.71.
            var shot = Mathf.Max(igniting, flaring);
            var flicker = Mathf.PerlinNoise(_t * 14f, 0.3f);
            var churn = Mathf.PerlinNoise(0.7f, _t * 11f);
            // a white core at the top of the can and an orange halo around it
            var at = _can.TransformPoint(new Vector3(0f, 0.17f, 0f));
            _core.position = at;
            _core.localScale = Vector3.one * 0.34f * (0.55f + 0.35f * flicker + 1.2f * shot);
            _coreMat.color = Color.Lerp(Thermite.Yellow, Thermite.WhiteHot, 0.6f + 0.4f * churn);
            _halo.position = at + toward * 0.05f;
            // The halo faces the camera and spins 90 degrees a second.
            if (cam != null) _halo.rotation = cam.transform.rotation * Quaternion.Euler(0f, 0f, _t * 90f);
            _halo.localScale = Vector3.one * (0.9f + 0.4f * flicker + 2.2f * shot);
            var haze = Color.Lerp(Thermite.Orange, Thermite.Yellow, churn);
            haze.a = 0.55f + 0.25f * flicker + 0.2f * shot;
            _haloMat.color = haze;
            _light.transform.position = at + toward * 0.3f;
            // Steady light is 2.2 to 3.6, rising to 9.6 at full shot.
            _light.intensity = 2.2f + 1.4f * flicker + 6f * shot;
            _light.range = 3.2f + 2.5f * shot;

            // sparks spray off the top; the smoke column climbs
            var sprayRate = 28f + 60f * shot;
            // Adding a random value before flooring makes the average count equal to rate times
            // dt. At 28 a second and dt 0.02, one spark appears with probability 0.56.
            var spawns = Mathf.FloorToInt(sprayRate * dt + Random.value);
            for (var i = 0; i < spawns; i++)
            {
                // mostly up and outward
                var outward = (toward * 0.8f + Random.insideUnitSphere * 0.9f + Vector3.up * 0.7f).normalized;
                _sparks.Add(at, outward * Random.Range(1.4f, 3.4f), Random.Range(0.3f, 0.65f));
            }
            if (_t >= _nextSmoke)
            {
                _nextSmoke = _t + Random.Range(0.18f, 0.3f);
                _smoke.Add(at + Vector3.up * 0.15f, new Vector3(Random.Range(-0.15f, 0.15f), Random.Range(0.6f, 0.9f), Random.Range(-0.15f, 0.15f)),
                           Random.Range(0.35f, 0.55f), Random.Range(1.4f, 2f), 0.4f, Thermite.Smoke);
            }
            // slag drips off the bottom of the can
            if (_t >= _nextDrip)
            {
                _nextDrip = _t + Random.Range(0.45f, 0.9f);
                // Drips start below the can's centre and drift toward the camera.
                _slag.Add(_can.TransformPoint(new Vector3(0f, -0.68f * 0.2f, 0f)), toward * Random.Range(0.1f, 0.4f), Random.Range(0.05f, 0.08f), Random.Range(2.5f, 4f));
            }
            _sparks.Update(dt);
            _slag.Update(dt);
            _smoke.Update(_t);
        }

        private void Build()
        {
            _fx = new GameObject("HD_ThermiteCharge").transform;
            _fx.gameObject.layer = gameObject.layer;
            _can = Thermite.BuildCan(_fx, "Charge");
            // tilted at random so the can reads as dropped rather than set down
            _tilt = Quaternion.Euler(Random.Range(20f, 40f), 0f, Random.Range(-25f, 25f));
            _core = Barrage380.Piece(_fx, "Core", SentryModel.Sphere,
                _coreMat = Barrage380.Glow("ThermiteCore", Thermite.WhiteHot, null, 3062), Vector3.zero, Vector3.one * 0.1f);
            _halo = Barrage380.Piece(_fx, "Halo", HellpodDrop.Quad,
                _haloMat = Barrage380.Glow("ThermiteHalo", Thermite.Orange, HellpodDrop.SmokeTex, 3061), Vector3.zero, Vector3.one);
            _light = Barrage380.PointLight(_fx, Vector3.zero, Thermite.Yellow, 3.2f, 2f);
            _sparks = new Sparks(_fx);
            _slag = new Slag(_fx);
            _smoke = new Puffs(_fx);
            // Re-layers every child, including the light and the pieces made above.
            foreach (var t in _fx.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = gameObject.layer;
        }
    }

    // Each burn tick flares the nearest charge.
    internal class ThermiteFlare : MonoBehaviour
    {
        private bool _pending;
        /// <summary>
        /// Each enable arms exactly one flare, so a reused tick effect flares again.
        /// </summary>
        private void OnEnable() { _pending = true; }
        private void LateUpdate()
        {
            if (!_pending) return;
            _pending = false;
            // The position is read on the first LateUpdate rather than at enable. With no shown
            // charge within 1.5 m horizontally, nothing happens.
            Thermite.Near(transform.position, 1.5f)?.Flare();
        }
    }
}
