using System.Collections.Generic;
using UnityEngine;

namespace HelldiverTree
{
    /// <summary>
    /// Orbital Laser beacon: a ring of light on the ground, a wedge sweeping around it, an uplink beam
    /// rising from a stake in the centre and embers drifting up from inside the ring.
    /// </summary>
    internal class LaserMarker : MonoBehaviour
    {
        /// <summary>
        /// 120 points around the ring gives a point every 3 degrees, and Ribbon adds one extra pair
        /// of vertices so the last quad meets the first.
        /// </summary>
        const int EdgePoints = 120;    // the ring: a point per 3 degrees
        const int SweepSegs = 14;      // the slice: segments from the centre out to the ring
        /// <summary>
        /// Both Height and Place index _heights as [Angles, SweepSegs], so this value has to stay
        /// the same in both.
        /// </summary>
        const int Angles = 90;         // the height grid for the sweep — a point per 4 degrees
        const int Afterimages = 2;     // fading wedges trailing the leading one
        const float FadeIn = 0.5f;
        const float SweepPeriod = 3f;  // seconds per lap
        const float EmberEvery = 0.1f;
        const float EmberLife = 1.8f;
        static Material _emberMat;
        /// <summary>
        /// Created on first use and kept across scene unloads, so every beacon shares one ember
        /// material and OnDestroy never destroys it.
        /// </summary>
        static Material EmberMat
        {
            get
            {
                if (_emberMat != null) return _emberMat;
                _emberMat = Barrage380.Glow("LaserEmber", new UnityEngine.Color(1f, 0.45f, 0.1f, 0.95f), null, 3050);
                _emberMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return _emberMat;
            }
        }

        /// <summary>
        /// Radius is in game units. The ring's world radius is (Radius + 0.5) * 1.47, so a Radius
        /// of 5 gives 8.085.
        /// </summary>
        public int Radius = 5;

        Transform _fx;
        Transform[][] _sweeps;                 // [wedge][segment]
        Transform _tip, _uplinkCore, _uplinkGlow, _lampT;
        Light _lamp;
        Mesh _edgeMesh, _haloMesh;
        Material _edge, _halo, _tick, _wash, _uplink;
        Material[] _sweepMats;                 // the three wedges, each its own material
        float[,] _heights;                     // the ground heights under the sweep, sampled once on placement
        float _t, _r, _nextEmber;
        bool _placed;
        readonly List<Ember> _embers = new List<Ember>();
        sealed class Ember { public Transform T; public Vector3 V; public float Born; }

        static Color Tint(float alpha, float k = 1f) => new Color(OrbitalLaser.Tint.r * k, OrbitalLaser.Tint.g * k, OrbitalLaser.Tint.b * k, alpha);

        /// <summary>
        /// Re-enabling the beacon starts a new placement, so the next Update places it again and
        /// restarts the fade-in and the ember timer.
        /// </summary>
        void OnEnable() { _t = 0f; _nextEmber = 0f; _placed = false; }
        /// <summary>
        /// This only hides the effects. Build output is kept so a later re-enable can reuse it
        /// instead of building it again.
        /// </summary>
        void OnDisable() { if (_fx != null) _fx.gameObject.SetActive(false); }
        void OnDestroy()
        {
            if (_fx != null) Destroy(_fx.gameObject);
            foreach (var m in new[] { _edge, _halo, _tick, _wash, _uplink }) if (m != null) Destroy(m);
            if (_sweepMats != null) foreach (var m in _sweepMats) if (m != null) Destroy(m);
            if (_edgeMesh != null) Destroy(_edgeMesh);
            if (_haloMesh != null) Destroy(_haloMesh);
        }

