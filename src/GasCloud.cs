/*
 * Draws a gas cloud on the ground under this object. On the first Update after enabling, it builds
 * a separate "HD_GasCloud" object once, holding a stain disc and three fog quads. It then snaps
 * that object to the ground and rolls a random layout and arrival time. Each frame a local clock
 * advances: before arrival everything stays hidden; after it the banks face the camera, swell,
 * drift and shift colour through one shared property block, and wisps are shed every few seconds.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace HelldiverTree
{
    /// <summary>Where a gas canister came down: a pad of stained ground with fog banks standing in it. The cloud shows up after its arrival delay, swells in, billows and now and then sheds a drifting wisp.</summary>
    internal class GasCloud : MonoBehaviour
    {
        private const int Banks = 3;
        /// <summary>
        /// Every cloud reuses this one block, so each renderer's colour and texture are set just
        /// before its own SetPropertyBlock call.
        /// </summary>
        private static MaterialPropertyBlock _block;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TexId = Shader.PropertyToID("_MainTex");
        private Transform _fx, _stain;
        private Transform[] _banks;
        private MeshRenderer[] _renderers;
        private MeshRenderer _stainRenderer;
        private Vector3[] _spots;
        private float[] _seeds, _sizes, _heights;
        private Puffs _wisps;
        private float _t, _arrive, _nextWisp;
        private bool _placed;

        private void OnEnable()
        {
            _t = 0;
            // Clearing _placed makes the next Update run Place again, so a re-enabled cloud rolls
            // a fresh layout and arrival time.
            _placed = false;
        }

        private void OnDisable()
        {
            _wisps?.Clear();
            // _fx is never parented to this transform, so it has to be hidden here and destroyed
            // in OnDestroy by hand.
            if (_fx != null) _fx.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            _wisps?.Clear();
            if (_fx != null) Destroy(_fx.gameObject);
        }

        private void Update()
        {
            if (!_placed) Place();
            if (_fx == null) return;
            _t += Time.deltaTime;
            // Age is negative until arrival: with _arrive 2 and _t 0.5 it is -1.5, and the cloud
            // stays hidden.
            float age = _t - _arrive;
            if (age < 0)
            {
                SetVisible(false);
                return;
            }
            SetVisible(true);
            // Grow eases from 0 to 1 over the first 0.7 s. Pulse starts at 1.35 and decays toward
            // 1, about 1.08 at age 1.
            float grow = Mathf.SmoothStep(0f, 1f, age / 0.7f);
            float pulse = 1f + 0.35f * Mathf.Exp(-age * 1.5f);
            var cam = Camera.main;
            var face = cam != null ? cam.transform.rotation : Quaternion.identity;
            if (_block == null) _block = new MaterialPropertyBlock();
            for (int i = 0; i < _banks.Length; i++)
            {
                float seed = _seeds[i];
                float swell = Mathf.PerlinNoise(_t * 0.35f + seed, seed * 2f);
                float tone = Mathf.PerlinNoise(seed * 3f, _t * 0.27f + seed);
                var wander = new Vector3(Mathf.Sin(_t * 0.4f + seed), 0f, Mathf.Cos(_t * 0.33f + seed * 1.7f)) * 0.22f;
                // At age 0, with a base size of 2 and a swell of 0.5, this gives 2 × 1.0 × 1.35 ×
                // 0.5 = 1.35.
                float size = _sizes[i] * (0.85f + 0.3f * swell) * pulse * Mathf.Lerp(0.5f, 1f, grow);
                var bank = _banks[i];
                bank.localScale = new Vector3(size, size * 0.75f, 1f);
                // Each bank faces the camera and rolls slowly, even banks one way and odd banks
                // the other.
                bank.rotation = face * Quaternion.Euler(0f, 0f, seed * 40f + _t * (i % 2 == 0 ? 6f : -5f));
                bank.position = _fx.position + _spots[i] + wander + Vector3.up * (_heights[i] + 0.12f * Mathf.Sin(_t * 0.6f + seed));
                // Tone below 0.5 blends olive into gas; tone above it blends gas into pale.
                Color color = tone < 0.5f
                    ? Color.Lerp(GasStrike.Olive, GasStrike.Gas, tone * 2f)
                    : Color.Lerp(GasStrike.Gas, GasStrike.Pale, (tone - 0.5f) * 2f);
                // Alpha is capped at 0.75 and is 0 at arrival, because grow starts at 0.
                color.a = Mathf.Min(0.75f, (0.45f + 0.15f * swell) * grow * pulse);
                _block.SetColor(ColorId, color);
                _block.SetTexture(TexId, HellpodDrop.SmokeTex);
                _renderers[i].SetPropertyBlock(_block);
            }
            // The stain fades in with grow, up to alpha 0.4.
            _block.SetColor(ColorId, new Color(GasStrike.Olive.r, GasStrike.Olive.g, GasStrike.Olive.b, 0.4f * grow));
            _block.SetTexture(TexId, HellpodDrop.SmokeTex);
            _stainRenderer.SetPropertyBlock(_block);
            if (_t >= _nextWisp)
            {
                // The first wisp comes 1–5 s after arrival, and each later one 3–6 s after the
                // previous.
                _nextWisp = _t + Random.Range(3f, 6f);
                _wisps.Add(new Vector3(Random.Range(-0.4f, 0.4f), 0.7f, Random.Range(-0.4f, 0.4f)),
                    new Vector3(Random.Range(-0.12f, 0.12f), Random.Range(0.25f, 0.45f), Random.Range(-0.12f, 0.12f)),
                    Random.Range(0.8f, 1.2f), Random.Range(3f, 4.5f), 0.4f, GasStrike.Pale);
            }
            _wisps.Update(_t);
        }

        private void SetVisible(bool on)
        {
            // Only the stain's state is checked, because the stain and the banks are always
            // toggled together.
            if (_stain.gameObject.activeSelf == on) return;
            _stain.gameObject.SetActive(on);
            foreach (var b in _banks) b.gameObject.SetActive(on);
        }

        private void Place()
        {
            _placed = true;
            if (_fx == null) Build();
            _fx.gameObject.SetActive(true);
            var here = transform.position;
            _fx.position = new Vector3(here.x, Barrage380.GroundY(here, here.y), here.z);
            _fx.rotation = Quaternion.identity;
            _stain.localRotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            // The arrival delay depends on the snapped ground position, so it must be read after
            // _fx is placed.
            _arrive = GasStrike.ArrivalDelay(_fx.position);
            _nextWisp = _arrive + Random.Range(1f, 5f);
            for (int i = 0; i < Banks; i++)
            {
                float angle = Random.value * Mathf.PI * 2f;
                float spread = Random.Range(0f, 0.35f);
                // Each bank's offset lies within 0.35 of the centre, on the flat plane.
                _spots[i] = new Vector3(Mathf.Cos(angle) * spread, 0f, Mathf.Sin(angle) * spread);
                _seeds[i] = Random.Range(0f, 100f);
                _sizes[i] = Random.Range(1.5f, 2.1f);
                _heights[i] = Random.Range(0.35f, 0.8f);
            }
            // Everything starts hidden, and Update shows it once age reaches 0.
            SetVisible(false);
        }

        private void Build()
        {
            _fx = new GameObject("HD_GasCloud").transform;
            // The separate root copies this object's layer, so it renders with the same cameras.
            _fx.gameObject.layer = gameObject.layer;
            _stain = Barrage380.Piece(_fx, "Stain", Barrage380.Disc, GasStrike.Stain, new Vector3(0f, 0.045f, 0f), Vector3.one * 0.85f);
            _stainRenderer = _stain.GetComponent<MeshRenderer>();
            _banks = new Transform[Banks];
            _renderers = new MeshRenderer[Banks];
            _spots = new Vector3[Banks];
            _seeds = new float[Banks];
            _sizes = new float[Banks];
            _heights = new float[Banks];
            for (int i = 0; i < Banks; i++)
            {
                // All banks share one mesh and one material; their individual look comes only from
                // the property block.
                _banks[i] = Barrage380.Piece(_fx, "Fog" + i, HellpodDrop.Quad, GasStrike.Fog, Vector3.zero, Vector3.one);
                _renderers[i] = _banks[i].GetComponent<MeshRenderer>();
            }
            _wisps = new Puffs(_fx);
        }
    }
}
