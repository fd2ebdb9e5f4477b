/*
 * Once enabled, the marker registers with OrbitalPrecision. On its first Update it records its
 * position, plays sounds and builds a separate beacon object: a dashed outer ring, an inner ring,
 * ticks, a ground wash, a stake with lamp and beam, a light and dust puffs. Each later frame
 * animates these from the elapsed time _t: a fade-in, the stake bounce, the growing beam, a
 * flashing lamp and a bright arc sweeping the ring. HandOver or disabling only hides the beacon,
 * while destroying the marker unregisters it and destroys the beacon and the five materials.
 */
using System.Linq;
using UnityEngine;

namespace HelldiverTree;

internal class PrecisionMarker : MonoBehaviour
{
    public int Radius = 2;
    /// <summary>
    /// Shade scales this colour for all five materials, and the point light uses it directly.
    /// </summary>
    public Color Tint = OrbitalPrecision.Red;

    /// <summary>
    /// Picks which voice line Place plays.
    /// </summary>
    public bool Supply;

    private const int RingDashes = 40;
    private const int InnerDashes = 16;
    private const float Bounce = 0.35f;
    private const float BeamGrow = 0.5f;
    private const float FadeIn = 0.4f;

    private Transform _fx;
    /// <summary>
    /// World position captured at placement; the beacon root sits here and the ticks are centred on
    /// it.
    /// </summary>
    internal Vector3 At;
    internal float PutAway;
    internal bool Placed;
    /// <summary>
    /// Once set, Update stops animating the beacon.
    /// </summary>
    internal bool Spent;

    private Transform _stake, _lamp, _beam;
    private Transform[] _ring, _inner, _ticks;
    private Light _light;
    private Material _bright, _dim, _wash, _beamMat, _lampMat;
    private MeshRenderer[] _ringRenderers;
    private Puffs _dust;
    /// <summary>
    /// _t is seconds since enable and drives every animation; _r is the outer ring radius in world
    /// units, set in Place.
    /// </summary>
    private float _t, _r;

    private void OnEnable()
    {
        // Clearing Placed makes the next Update rebuild the beacon at the current position, and
        // the zeroed _t replays the fade-in.
        _t = 0;
        Placed = false;
        Spent = false;
        OrbitalPrecision.Arm(this);
    }

    /* Whenever the item is parked, the visual goes with it. */
    private void OnDisable()
    {
        PutAway = Time.time;
        if (_fx != null) _fx.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        OrbitalPrecision.Forget(this);
        Clear();
        // The materials are created once in Build and reused across rebuilds, so they are released
        // only here.
        foreach (Material m in new[] { _bright, _dim, _wash, _beamMat, _lampMat })
            if (m != null) Object.Destroy(m);
    }

    internal void HandOver()
    {
        // Unlike Clear, this hides the beacon but keeps it, and Spent freezes its animation.
        Spent = true;
        if (_fx != null) _fx.gameObject.SetActive(false);
    }

    /// <summary>
    /// Destroys the beacon hierarchy and drops the reference, so Update returns early until a new
    /// Build.
    /// </summary>
    private void Clear()
    {
        _dust?.Clear();
        if (_fx != null) Object.Destroy(_fx.gameObject);
        _fx = null;
    }

    private void Update()
    {
        // Placement happens on the first frame after enabling, so At is the position at that
        // frame.
        if (!Placed) Place();
        if (_fx == null || Spent) return;
        _t += Time.deltaTime;
        float fade = Mathf.Clamp01(_t / FadeIn);

        /* Settling in: it bounces once when it lands and the beam grows out of
           it. */
        // The stake bounces once and settles: at _t = 0 it sits 0.5 up, and the height reaches
        // zero when _t hits Bounce, so the envelope (1 - _t / Bounce) ends the motion without a jump.
        float drop = _t < Bounce ? Mathf.Abs(Mathf.Cos(_t / Bounce * Mathf.PI * 1.5f)) * 0.5f * (1 - _t / Bounce) : 0;
        _stake.localPosition = new Vector3(0, drop, 0);
        // The beam starts growing 0.21 s after enable and is full height at 0.71 s; at _t = 0.46
        // the input is 0.5, SmoothStep gives 0.5, and the beam is 15 units tall.
        float grow = Mathf.SmoothStep(0, 1, Mathf.Clamp01((_t - 0.21f) / BeamGrow));
        float pulse = 0.07f * (1 + 0.25f * Mathf.Sin(_t * 23));
        _beam.localScale = new Vector3(pulse, Mathf.Max(0.01f, 30f * grow), pulse);
        _beam.localPosition = new Vector3(0, 0.3f + 15f * grow, 0);   // base kept on the stake
        _beamMat.color = Shade(1, 0.45f * fade);

        // The lamp cycles every 0.8 s and is bright for the first 0.4 s of each cycle.
        bool flash = Mathf.Repeat(_t, 0.8f) < 0.4f;
        _lamp.localScale = Vector3.one * (flash ? 0.16f : 0.1f);
        _light.intensity = (flash ? 3f : 1.2f) * fade;

        // The head goes once round the ring every 1/0.3 ≈ 3.3 s, and the 8 dashes at and behind it
        // use _bright; with head 5 these are dashes 38, 39 and 0 to 5.
        int head = (int)(Mathf.Repeat(_t * 0.3f, 1) * RingDashes);
        for (int i = 0; i < RingDashes; i++)
            _ringRenderers[i].sharedMaterial = ((head - i + RingDashes) % RingDashes < 8) ? _bright : _dim;
        // The tick radius swings between _r - 0.8 and _r - 0.3.
        OrbitalPrecision.Ticks(_ticks, At, _r - 0.55f - 0.25f * Mathf.Sin(_t * 4));

        _bright.color = Shade(1, 0.95f * fade);
        _dim.color = Shade(0.75f, 0.4f * fade);
        _wash.color = Shade(1, 0.07f * fade);
        _lampMat.color = Shade(1, 0.95f * fade);
        _dust.Update(_t);
    }