        void Update()
        {
            // Place sets _placed first, so the beacon sound and the voice line play once per
            // enable.
            if (!_placed) { Place(); Sfx.Play("beacon"); Sfx.Say("vo_orbital"); }  // once per placement, not every frame
            if (_fx == null) return;
            _t += Time.deltaTime;
            float ramp = Mathf.Clamp01(_t / FadeIn);
            // The leading wedge's angle in degrees goes 0→360 every SweepPeriod. For example, at
            // _t = 4.5 it is (1.5 % 1) * 360 = 180.
            float ang0 = (_t / SweepPeriod % 1f) * 360f;
            for (int w = 0; w < _sweeps.Length; w++)
            {
                // Each afterimage trails the one before it by 9 degrees. Wedge alphas 0.95, 0.45
                // and 0.2 fade them out.
                float a = (ang0 - w * 9f) * Mathf.Deg2Rad;
                LaySweep(_sweeps[w], a);
                _sweepMats[w].color = Tint((w == 0 ? 0.95f : w == 1 ? 0.45f : 0.2f) * ramp, w == 0 ? 1.15f : 1f);
            }
            float head = ang0 * Mathf.Deg2Rad;                    // the leading tip rides the rim
            var tipAt = new Vector3(Mathf.Cos(head), 0f, Mathf.Sin(head)) * _r;
            // A small vertical lift of 0.1 so the tip sits above the outer segment.
            _tip.localPosition = new Vector3(tipAt.x, Height(head, SweepSegs - 1) + 0.1f, tipAt.z);
            _tip.localScale = Vector3.one * 0.22f * ramp;
            float pulse = 0.5f + 0.5f * Mathf.Sin(_t * 2.2f);         // the uplink breathes
            _edge.color = Tint((0.75f + 0.2f * Mathf.Sin(_t * 3f)) * ramp, 1.1f);
            _halo.color = Tint((0.12f + 0.1f * pulse) * ramp);
            _tick.color = Tint(0.9f * ramp, 1.1f);
            _wash.color = Tint(0.05f * ramp);
            float beam = 0.05f + 0.03f * pulse + 0.01f * Mathf.Sin(_t * 29f); // ...with a little jitter on it
            _uplinkCore.localScale = new Vector3(beam, 40f, beam);
            _uplinkGlow.localScale = new Vector3(beam * 5f, 40f, beam * 5f);
            _uplink.color = Tint((0.25f + 0.25f * pulse) * ramp);
            _lamp.intensity = (1.5f + 2f * pulse) * ramp;
            _lampT.localScale = Vector3.one * (0.1f + 0.05f * pulse);
            Embers(ramp);
        }

        /// The ground under one segment of a sweep, from the heights sampled on placement.
        float Height(float ang, int i)
        {
            // The angle is wrapped into [0,1), scaled to the 90-slot grid and rounded. The final %
            // Angles turns a rounding up to 90 back into slot 0. For example, 3.14 rad gives
            // 0.4997 * 90 = 44.97, which rounds to slot 45.
            int a = Mathf.RoundToInt(Mathf.Repeat(ang / (2f * Mathf.PI), 1f) * Angles) % Angles;
            return _heights[a, i];
        }

        void LaySweep(Transform[] segs, float ang)
        {
            var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            var face = Quaternion.LookRotation(dir);              // +Z of every segment runs the slice's length
            // The first 0.45 around the stake is left bare, and the rest is split into SweepSegs
            // equal segments. Place samples heights at these same midpoints, so the two formulas
            // must match.
            float len = (_r - 0.45f) / SweepSegs;                 // radial segments from the centre out to the ring
            for (int i = 0; i < segs.Length; i++)
            {
                var p = dir * (0.45f + len * (i + 0.5f));         // mid-segment, so slope reads as slope, not as stair-step
                segs[i].localPosition = new Vector3(p.x, Height(ang, i) + 0.08f, p.z);
                segs[i].localRotation = face;
            }
        }

        void Embers(float ramp)
        {
            // This check runs at most once per frame, so a frame longer than 0.1s still spawns
            // only one ember. Nothing spawns while ramp is 0.
            if (_t >= _nextEmber && ramp > 0f)                    // a mote per 0.1s somewhere inside the ring
            {
                _nextEmber = _t + EmberEvery;
                // The square root of a uniform value spreads embers evenly over the disc's area
                // instead of bunching them at the centre.
                float angle = UnityEngine.Random.value * 2f * Mathf.PI, dist = Mathf.Sqrt(UnityEngine.Random.value) * _r;
                var delta = new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                Vector3 at = _fx.position + delta;
                delta.y = Barrage380.GroundY(at, _fx.position.y) - _fx.position.y + 0.1f; // motes start on the ground
                var mote = Barrage380.Piece(_fx, "Ember", SentryModel.Cube, EmberMat, delta, Vector3.one * 0.06f, UnityEngine.Random.rotation);
                _embers.Add(new Ember { T = mote, Born = _t, V = new Vector3(UnityEngine.Random.Range(-0.15f, 0.15f), UnityEngine.Random.Range(0.5f, 0.9f), UnityEngine.Random.Range(-0.15f, 0.15f)) });
            }
            // The loop walks backward so RemoveAt doesn't skip entries. An ember whose object was
            // already destroyed elsewhere is also dropped.
            for (int i = _embers.Count - 1; i >= 0; i--)
            {
                var m = _embers[i];
                float life = _t - m.Born;
                if (m.T == null || life >= EmberLife)
                {
                    if (m.T != null) Destroy(m.T.gameObject);
                    _embers.RemoveAt(i);
                    continue;
                }
                m.T.localPosition += m.V * Time.deltaTime;        // scale keys on age, not on velocity
                // The scale shrinks linearly to zero at EmberLife, so an ember is invisible by the
                // time it is destroyed.
                m.T.localScale = Vector3.one * 0.06f * (1f - life / EmberLife);
            }
        }

