/*
 * Builds a drop-pod effect at the marker's position on the first Update after enable and plays it
 * on one clock, _t, in seconds. The beam pulses and fades, the pod falls from DropHeight, lands
 * with dust and camera shake, splits its casing at Open, then blinks and vents smoke. The flags
 * _landed and _opened pick which phase runs each frame. Place rebuilds the effect hierarchy under
 * _fx, and Clear tears it down. Detonate sets Spent, which stops all animation at Update's early
 * return, and HellbombStrike separately starts a blast run one frame after it is enabled.
 */
using UnityEngine;

namespace HelldiverTree
{
    // The Hellbomb: a marker that, once placed, drops a pod from the sky. On landing
    // the casing splits into six segments that fall outward and scatter; the charge
    // then blinks its warning lamp, lights a striped hazard ring round the blast zone
    // and puffs smoke until it is spent.
    internal class HellbombMarker : MonoBehaviour
    {
        /// <summary>
        /// Times here are read against _t: the pod waits until 0.3 s, falls for 0.6 s, settles
        /// until 1.7 s, then the ticking phase begins.
        /// </summary>
        const float DropHeight = 40f;
        const float Embed = 0.15f;
        const float FallStart = 0.3f;
        const float Land = 0.9f;
        const float Open = 1.7f;
        const int RingDashes = 60;
        const float BlinkPeriod = 2f;
        const float StripeSteps = 0.6f;

        /// <summary>
        /// Sets the size of the hazard ring through reach = (Radius + 0.5) * 1.47, so the default 6
        /// gives a reach of about 9.56.
        /// </summary>
        public int Radius = 6;
        internal Vector3 At;
        internal float Yaw;
        internal float PutAway;
        /// <summary>
        /// A false Placed makes the next Update rebuild everything, and a true Spent freezes the
        /// effect.
        /// </summary>
        internal bool Placed, Spent;

        Transform _fx, _pod, _shell, _beam;
        Transform[] _dashes;
        MeshRenderer[] _dashRenderers;
        HellbombModel _model;
        Light _impact;
        Material _beamMat, _hazard, _hazardDim, _wash;
        Puffs _smoke;
        float _t, _nextVent;
        bool _landed, _opened;

        void OnEnable()
        {
            // Resetting the clock and flags makes a re-enabled marker replay the whole sequence
            // from the drop.
            _t = 0f;
            Placed = Spent = false;
            Hellbomb.Arm(this);
        }
        void OnDisable()
        {
            PutAway = Time.time;
            // This only hides the effect; the next Place destroys it through Clear.
            if (_fx != null) _fx.gameObject.SetActive(false);
        }
        void OnDestroy()
        {
            Hellbomb.Forget(this);
            Clear();
            // The materials are made once in Build and reused by every later placement, so they
            // are destroyed only here.
            foreach (var m in new[] { _beamMat, _hazard, _hazardDim, _wash })
                if (m != null) Object.Destroy(m);
        }

        // The blast took the charge — nothing left to blink.
        internal void Detonate()
        {
            Spent = true;
            if (_fx != null) _fx.gameObject.SetActive(false);
        }
        void Clear()
        {
            _smoke?.Clear();
            _model?.Dispose();
            if (_fx != null) Object.Destroy(_fx.gameObject);
            _fx = null;
        }