    private Color Shade(float k, float alpha) => new(Tint.r * k, Tint.g * k, Tint.b * k, alpha);

    private void Place()
    {
        Placed = true;
        Sfx.Play("beacon");
        Sfx.Say(Supply ? "vo_supplies" : "vo_orbital");
        // Removes any beacon left from an earlier placement before building a new one.
        Clear();
        At = transform.position;

        // Radius 2 gives a ring 2.5 hex widths across from the centre.
        _r = (Radius + 0.5f) * Barrage380.HexWidth;
        Build();
        _fx.gameObject.SetActive(true);
        for (int i = 0; i < 5; i++)
        {
            // Five puffs go out round a circle, each angle pushed forward by up to half its 72°
            // sector.
            float a = (i + Random.value * 0.5f) * Mathf.PI * 2 / 5;
            Vector3 d = new(Mathf.Cos(a), 0, Mathf.Sin(a));
            _dust.Add(d * 0.15f + Vector3.up * 0.1f,
                      d * Random.Range(0.6f, 1) + Vector3.up * 0.15f,
                      Random.Range(0.35f, 0.5f), Random.Range(0.8f, 1.1f), 0.6f,
                      new Color(0.55f, 0.51f, 0.46f));
        }
    }

    private void Build()
    {
        _fx = new GameObject("HD_PrecisionBeacon").transform;
        _fx.gameObject.layer = gameObject.layer;
        _fx.position = At;
        _dust = new Puffs(_fx);

        if (_bright == null)
        {
            _bright = Barrage380.Glow("PrecisionBright", Color.clear, null, 3050);
            _dim = Barrage380.Glow("PrecisionDim", Color.clear, null, 3050);
            _wash = Barrage380.Glow("PrecisionWash", Color.clear, null, 3010);
            _beamMat = Barrage380.Glow("PrecisionBeam", Color.clear, null, 3050);
            _lampMat = Barrage380.Glow("PrecisionLamp", Color.clear, null, 3050);
        }
        // Everything starts transparent, and Update fades the colours in through the fade factor.
        _bright.color = _dim.color = _wash.color = _beamMat.color = _lampMat.color = Color.clear;

        _ring = OrbitalPrecision.Dashes(_fx, "Ring", RingDashes, _dim, _r, 0.55f, 0.13f);
        _ringRenderers = _ring.Select(d => d.GetComponent<MeshRenderer>()).ToArray();
        _inner = OrbitalPrecision.Dashes(_fx, "Inner", InnerDashes, _dim, _r * 0.35f, 0.5f, 0.07f);
        _ticks = OrbitalPrecision.MakeTicks(_fx, _bright);
        Barrage380.Piece(_fx, "Wash", Barrage380.Disc, _wash, new Vector3(0, 0.05f, 0), new Vector3(_r, 1, _r));

        _stake = new GameObject("Stake").transform;
        _stake.SetParent(_fx, false);
        Barrage380.Piece(_stake, "Stake", SentryModel.Prism(8), SentryModel.Dark, new Vector3(0, 0.15f, 0), new Vector3(0.16f, 0.3f, 0.16f));
        Barrage380.Piece(_stake, "Collar", SentryModel.Prism(8), SentryModel.Trim, new Vector3(0, 0.27f, 0), new Vector3(0.19f, 0.04f, 0.19f));
        _lamp = Barrage380.Piece(_stake, "Lamp", SentryModel.Sphere, _lampMat, new Vector3(0, 0.36f, 0), Vector3.one * 0.12f);
        _beam = Barrage380.Piece(_stake, "Beam", SentryModel.Prism(8), _beamMat, new Vector3(0, 0.3f, 0), new Vector3(0.07f, 0.01f, 0.07f));
        _light = Barrage380.PointLight(_stake, new Vector3(0, 0.6f, 0), Tint, 5, 0);
        // Copies the marker's layer onto every piece the helpers created, inactive ones included.
        foreach (Transform t in _fx.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = gameObject.layer;
    }
}