        void Place()
        {
            _placed = true;
            // This must match the radius Build uses to size the wash disc and the segment lengths.
            // Otherwise segments would overlap or leave gaps when laid out at this _r.
            _r = (Radius + 0.5f) * Barrage380.HexWidth;
            // _fx survives a disable, so only the first placement builds it. Later placements
            // reuse it and recompute the ground under it.
            if (_fx == null) Build();
            _fx.gameObject.SetActive(true);
            _fx.position = transform.position;
            _fx.rotation = Quaternion.identity;
            foreach (var m in _embers) if (m.T != null) Destroy(m.T.gameObject);  // a re-place restarts the beacon, so the last placement's embers go
            _embers.Clear();
            // Ground once, so the sweep doesn't search for the ground every frame.
            float y = _fx.position.y, segLen = (_r - 0.45f) / SweepSegs;
            _heights = new float[Angles, SweepSegs];
            for (int a = 0; a < Angles; a++)
            {
                float ang = a * 2f * Mathf.PI / Angles;
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                for (int i = 0; i < SweepSegs; i++)
                    _heights[a, i] = Barrage380.GroundY(_fx.position + dir * (0.45f + segLen * (i + 0.5f)), y) - y;
            }
            Ribbon(_edgeMesh, _r - 0.07f, _r + 0.07f, 0.07f);    // the rim
            Ribbon(_haloMesh, _r + 0.07f, _r + 0.55f, 0.065f);   // the halo outside it
            for (int i = 0; i < 4; i++)                          // the four diagonal ticks just inside the rim
            {
                // These tick holders are created in Build with exactly the names Tick0..Tick3.
                // Find returns null if those names change.
                var tick = _fx.Find("Tick" + i);
                float ang = (45f + 90f * i) * Mathf.Deg2Rad;
                var toward = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                var at = toward * (_r - 0.45f);
                tick.localPosition = new Vector3(at.x, Barrage380.GroundY(_fx.position + at, y) - y + 0.08f, at.z);
                tick.localRotation = Quaternion.LookRotation(toward);
            }
            // Everything starts clear, and Update fades it in over FadeIn seconds.
            _edge.color = _halo.color = _tick.color = _wash.color = UnityEngine.Color.clear;
        }