        void Update()
        {
            // The first Update after OnEnable does the building, so placement uses wherever the
            // marker stands at that moment.
            if (!Placed) Place();
            if (_fx == null || Spent) return;
            _t += Time.deltaTime;

            if (_beam != null)
            {
                // f stays 1 until 0.7 s, then falls linearly to 0 at 1.0 s; at _t = 0.85, f = 0.5,
                // so the thickness is about 0.035 with a ±20% flicker.
                float f = 1f - Mathf.Clamp01((_t - 0.7f) / 0.3f);
                float th = 0.07f * f * (1f + 0.2f * Mathf.Sin(_t * 30f));
                _beam.localScale = new Vector3(th, 30f, th);
                // The beam is nulled after destruction so this branch never runs again.
                if (_t >= 1f) { Object.Destroy(_beam.gameObject); _beam = null; }
            }

            if (!_landed)
            {
                // The quadratic ease speeds the pod up as it falls; at _t = 0.6, c = 0.5 gives 40
                // * 0.75 - 0.075 = 29.925, and at c = 1 it ends 0.15 below the anchor.
                var c = Mathf.Clamp01((_t - FallStart) / (Land - FallStart));
                _pod.localPosition = new Vector3(0f, DropHeight * (1f - c * c) - Embed * c, 0f);
                if (_t >= Land) Touchdown();
            }
            else if (!_opened)
            {
                // Over 0.25 s after landing, the pod rises from -0.15 to -0.06 while a 4 degree
                // rocking dies away to zero.
                var s = Mathf.Clamp01((_t - Land) / 0.25f);
                _pod.localPosition = new Vector3(0f, -Embed * (1f - 0.6f * s), 0f);
                _pod.localRotation = Quaternion.Euler(4f * (1f - s) * Mathf.Sin(_t * 40f), 0f, 0f);
                if (_t >= Open) BlowOpen();
            }
            else Ticking();

            // The flash decays at 14 units per second, so the touchdown value of 7 is gone in 0.5
            // s.
            if (_impact != null) _impact.intensity = Mathf.MoveTowards(_impact.intensity, 0f, Time.deltaTime * 14f);
            // Smoke keeps updating in every phase, so puffs from touchdown and opening drift on
            // while ticking.
            _smoke.Update(_t);
        }
        void Ticking()
        {
            // The lamp, screen, ring and wash all fade in over 0.6 s after opening.
            var fade = Mathf.Clamp01((_t - Open) / 0.6f);
            // beat is the phase within each 2 s cycle, from 0 to 1.
            var beat = Mathf.Repeat(_t - Open, BlinkPeriod) / BlinkPeriod;
            // The pulse is sin² over the first 30% of the cycle, peaking 0.3 s in, and is zero for
            // the remaining 1.4 s because the clamp holds sin(π) at 0.
            var warn = Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Clamp01(beat / 0.3f)), 2f);
            _model.Lamp.localScale = Vector3.one * Mathf.Lerp(0.08f, 0.15f, warn);
            _model.Light.intensity = Mathf.Lerp(0.5f, 3.5f, warn) * fade;
            _model.ScreenMat.color = new Color(1f, 0.25f, 0.1f, (0.55f + 0.35f * Mathf.PerlinNoise(_t * 9f, 0.3f)) * fade);
            // Stripes chase round the zone.
            var step = (int)(_t * StripeSteps);
            // Dashes come in runs of three, bright then dim; each step, every 1/0.6 ≈ 1.67 s,
            // shifts the pattern by one dash, and 60 divides by 6 so it joins seamlessly round the
            // ring.
            for (int i = 0; i < _dashes.Length; i++)
                _dashRenderers[i].sharedMaterial = (i + step) / 3 % 2 == 0 ? _hazard : _hazardDim;
            _hazard.color = new Color(1f, 0.78f, 0.1f, Mathf.Lerp(0.75f, 0.9f, warn) * fade);
            _hazardDim.color = new Color(0.06f, 0.05f, 0.04f, 0.6f * fade);
            _wash.color = new Color(1f, 0.15f, 0.05f, Mathf.Lerp(0.05f, 0.08f, warn) * fade);
            // A thin trail of smoke until the thing is spent.
            if (_t >= _nextVent)
            {
                // Vents come 2.5 to 4.5 s apart, and the first, set in Place, is at 3.7 s, 2 s
                // after opening.
                _nextVent = _t + Random.Range(2.5f, 4.5f);
                _smoke.Add(new Vector3(0.22f, 1.2f, -0.18f), new Vector3(Random.Range(0.1f, 0.4f), 0.7f, Random.Range(-0.3f, 0.1f)),
                    0.35f, 1.3f, 0.45f, new Color(0.85f, 0.85f, 0.85f));
            }
        }

        void Place()
        {
            Placed = true;
            // Clearing first stops repeated placements from stacking effect objects.
            Clear();
            _landed = _opened = false;
            Sfx.Play("beacon");
            Sfx.Say("vo_hellbomb", 0f);
            At = transform.position;
            // The random yaw turns the pod, and with it the six casing segments, differently each
            // drop.
            Yaw = Random.Range(0f, 360f);
            Build();
            _fx.gameObject.SetActive(true);
            _nextVent = 3.7f;
        }

        void Build()
        {
            int layer = gameObject.layer;
            _fx = new GameObject("HD_Hellbomb").transform;
            _fx.position = At;
            _fx.rotation = Quaternion.Euler(0f, Yaw, 0f);
            _smoke = new Puffs(_fx);

            // Only the first Build creates materials; later builds reuse them and just reset their
            // colours.
            if (_beamMat == null)
            {
                _beamMat = Barrage380.Glow("HellbombBeam", new Color(1f, 0.2f, 0.12f, 0.55f), null, 3050);
                _hazard = Barrage380.Glow("HellbombHazard", Color.clear, null, 3050);
                _hazardDim = Barrage380.Glow("HellbombHazardDim", Color.clear, null, 3050);
                _wash = Barrage380.Glow("HellbombWash", Color.clear, null, 3010);
            }
            _hazardDim.color = _wash.color = _hazard.color = Color.clear; // hidden until the casing opens

            // A 30-unit prism centred at y = 15 spans from the anchor up to 30.
            _beam = Barrage380.Piece(_fx, "Beam", SentryModel.Prism(8), _beamMat, new Vector3(0f, 15f, 0f), new Vector3(0.07f, 30f, 0.07f));

            // The pod starts at DropHeight, which matches the first fall frame, so it doesn't
            // jump.
            _pod = SentryModel.Group(_fx, "Pod", new Vector3(0f, DropHeight, 0f));
            _model = HellbombModel.Build(_pod, layer);
            _shell = SentryModel.Group(_pod, "Shell", Vector3.zero);
            for (int i = 0; i < 6; i++)
            {
                // Six segments turned 30 + 60i degrees form the hexagon, each panel pushed 0.62
                // outward along its local z.
                var seg = SentryModel.Group(_shell, "Side" + i, Vector3.zero, new Vector3(0f, 30f + 60f * i, 0f));
                SentryModel.Part(seg, "Panel", SentryModel.Cube, SentryModel.Armor, new Vector3(0f, 0.95f, 0.62f), new Vector3(0.74f, 1.9f, 0.07f));
                SentryModel.Part(seg, "Band", SentryModel.Cube, SentryModel.Dark, new Vector3(0f, 0.45f, 0.66f), new Vector3(0.72f, 0.14f, 0.02f));
                SentryModel.Part(seg, "Stripe", SentryModel.Cube, SentryModel.Trim, new Vector3(0f, 1.5f, 0.66f), new Vector3(0.62f, 0.05f, 0.02f));
            }
            SentryModel.Part(_shell, "Collar", SentryModel.Prism(6), SentryModel.Dark, new Vector3(0f, 0.12f, 0f), new Vector3(1.48f, 0.24f, 1.48f));
            SentryModel.Part(_shell, "Cap", SentryModel.Prism(6), SentryModel.Armor, new Vector3(0f, 1.98f, 0f), new Vector3(1.44f, 0.18f, 1.44f));
            SentryModel.Part(_shell, "CapTop", SentryModel.Prism(6), SentryModel.Dark, new Vector3(0f, 2.15f, 0f), new Vector3(0.95f, 0.16f, 0.95f));
            SentryModel.Part(_shell, "CapRing", SentryModel.Prism(6), SentryModel.Trim, new Vector3(0f, 2.08f, 0f), new Vector3(1.2f, 0.03f, 1.2f));
            SentryModel.Part(_pod, "Glow", SentryModel.Sphere, SentryModel.FlashFire, new Vector3(0f, -0.1f, 0f), new Vector3(1.1f, 0.55f, 1.1f));
            SentryModel.Part(_pod, "Trail", SentryModel.Prism(8), Hellbomb.Streak, new Vector3(0f, 7.3f, 0f), new Vector3(0.22f, 10f, 0.22f));

            // The impact light starts dark and is flashed at touchdown and again at opening.
            _impact = Barrage380.PointLight(_fx, new Vector3(0f, 0.6f, 0f), new Color(1f, 0.75f, 0.45f), 7f, 0f);

            // The footprint: stripes round the blast zone, shown once the casing opens.
            var reach = (Radius + 0.5f) * 1.47f;
            // Each dash covers 90% of its share of the circumference: for reach 9.56, 2π * 9.56 /
            // 60 ≈ 1.0, so dashes are about 0.9 long with small gaps.
            var dash = 2f * Mathf.PI * reach / RingDashes * 0.9f;
            _dashes = new Transform[RingDashes];
            _dashRenderers = new MeshRenderer[RingDashes];
            for (int i = 0; i < RingDashes; i++)
            {
                float a = i * 2f * Mathf.PI / RingDashes;
                var p = At + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * reach;
                var d = Barrage380.Piece(_fx, "Hazard" + i, SentryModel.Cube, _hazardDim, Vector3.zero,
                    new Vector3(0.22f, 0.03f, dash));
                // Each dash sits at the sampled ground height plus 0.06, so the ring follows
                // uneven terrain.
                d.position = new Vector3(p.x, Barrage380.GroundY(p, At.y) + 0.06f, p.z);
                // Rotating by -a degrees points each dash's local z along the circle's tangent at
                // angle a.
                d.rotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f);
                _dashes[i] = d;
                _dashRenderers[i] = d.GetComponent<MeshRenderer>();
            }
            Barrage380.Piece(_fx, "Wash", Barrage380.Disc, _wash, new Vector3(0f, 0.05f, 0f), new Vector3(reach, 1f, reach));

            // Passing true reaches inactive children too, so every piece shares the marker's
            // layer.
            foreach (var t in _fx.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        }

        void Touchdown()
        {
            _landed = true;
            Sfx.Play("hellpod_impact");
            // Snapping to the resting depth removes any overshoot from the last fall frame.
            _pod.localPosition = new Vector3(0f, -Embed, 0f);
            // The re-entry glow and trail go out on landing.
            foreach (var n in new[] { "Glow", "Trail" })
            {
                var t = _pod.Find(n);
                if (t != null) Object.Destroy(t.gameObject);
            }
            _impact.intensity = 7f;
            CameraController.instance?.Shake(ShakeIntensity.Medium);
            // Twelve low dust puffs spread outward, each angle jittered by up to 0.6 of its slot,
            // and then four slower puffs stack upward from 0.8 to 2.0.
            for (int i = 0; i < 12; i++)
            {
                float a = (i + Random.value * 0.6f) * Mathf.PI * 2f / 12f;
                var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                _smoke.Add(d * 0.5f + Vector3.up * Embed, d * Random.Range(1.6f, 2.6f) + Vector3.up * Random.Range(0.2f, 0.6f),
                    Random.Range(1f, 1.4f), Random.Range(1.4f, 2.2f), 0.9f, new Color(0.55f, 0.51f, 0.46f));
            }
            for (int i = 0; i < 4; i++)
                _smoke.Add(new Vector3(Random.Range(-0.3f, 0.3f), 0.8f + 0.4f * i, Random.Range(-0.3f, 0.3f)),
                    new Vector3(Random.Range(-0.15f, 0.15f), Random.Range(0.6f, 1.1f), Random.Range(-0.15f, 0.15f)),
                    Random.Range(0.7f, 1f), Random.Range(1.8f, 2.4f), 0.7f, new Color(0.4f, 0.39f, 0.38f));
        }

        void BlowOpen()
        {
            // Setting _opened sends the next Update into Ticking.
            _opened = true;
            // The charge settles upright as the casing falls away.
            _pod.localPosition = new Vector3(0f, -Embed * 0.4f, 0f);
            _pod.localRotation = Quaternion.identity;
            _impact.intensity = 4f;
            // Scatter gets the shell, a world point one unit up its axis and the placement height
            // At.y; the intact shell is then hidden.
            Scrap.Scatter(_shell, _shell.TransformPoint(0f, 1f, 0f), At.y, 0.35f);
            _shell.gameObject.SetActive(false);
            // Five puffs ring out, one every 72 degrees plus a small random offset.
            for (int i = 0; i < 5; i++)
            {
                float a = i * Mathf.PI * 2f / 5f + Random.value * 0.4f;
                var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                _smoke.Add(d * 0.6f + Vector3.up * Random.Range(0.4f, 1.6f), d * Random.Range(0.8f, 1.4f) + Vector3.up * 0.4f,
                    Random.Range(0.5f, 0.8f), Random.Range(1f, 1.4f), 0.5f, new Color(0.62f, 0.6f, 0.58f));
            }
        }
    }

    // Starts the Hellbomb blast run at this object's position, one frame after
    // it is enabled.
    internal class HellbombStrike : MonoBehaviour
    {
        public int Radius = 6;
        bool _pending;
        /// <summary>
        /// Each enable arms exactly one run, which LateUpdate then consumes.
        /// </summary>
        void OnEnable() => _pending = true;

        void LateUpdate()
        {
            if (!_pending) return;
            _pending = false;
            // The run lives on its own new object, so it is not tied to this object's lifetime.
            new GameObject("HD_HellbombBlast").AddComponent<HellbombRun>().Begin(transform.position, Radius, gameObject.layer);
        }
    }
}
