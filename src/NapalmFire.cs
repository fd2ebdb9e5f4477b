/*
 * Draws a burning patch as its own root object, built once and not parented to this one, then
 * placed on the ground under this object. On the first Update after each enable, Place builds the
 * pieces through Build if needed and re-rolls the tar rotation, ignition delay, flame spots, noise
 * seeds and heights. Update keeps everything hidden until that delay passes, then grows the tar
 * and flames over 0.3 s with a height burst that decays. Each flame faces the main camera with
 * Perlin flicker and sway, and a smoke puff is emitted every 2.5–5 s. Disabling clears the smoke
 * and hides the root; destroying also destroys it.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace HelldiverTree
{
    // A napalm run's burning ground: a black tar pool with flames over it and
    // occasional smoke, laid out a touch differently every time.
    internal class NapalmFire : MonoBehaviour
    {
        // The outer tongues; one more burns at the centre.
        private const int Tongues = 3;
        /// <summary>
        /// Shared by every fire. Each flame overwrites both colour and texture in it before
        /// applying it, so no value carries over from one renderer to the next.
        /// </summary>
        private static MaterialPropertyBlock _block;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TexId = Shader.PropertyToID("_MainTex");

        private Transform _fx;
        private Transform _tar;
        private Transform[] _flames;
        private MeshRenderer[] _renderers;
        /// <summary>
        /// Per-flame arrays indexed like _flames; the last slot is always the centre tongue.
        /// </summary>
        private Vector3[] _spots;
        private float[] _seeds;
        private float[] _heights;
        private Puffs _smoke;
        /// <summary>
        /// Local clock since the last enable; _ignite and _nextSmoke are measured on it.
        /// </summary>
        private float _t;
        private float _ignite;
        private float _nextSmoke;
        private bool _placed;

        private void OnEnable()
        {
            // Re-enabled: the fire starts over and is placed anew.
            _t = 0f;
            // Clearing this makes the next Update call Place, which re-rolls the layout.
            _placed = false;
        }

        private void OnDisable()
        {
            _smoke?.Clear();
            // _fx sits outside this object's hierarchy, so it has to be hidden by hand.
            if (_fx != null) _fx.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            _smoke?.Clear();
            if (_fx != null) Object.Destroy(_fx.gameObject);
        }

        private void Update()
        {
            if (!_placed) Place();
            // Guard: Update cannot draw anything without the built root.
            if (_fx == null) return;

            _t += Time.deltaTime;
            float t = _t - _ignite;
            if (t < 0f)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            // grow goes 0→1 over the first 0.3 s after ignition. burst starts at 1.9 and decays;
            // at t = 1 s it is about 1 + 0.9·0.082 ≈ 1.07.
            float grow = Mathf.Clamp01(t / 0.3f);
            float burst = 1f + 0.9f * Mathf.Exp(-t * 2.5f);
            _tar.localScale = new Vector3(0.75f, 1f, 0.75f) * Mathf.Lerp(0.4f, 1f, grow);

            Camera cam = Camera.main;
            Vector3 up = cam != null ? cam.transform.up : Vector3.up;
            Quaternion face = cam != null ? cam.transform.rotation : Quaternion.identity;
            if (_block == null) _block = new MaterialPropertyBlock();

            for (int i = 0; i < _flames.Length; i++)
            {
                float seed = _seeds[i];
                float flicker = Mathf.PerlinNoise(_t * 2.6f + seed, seed * 3f);
                float sway = Mathf.PerlinNoise(seed * 5f, _t * 3.4f + seed);
                bool centre = i == _flames.Length - 1;
                // Example: base height 0.8 with flicker 0.5, once fully grown at t = 1 s, gives
                // 0.8·0.975·1.07 ≈ 0.84.
                float height = _heights[i] * (0.7f + 0.55f * flicker) * burst * grow;
                float width = (centre ? 0.32f : 0.5f) * (0.85f + 0.3f * sway) * Mathf.Lerp(0.6f, 1f, grow);
                Transform f = _flames[i];
                f.localScale = new Vector3(width, height, 1f);
                f.rotation = face * Quaternion.Euler(0f, 0f, (sway - 0.5f) * 14f);
                // The spot is a world offset from the root, which Place keeps unrotated. The lift
                // along the camera's up follows the current height, so the offset tracks the
                // flicker.
                f.position = _fx.position + _spots[i] + up * (height * 0.5f - 0.05f);

                Color c = centre
                    ? new Color(1f, 0.86f, 0.45f, 0.85f)
                    : Color.Lerp(new Color(1f, 0.38f, 0.06f), new Color(1f, 0.6f, 0.15f), flicker);
                // Outer tongues use alpha 0.8; the centre keeps the 0.85 set above.
                if (!centre) c.a = 0.8f;
                _block.SetColor(ColorId, c);
                _block.SetTexture(TexId, Napalm.FlameTex);
                _renderers[i].SetPropertyBlock(_block);
            }

            if (_t >= _nextSmoke)
            {
                // The next puff is due 2.5–5 s from now on the local clock.
                _nextSmoke = _t + Random.Range(2.5f, 5f);
                _smoke.Add(new Vector3(Random.Range(-0.3f, 0.3f), 0.9f, Random.Range(-0.3f, 0.3f)),
                    new Vector3(Random.Range(-0.15f, 0.15f), Random.Range(0.7f, 1.1f), Random.Range(-0.15f, 0.15f)),
                    Random.Range(0.9f, 1.3f), Random.Range(2.5f, 3.5f), 0.45f,
                    new Color(0.08f, 0.07f, 0.06f));
            }
            _smoke.Update(_t);
        }

        private void SetVisible(bool on)
        {
            // The tar's active state stands for the whole set, so repeated calls with the same
            // value do nothing.
            if (_tar.gameObject.activeSelf == on) return;
            _tar.gameObject.SetActive(on);
            foreach (Transform f in _flames) f.gameObject.SetActive(on);
        }

        private void Place()
        {
            _placed = true;
            if (_fx == null) Build();
            _fx.gameObject.SetActive(true);
            Vector3 at = transform.position;
            // The root is set at ground height under this object, and its rotation is reset so the
            // unrotated spot offsets line up with it.
            _fx.position = new Vector3(at.x, Barrage380.GroundY(at, at.y), at.z);
            _fx.rotation = Quaternion.identity;
            _tar.localRotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            _ignite = Random.Range(0f, 0.3f);
            // The first smoke comes 0.5–4 s after ignition. It is compared against _t, which
            // already includes the delay.
            _nextSmoke = _ignite + Random.Range(0.5f, 4f);
            for (int i = 0; i < _flames.Length; i++)
            {
                bool centre = i == _flames.Length - 1;
                float angle = Random.value * Mathf.PI * 2f;
                // The centre tongue sits 0.05 from the middle; outer ones sit on a random bearing
                // 0.15–0.45 out.
                float r = centre ? 0.05f : Random.Range(0.15f, 0.45f);
                _spots[i] = new Vector3(Mathf.Cos(angle) * r, 0.03f, Mathf.Sin(angle) * r);
                _seeds[i] = Random.Range(0f, 100f);
                _heights[i] = centre ? Random.Range(0.45f, 0.6f) : Random.Range(0.6f, 0.95f);
            }
            // Everything stays hidden until Update sees the ignition time pass.
            SetVisible(false);
        }

        private void Build()
        {
            _fx = new GameObject("HD_NapalmFire").transform;
            _fx.gameObject.layer = gameObject.layer;
            // The black pool under the fire.
            _tar = Barrage380.Piece(_fx, "Tar", Barrage380.Disc, Napalm.Tar,
                new Vector3(0f, 0.04f, 0f), Vector3.one * 0.75f);
            // Four slots in all: three outer tongues plus the centre one last.
            _flames = new Transform[Tongues + 1];
            _renderers = new MeshRenderer[_flames.Length];
            _spots = new Vector3[_flames.Length];
            _seeds = new float[_flames.Length];
            _heights = new float[_flames.Length];

            for (int i = 0; i < _flames.Length; i++)
            {
                _flames[i] = Barrage380.Piece(_fx, "Flame" + i, HellpodDrop.Quad,
                    Napalm.Flames, Vector3.zero, Vector3.one);
                _renderers[i] = _flames[i].GetComponent<MeshRenderer>();
            }
            // The smoke is given _fx, so it goes with the root rather than this object.
            _smoke = new Puffs(_fx);
        }
    }
}