        void Ribbon(Mesh mesh, float r0, float r1, float lift)
        {
            var vs = new Vector3[(EdgePoints + 1) * 2];
            var uvs = new Vector2[vs.Length];
            var tris = new int[EdgePoints * 6];
            float y = _fx.position.y;
            for (int i = 0; i <= EdgePoints; i++)
            {
                float ang = i * 2f * Mathf.PI / EdgePoints;
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // Each inner/outer vertex pair shares the ground height sampled at the ribbon's
                // mid-radius, so the band stays flat across its width.
                float gy = Barrage380.GroundY(_fx.position + dir * (r0 + r1) * 0.5f, y) - y + lift;
                vs[i * 2] = dir * r0 + Vector3.up * gy;
                vs[i * 2 + 1] = dir * r1 + Vector3.up * gy;
                uvs[i * 2] = uvs[i * 2 + 1] = new Vector2(0.5f, 0.5f);
                // The last iteration only writes the duplicate vertices at 2π. No triangles start
                // from it, so tris needs exactly EdgePoints * 6 entries.
                if (i == EdgePoints) break;                      // one spare ring of verts closes the join
                int b = i * 2, t = i * 6;
                tris[t] = b; tris[t + 1] = b + 1; tris[t + 2] = b + 2;
                tris[t + 3] = b + 2; tris[t + 4] = b + 1; tris[t + 5] = b + 3;
            }
            // Clear comes first because shrinking the vertex array while the old triangles still
            // point past its end would throw.
            mesh.Clear();
            mesh.vertices = vs; mesh.uv = uvs; mesh.triangles = tris;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        void Build()
        {
            _fx = new GameObject("HD_LaserMarker").transform;
            _fx.gameObject.layer = gameObject.layer;
            // One material per look: the rim, its halo, the ticks, the wash, the uplink and one per wedge.
            _edge = Barrage380.Glow("LaserEdge", UnityEngine.Color.clear, null, 3050);
            _halo = Barrage380.Glow("LaserHalo", UnityEngine.Color.clear, null, 3020);
            _tick = Barrage380.Glow("LaserTick", UnityEngine.Color.clear, null, 3050);
            _wash = Barrage380.Glow("LaserWash", UnityEngine.Color.clear, null, 3010);
            _uplink = Barrage380.Glow("LaserUplink", UnityEngine.Color.clear, null, 3050);
            _sweepMats = new Material[Afterimages + 1];
            for (int i = 0; i < _sweepMats.Length; i++) _sweepMats[i] = Barrage380.Glow("LaserSweep" + i, UnityEngine.Color.clear, null, 3050);
            // Build runs before the placement's _r is known to the pieces built here, so it
            // repeats Place's formula.
            float r = (Radius + 0.5f) * Barrage380.HexWidth;
            _edgeMesh = new Mesh { name = "HD_LaserEdge" };
            _haloMesh = new Mesh { name = "HD_LaserHalo" };
            Barrage380.Piece(_fx, "Edge", _edgeMesh, _edge, Vector3.zero, Vector3.one);
            Barrage380.Piece(_fx, "Halo", _haloMesh, _halo, Vector3.zero, Vector3.one);
            Barrage380.Piece(_fx, "Wash", Barrage380.Disc, _wash, new Vector3(0f, 0.05f, 0f), new Vector3(r, 1f, r));
            float len = (r - 0.45f) / SweepSegs;                 // the segment length LaySweep lays them out at
            _sweeps = new Transform[Afterimages + 1][];
            for (int w = 0; w < _sweeps.Length; w++)
            {
                _sweeps[w] = new Transform[SweepSegs];
                float wide = w == 0 ? 0.11f : 0.08f;             // the leading wedge is the widest
                for (int i = 0; i < SweepSegs; i++)              // a segment per radial step, so slope shows as slope
                    _sweeps[w][i] = Barrage380.Piece(_fx, $"Sweep{w}_{i}", SentryModel.Cube, _sweepMats[w], Vector3.zero, new Vector3(wide, 0.03f, len * 1.02f));
            }
            _tip = Barrage380.Piece(_fx, "SweepTip", SentryModel.Sphere, _sweepMats[0], Vector3.zero, Vector3.one * 0.22f);
            for (int i = 0; i < 4; i++)                          // a tick bar per diagonal, placed on the rim in Place
            {
                var d = new GameObject("Tick" + i).transform;
                d.SetParent(_fx, false); d.gameObject.layer = gameObject.layer;
                Barrage380.Piece(d, "Bar", SentryModel.Cube, _tick, Vector3.zero, new Vector3(0.1f, 0.03f, 0.8f));
            }
            Barrage380.Piece(_fx, "Cross", Barrage380.Ring, _tick, new Vector3(0f, 0.08f, 0f), new Vector3(0.75f, 1f, 0.75f));
            for (int i = 0; i < 4; i++)
                Barrage380.Piece(_fx, "CrossBar" + i, SentryModel.Cube, _tick, Quaternion.Euler(0f, 90f * i, 0f) * new Vector3(0f, 0.08f, 0.62f), new Vector3(0.06f, 0.03f, 0.4f), Quaternion.Euler(0f, 90f * i, 0f));
            Barrage380.Piece(_fx, "Stake", SentryModel.Prism(8), SentryModel.Dark, new Vector3(0f, 0.15f, 0f), new Vector3(0.16f, 0.3f, 0.16f));
            Barrage380.Piece(_fx, "Collar", SentryModel.Prism(8), SentryModel.Trim, new Vector3(0f, 0.27f, 0f), new Vector3(0.19f, 0.04f, 0.19f));
            _lampT = Barrage380.Piece(_fx, "Lamp", SentryModel.Sphere, LaserRun.Core, new Vector3(0f, 0.36f, 0f), Vector3.one * 0.12f);
            // The uplink's centre sits at 0.36 + 40/2, so a 40-tall prism rises from the lamp's
            // height.
            _uplinkCore = Barrage380.Piece(_fx, "UplinkCore", SentryModel.Prism(6), LaserRun.Core, new Vector3(0f, 20.36f, 0f), new Vector3(0.05f, 40f, 0.05f));
            _uplinkGlow = Barrage380.Piece(_fx, "UplinkGlow", SentryModel.Prism(8), _uplink, new Vector3(0f, 20.36f, 0f), new Vector3(0.25f, 40f, 0.25f));
            _lamp = Barrage380.PointLight(_fx, new Vector3(0f, 0.6f, 0f), OrbitalLaser.Tint, 6.0f, 0f);
        }
    }
}
