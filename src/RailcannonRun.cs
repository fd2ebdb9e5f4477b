/*
 * Plays one orbital railcannon strike at a point, driven by _t, the seconds since Begin. Begin
 * places the object, starts the beacon and sounds and builds the ground reticle and sky glint,
 * then Step runs every frame from Update. Until _hit is set, Step animates the reticle, glint and
 * falling slug; once _t reaches ImpactAt, Impact spawns the blast pieces and sets _hit, and from
 * then on Blast fades each piece by time since impact, destroying it and nulling its field so
 * later frames skip it. Materials are made per strike and freed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace HelldiverTree;

internal class RailcannonRun : EagleRun
{
	/// <summary>
	/// Blue tint used for the low-charge glint, the halo, the coils after impact, the ion wave and
	/// the settling light.
	/// </summary>
	private static readonly Color Ion = new Color(0.5f, 0.8f, 1f);

	private static readonly Color Hot = new Color(0.95f, 0.98f, 1f);

	/// <summary>
	/// Reticle red; it blinks before lock and flashes from white back to this colour at lock.
	/// </summary>
	private static readonly Color Lock = new Color(1f, 0.15f, 0.08f);

	/// <summary>
	/// Seconds the slug takes to fall from _star to the ground, starting at 1.23 s, so it reaches
	/// the ground at 1.30 s.
	/// </summary>
	private const float Draw = 0.07f;

	/// <summary>
	/// At this time the chevrons stop spinning and closing in and start to pulse.
	/// </summary>
	private const float LockAt = 0.95f;

	/// <summary>
	/// Glint charge starts here and is full 0.93 s later, at 1.23 s, the same moment the launch
	/// swell and slug fall begin.
	/// </summary>
	private const float ChargeFrom = 0.3f;

	private const float Life = 9f;

	/// <summary>
	/// The scorch keeps full alpha until Life minus this (6.5 s), then reaches zero at Life.
	/// </summary>
	private const float ScorchFade = 2.5f;

	/// <summary>
	/// Local height of the top of the column and halo; SetColumn spans from a bottom height up to
	/// this.
	/// </summary>
	private const float Sky = 30f;

	/// <summary>
	/// The ...Gone values are seconds after impact at which Blast has fully faded each effect.
	/// </summary>
	private const float ColumnGone = 0.9f;

	private const float CoilsGone = 1.3f;

	private const float SparksGone = 1.6f;

	private const float ArcsGone = 0.9f;

	private const float MoltenGone = 4f;

	private const float Gravity = 14f;

	private const int Chevrons = 3;

	private const int Coils = 56;

	private const int Sparks = 22;

	private const int Arcs = 6;

	/// <summary>
	/// JitterArcs places point j at j / 7 along the arc, so with 8 points the last one lands
	/// exactly on the arc end.
	/// </summary>
	private const int ArcPoints = 8;

	private Vector3 _at;

	/// <summary>
	/// Strike radius in world units, set in Begin from the ring count.
	/// </summary>
	private float _r;

	private float _t;

	/// <summary>
	/// Local height of the glint and of the slug's start; the coils are stacked up to this height.
	/// </summary>
	private float _star;

	private float _nextJitter;

	/// <summary>
	/// Switches Step from the approach branch to the Blast branch; set once by Impact.
	/// </summary>
	private bool _hit;

	private StratagemBeacon _beacon;

	private Transform _reticle;

	private Transform _ring;

	private Transform _glint;

	private Transform _flare;

	private Transform _column;

	private Transform _halo;

	private Transform _slug;

	private Transform _core;

	private Transform _flashDisc;

	private Transform _wave;

	private Transform _ionWave;

	private Transform _dust;

	private Transform _molten;

	private Transform _scorch;

	private Transform[] _chevrons;

	private Transform[] _coils;

	private Transform[] _sparks;

	/// <summary>
	/// World-space velocity of each spark, integrated and stored back every frame by UpdateSparks.
	/// </summary>
	private Vector3[] _sparkVel;

	/// <summary>
	/// Starting angle of each coil around the column axis, which gives the coils their helix.
	/// </summary>
	private float[] _coilAngle;

	private LineRenderer[] _arcs;

	/// <summary>
	/// Horizontal offset from _at to the far end of each arc.
	/// </summary>
	private Vector3[] _arcEnd;

	private Light _light;

	private Material _reticleMat;

	private Material _glintMat;

	private Material _columnMat;

	private Material _haloMat;

	private Material _coreMat;

	private Material _coilMat;

	private Material _flashMat;

	private Material _waveMat;

	private Material _ionMat;

	private Material _dustMat;

	private Material _sparkMat;

	private Material _arcMat;

	private Material _moltenMat;

	private Material _scorchMat;

	private Puffs _smoke;

	internal override void Begin(Vector3 at, int radius, int layer)
	{
		_at = at;
		// Example: radius 2 gives 2.5 * HexWidth, so the ring edge sits half a hex beyond the
		// outer ring.
		_r = (radius + 0.5f) * Barrage380.HexWidth;
		base.gameObject.layer = layer;
		base.transform.position = at;
		_star = EagleJet.HeightInView(_at, 14f, 3f, 0.9f);
		_smoke = new Puffs(base.transform);
		_beacon = new StratagemBeacon(base.transform, "Rail");
		Sfx.Say("vo_orbital");
		Sfx.Play("rail_laser");
		BuildReticle();
		BuildGlint();
		// Only children that exist at this point (reticle and glint) get the layer here; BuildArcs
		// sets the layer on its own objects.
		foreach (Transform child in GetComponentsInChildren<Transform>(true))
		{
			child.gameObject.layer = layer;
		}
		// Runs the first frame at _t = 0 so the reticle and glint are posed and coloured before
		// they are first drawn.
		Step();
	}

	/// <summary>
	/// Ground height under p, used to keep chevrons, arcs, sparks and the boom on the terrain.
	/// </summary>
	private float Ground(Vector3 p)
	{
		return Barrage380.GroundY(p, _at.y);
	}

	private void BuildReticle()
	{
		_reticle = new GameObject("Reticle").transform;
		_reticle.SetParent(base.transform, false);
		// The material starts fully transparent; UpdateReticle sets its alpha every frame.
		_reticleMat = Barrage380.Glow("RailReticle", new Color(Lock.r, Lock.g, Lock.b, 0f), null, 3050);
		_ring = Barrage380.Piece(_reticle, "Ring", Barrage380.Ring, _reticleMat, new Vector3(0f, 0.07f, 0f), new Vector3(_r, 1f, _r));
		_chevrons = new Transform[Chevrons];
		for (int i = 0; i < Chevrons; i++)
		{
			Transform chevron = new GameObject("Chevron" + i).transform;
			chevron.SetParent(_reticle, false);
			// Each chevron is two mirrored arms, yawed by plus and minus 144.5 degrees, forming a
			// V.
			foreach (float side in new float[2] { -1f, 1f })
			{
				Barrage380.Piece(chevron, "Arm", SentryModel.Cube, _reticleMat, new Vector3(0.15f * side, 0f, -0.21f), new Vector3(0.09f, 0.03f, 0.52f), Quaternion.Euler(0f, 144.5f * side, 0f));
			}
			_chevrons[i] = chevron;
		}
	}

	private void BuildGlint()
	{
		_glintMat = Barrage380.Glow("RailGlint", new Color(Ion.r, Ion.g, Ion.b, 0f), HellpodDrop.SmokeTex, 3060);
		_glint = Barrage380.Piece(base.transform, "Glint", SentryModel.Sphere, _glintMat, new Vector3(0f, _star, 0f), Vector3.one * 0.01f);
		_flare = new GameObject("Flare").transform;
		_flare.SetParent(_glint, false);
		// Two crossed bars; UpdateGlint turns them to the camera each frame so they read as a star
		// flare.
		Barrage380.Piece(_flare, "Wide", SentryModel.Cube, _glintMat, Vector3.zero, new Vector3(6f, 0.06f, 0.06f));
		Barrage380.Piece(_flare, "Tall", SentryModel.Cube, _glintMat, Vector3.zero, new Vector3(0.06f, 3f, 0.06f));
	}

	private void Update()
	{
		// Checked before advancing _t so no further frame is played once the battle is left.
		if (EagleRun.BattleLeft)
		{
			Object.Destroy(base.gameObject);
			return;
		}
		_t += Time.deltaTime;
		Step();
	}

	private void Step()
	{
		if (_beacon != null)
		{
			// ramp stays 1 until ImpactAt, then falls to 0 over 0.3 s; when the beacon reports it
			// is done the reference is dropped and no longer updated.
			float ramp = 1f - Mathf.Clamp01((_t - ImpactAt) / 0.3f);
			if (!_beacon.Update(_t, ramp))
			{
				_beacon = null;
			}
		}
		UpdateGlint();
		if (!_hit)
		{
			UpdateReticle();
			UpdateSlug();
			if (_t >= ImpactAt)
			{
				// Impact sets _hit, so this runs once and the next frame goes to Blast.
				Impact();
			}
		}
		else
		{
			Blast(_t - ImpactAt);
		}
		_smoke.Update(_t);
		// Hard lifetime of Life (9 s). The scorch fade in Blast is timed to reach
		// zero at this moment.
		if (_t >= Life)
		{
			Object.Destroy(base.gameObject);
		}
	}

	private static float ImpactAt => Railcannon.ImpactAt;

	private void UpdateReticle()
	{
		// lockIn runs 0 to 1 over LockAt. At _t = 0.475, lockIn = 0.5, spin = 300 * 0.25 = 75
		// degrees and reach = 1.375 * _r; from LockAt on, spin is 0 and reach is 1.05 * _r.
		float lockIn = Mathf.Clamp01(_t / LockAt);
		float remaining = 1f - lockIn;
		float reach = Mathf.Lerp(1.7f, 1.05f, Mathf.SmoothStep(0f, 1f, lockIn));
		float spin = 300f * remaining * remaining;
		bool locked = _t >= LockAt;
		float pulse = (locked ? (1f + 0.12f * Mathf.Sin((_t - LockAt) * 40f)) : 1f);
		for (int i = 0; i < _chevrons.Length; i++)
		{
			// Chevrons sit 120 degrees apart, starting at 90 degrees, all offset by the same spin.
			float angle = (90f + i * 360f / Chevrons + spin) * Mathf.Deg2Rad;
			Vector3 spot = _at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * _r * reach;
			_chevrons[i].position = new Vector3(spot.x, Ground(spot) + 0.08f, spot.z);
			// Each chevron faces the centre on the horizontal plane.
			_chevrons[i].rotation = Quaternion.LookRotation(new Vector3(_at.x - spot.x, 0f, _at.z - spot.z), Vector3.up);
			_chevrons[i].localScale = Vector3.one * pulse;
		}
		float fadeIn = Mathf.Clamp01(_t / 0.15f);
		if (!locked)
		{
			// The blink speeds up as lock nears: the period shrinks from 0.3 s to 0.1 s, bright
			// for the first 60% of each period, all scaled by a 0.15 s fade-in.
			float period = Mathf.Lerp(0.3f, 0.1f, lockIn);
			bool bright = Mathf.Repeat(_t, period) < period * 0.6f;
			_reticleMat.color = new Color(Lock.r, Lock.g, Lock.b, fadeIn * (bright ? 0.95f : 0.35f));
			return;
		}
		// At lock the reticle turns white and fades back to solid Lock red over 0.15 s.
		float flash = 1f - Mathf.Clamp01((_t - LockAt) / 0.15f);
		Color color = Color.Lerp(Lock, Color.white, flash);
		_reticleMat.color = new Color(color.r, color.g, color.b, 1f);
	}

	private void UpdateGlint()
	{
		if (_glint != null)
		{
			// After 1.42 s the glint is removed for good; later calls see null and do nothing.
			if (_t >= 1.42f)
			{
				Object.Destroy(_glint.gameObject);
				_glint = null;
				return;
			}
			Camera main = Camera.main;
			if (main != null)
			{
				_flare.rotation = main.transform.rotation;
			}
			float charge = Mathf.Clamp01((_t - ChargeFrom) / 0.93f);
			float launch = Mathf.Clamp01((_t - 1.23f) / 0.05f);
			float flicker = 0.8f + 0.2f * Mathf.PerlinNoise(_t * 30f, 0.7f);
			// Example: at full charge with flicker near 1, the size is 0.45, and after the 0.05 s
			// launch ramp it is 0.45 + 0.9 = 1.35.
			float size = Mathf.Lerp(0.05f, 0.45f, charge * charge) * flicker + 0.9f * launch;
			_glint.localScale = Vector3.one * size;
			// The flare is a child of the glint, so dividing by the glint size keeps its world
			// size independent of the glint's swell; launch then doubles it.
			_flare.localScale = Vector3.one * (0.35f + 0.65f * charge) / Mathf.Max(0.05f, size) * (1f + launch);
			Color color = Color.Lerp(Ion, Hot, charge);
			// Alpha reaches its 0.95 cap once charge passes one third, about 0.61 s.
			_glintMat.color = new Color(color.r, color.g, color.b, Mathf.Clamp01(charge * 3f) * 0.95f);
		}
	}

	private void UpdateSlug()
	{
		float fall = (_t - 1.23f) / Draw;
		// Nothing happens before 1.23 s; on the first frame after, the column, halo and slug are
		// created once, guarded by the _column null check.
		if (!(fall < 0f))
		{
			if (_column == null)
			{
				_columnMat = Barrage380.Glow("RailColumn", Hot, null, 3055);
				_haloMat = Barrage380.Glow("RailHalo", new Color(Ion.r, Ion.g, Ion.b, 0.4f), null, 3054);
				_column = Barrage380.Piece(base.transform, "Column", SentryModel.Prism(8), _columnMat, Vector3.zero, Vector3.one * 0.01f);
				_halo = Barrage380.Piece(base.transform, "Halo", SentryModel.Prism(8), _haloMat, Vector3.zero, Vector3.one * 0.01f);
				_slug = Barrage380.Piece(base.transform, "Slug", SentryModel.Sphere, _columnMat, Vector3.zero, new Vector3(0.35f, 1.2f, 0.35f));
			}
			// The slug drops from _star to 0 over Draw seconds and the column bottom follows it,
			// so the beam grows down from Sky; after landing it stays at ground level until
			// Impact.
			float height = Mathf.Lerp(_star, 0f, Mathf.Clamp01(fall));
			SetColumn(height, 0.18f, 0.7f);
			_slug.localPosition = new Vector3(0f, height, 0f);
		}
	}

	private void SetColumn(float bottom, float width, float haloWidth)
	{
		// Example: bottom 0 gives span 30 and middle 15, so the column runs from the ground to
		// Sky.
		float span = Sky - bottom;
		float middle = bottom + span * 0.5f;
		_column.localPosition = _halo.localPosition = new Vector3(0f, middle, 0f);
		_column.localScale = new Vector3(width, span, width);
		_halo.localScale = new Vector3(haloWidth, span, haloWidth);
	}

	private void Impact()
	{
		_hit = true;
		// The slug exists only if UpdateSlug ran past 1.23 s, so it is checked for null.
		if (_slug != null)
		{
			Object.Destroy(_slug.gameObject);
			_slug = null;
		}
		Object.Destroy(_reticle.gameObject);
		CameraController.instance?.Shake(ShakeIntensity.Large);
		Hellbomb.GameBoom(new Vector3(_at.x, Ground(_at), _at.z), Sfx.Play("rail_impact"));
		_light = Barrage380.PointLight(base.transform, new Vector3(0f, 1.5f, 0f), Hot, _r * 2.4f, 10f);
		_scorchMat = Barrage380.Glow("RailScorch", new Color(0.06f, 0.055f, 0.06f, 0.92f), HellpodDrop.SmokeTex, 3005);
		// The scorch gets a random yaw; it is never removed by Blast and only fades through its
		// alpha until the object dies at Life.
		_scorch = Barrage380.Piece(base.transform, "Scorch", Barrage380.Disc, _scorchMat, new Vector3(0f, 0.08f, 0f), new Vector3(_r * 0.5f, 1f, _r * 0.5f), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
		Barrage380.Piece(_scorch, "Hole", Barrage380.Disc, _scorchMat, new Vector3(0f, 0.005f, 0f), new Vector3(0.4f, 1f, 0.4f));
		_moltenMat = Barrage380.Glow("RailMolten", Hot, HellpodDrop.SmokeTex, 3006);
		_molten = Barrage380.Piece(base.transform, "Molten", Barrage380.Disc, _moltenMat, new Vector3(0f, 0.09f, 0f), new Vector3(_r * 0.22f, 1f, _r * 0.22f));
		_flashMat = Barrage380.Glow("RailGroundFlash", new Color(0.85f, 0.93f, 1f, 0.85f), HellpodDrop.SmokeTex, 3007);
		_flashDisc = Barrage380.Piece(base.transform, "GroundFlash", Barrage380.Disc, _flashMat, new Vector3(0f, 0.1f, 0f), new Vector3(_r * 1.1f, 1f, _r * 1.1f));
		_waveMat = Barrage380.Glow("RailWave", new Color(1f, 1f, 1f, 0.9f), null, 3050);
		// The waves start at scale 0.3, matching the 0.3 base radius that Wave adds.
		_wave = Barrage380.Piece(base.transform, "Wave", Barrage380.Ring, _waveMat, new Vector3(0f, 0.16f, 0f), Vector3.one * 0.3f);
		_ionMat = Barrage380.Glow("RailIonWave", new Color(Ion.r, Ion.g, Ion.b, 0.7f), null, 3050);
		_ionWave = Barrage380.Piece(base.transform, "IonWave", Barrage380.Ring, _ionMat, new Vector3(0f, 0.14f, 0f), Vector3.one * 0.3f);
		_dustMat = Barrage380.Glow("RailDustWave", new Color(0.6f, 0.55f, 0.5f, 0.45f), null, 3050);
		_dust = Barrage380.Piece(base.transform, "DustWave", Barrage380.Ring, _dustMat, new Vector3(0f, 0.12f, 0f), Vector3.one * 0.3f);
		_coreMat = Barrage380.Glow("RailCore", Hot, null, 3050);
		_core = Barrage380.Piece(base.transform, "Core", SentryModel.Sphere, _coreMat, new Vector3(0f, 0.3f, 0f), Vector3.one * 0.01f);
		BuildCoils();
		BuildSparks();
		BuildArcs();
		// Three smoke sets: 9 puffs rising from the centre, 14 evenly spaced puffs pushed outward
		// along the ground, each jittered up to 0.6 of its slot, and 5 stacked puffs drifting
		// slowly up.
		for (int i = 0; i < 9; i++)
		{
			Vector2 offset = Random.insideUnitCircle * 0.5f;
			_smoke.Add(new Vector3(offset.x * 0.3f, 0.4f, offset.y * 0.3f), new Vector3(offset.x, Random.Range(4.5f, 7.5f), offset.y), Random.Range(0.9f, 1.4f), Random.Range(1.3f, 1.9f), 0.9f, new Color(0.38f, 0.31f, 0.25f));
		}
		for (int j = 0; j < 14; j++)
		{
			float angle = (j + Random.value * 0.6f) * (Mathf.PI * 2f) / 14f;
			Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
			_smoke.Add(dir * 0.5f + Vector3.up * 0.25f, dir * Random.Range(5.5f, 7.5f) + Vector3.up * Random.Range(0.2f, 0.5f), Random.Range(1.3f, 1.8f), Random.Range(1.8f, 2.5f), 0.8f, new Color(0.58f, 0.54f, 0.5f));
		}
		for (int k = 0; k < 5; k++)
		{
			_smoke.Add(new Vector3(Random.Range(-0.3f, 0.3f), 0.5f + 0.5f * k, Random.Range(-0.3f, 0.3f)), new Vector3(Random.Range(-0.2f, 0.2f), Random.Range(0.8f, 1.3f), Random.Range(-0.2f, 0.2f)), Random.Range(1.1f, 1.5f) + 0.1f * k, Random.Range(3.5f, 4.5f), 0.75f, new Color(0.3f, 0.31f, 0.34f));
		}
		// The rock pieces are built under a temporary parent for Scrap.Scatter; the Rubble object
		// is destroyed right after the call.
		Transform rubble = new GameObject("Rubble").transform;
		rubble.SetParent(base.transform, false);
		for (int l = 0; l < 12; l++)
		{
			float angle = Random.value * (Mathf.PI * 2f);
			float dist = Random.Range(0.15f, 0.6f);
			Barrage380.Piece(rubble, "Rock" + l, (l % 3 == 0) ? SentryModel.Prism(6) : SentryModel.Cube, (l % 2 == 0) ? SentryModel.Dark : SentryModel.Armor, new Vector3(Mathf.Cos(angle) * dist, 0.2f, Mathf.Sin(angle) * dist), Vector3.one * Random.Range(0.1f, 0.3f), Random.rotation);
		}
		Scrap.Scatter(rubble, _at, _at.y, 1.6f);
		Object.Destroy(rubble.gameObject);
	}

	private void BuildCoils()
	{
		_coilMat = Barrage380.Glow("RailCoil", new Color(Ion.r, Ion.g, Ion.b, 0.9f), HellpodDrop.SmokeTex, 3056);
		_coils = new Transform[Coils];
		_coilAngle = new float[Coils];
		for (int i = 0; i < Coils; i++)
		{
			// Example: coil 0 sits at 0.5 / 56 of _star; the angle makes one full turn per 0.8
			// units of height, so the coils trace a helix that starts on the axis until Blast
			// pushes them out.
			float height = (i + 0.5f) / Coils * _star;
			_coilAngle[i] = height / 0.8f * (Mathf.PI * 2f);
			_coils[i] = Barrage380.Piece(base.transform, "Coil" + i, SentryModel.Sphere, _coilMat, new Vector3(0f, height, 0f), Vector3.one * 0.2f);
		}
	}

	private void BuildSparks()
	{
		_sparkMat = Barrage380.Glow("RailSpark", new Color(1f, 0.95f, 0.8f, 1f), null, 3050);
		_sparks = new Transform[Sparks];
		_sparkVel = new Vector3[Sparks];
		for (int i = 0; i < Sparks; i++)
		{
			float angle = Random.value * (Mathf.PI * 2f);
			Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
			// Each spark flies outward at 4 to 10 and upward at 3 to 9 units per second, starting
			// 0.2 out from the centre and 0.3 up.
			_sparkVel[i] = dir * Random.Range(4f, 10f) + Vector3.up * Random.Range(3f, 9f);
			_sparks[i] = Barrage380.Piece(base.transform, "Spark" + i, SentryModel.Cube, _sparkMat, dir * 0.2f + Vector3.up * 0.3f, new Vector3(0.05f, 0.05f, 0.3f));
		}
	}

	private void BuildArcs()
	{
		_arcMat = Barrage380.Glow("RailArc", new Color(0.8f, 0.92f, 1f, 1f), null, 3057);
		_arcs = new LineRenderer[Arcs];
		_arcEnd = new Vector3[Arcs];
		for (int i = 0; i < Arcs; i++)
		{
			GameObject arc = new GameObject("Arc" + i)
			{
				layer = base.gameObject.layer
			};
			arc.transform.SetParent(base.transform, false);
			LineRenderer line = arc.AddComponent<LineRenderer>();
			line.sharedMaterial = _arcMat;
			// JitterArcs writes world positions, so the line must use world space.
			line.useWorldSpace = true;
			line.positionCount = ArcPoints;
			line.numCapVertices = 2;
			line.shadowCastingMode = ShadowCastingMode.Off;
			line.receiveShadows = false;
			// Arcs are evenly spaced around the centre, each jittered by up to 0.3 of a slot, and
			// reach 0.6 to 1.05 of _r.
			float angle = (i + Random.Range(-0.3f, 0.3f)) * (Mathf.PI * 2f) / Arcs;
			_arcEnd[i] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * _r * Random.Range(0.6f, 1.05f);
			_arcs[i] = line;
		}
		JitterArcs();
	}

	private void JitterArcs()
	{
		for (int i = 0; i < _arcs.Length; i++)
		{
			// side is the horizontal perpendicular to the arc, along which the middle points are
			// jittered.
			Vector3 side = Vector3.Cross(Vector3.up, _arcEnd[i]).normalized;
			for (int j = 0; j < ArcPoints; j++)
			{
				float along = j / 7f;
				Vector3 straight = _at + _arcEnd[i] * along;
				// Endpoints get no sideways jitter, so every arc stays pinned between the centre
				// and its end.
				Vector3 offset = side * ((j == 0 || j == ArcPoints - 1) ? 0f : Random.Range(-0.35f, 0.35f));
				Vector3 point = straight + offset;
				point.y = Ground(point) + 0.12f + ((j == 0) ? 0.2f : Random.Range(0f, 0.15f));
				_arcs[i].SetPosition(j, point);
			}
			// Each arc is shown with a 75% chance per jitter, which, repeated every 0.05 s from
			// Blast, makes the arcs flicker.
			_arcs[i].enabled = (Random.value < 0.75f);
		}
		_nextJitter = _t + 0.05f;
	}

	private void Blast(float since)
	{
		if (_column != null)
		{
			float thinning = Mathf.Clamp01(since / ColumnGone);
			// Over 0.9 s the core beam narrows to zero while the halo widens from 0.7 to 1.8; the
			// square root makes the widening fast at first.
			SetColumn(0f, 0.18f * (1f - thinning), Mathf.Lerp(0.7f, 1.8f, Mathf.Sqrt(thinning)));
			_columnMat.color = new Color(Hot.r, Hot.g, Hot.b, 1f - thinning);
			_haloMat.color = new Color(Ion.r, Ion.g, Ion.b, 0.4f * (1f - thinning));
			if (thinning >= 1f)
			{
				Done(ref _column);
				Done(ref _halo);
			}
		}
		if (_coils != null)
		{
			float coilsFade = Mathf.Clamp01(since / CoilsGone);
			// fling eases toward 1: at 0.5 s it is about 0.78, giving a radius of about 1.15.
			// Coils keep their heights and turn at 1.5 rad/s.
			float fling = 1f - Mathf.Exp(-since * 3f);
			float radius = 0.3f + 1.1f * fling;
			float size = 0.2f * (1f - 0.6f * coilsFade);
			for (int i = 0; i < _coils.Length; i++)
			{
				float angle = _coilAngle[i] + since * 1.5f;
				_coils[i].localPosition = new Vector3(Mathf.Cos(angle) * radius, _coils[i].localPosition.y, Mathf.Sin(angle) * radius);
				_coils[i].localScale = Vector3.one * size;
			}
			// The coils are white-hot at impact and turn ion blue within 0.2 s.
			Color color = Color.Lerp(Hot, Ion, Mathf.Clamp01(since / 0.2f));
			_coilMat.color = new Color(color.r, color.g, color.b, 0.9f * (1f - coilsFade));
			if (coilsFade >= 1f)
			{
				for (int j = 0; j < _coils.Length; j++)
				{
					Object.Destroy(_coils[j].gameObject);
				}
				_coils = null;
			}
		}
		if (_core != null)
		{
			// The core swells for 0.06 s, then shrinks over 0.3 s; at since = 0.21 collapse is 0.5
			// and the scale is 0.2 * _r. The 0.01 floor keeps the scale from reaching zero.
			float swell = Mathf.Clamp01(since / 0.06f);
			float collapse = Mathf.Clamp01((since - 0.06f) / 0.3f);
			_core.localScale = Vector3.one * Mathf.Max(0.01f, _r * 0.4f * Mathf.Sqrt(swell) * (1f - collapse));
			_coreMat.color = new Color(Hot.r, Hot.g, Hot.b, 1f - collapse);
			if (collapse >= 1f)
			{
				Done(ref _core);
			}
		}
		if (_flashDisc != null)
		{
			float flashFade = Mathf.Clamp01(since / 0.3f);
			Color flashColor = Color.Lerp(new Color(0.9f, 0.95f, 1f), Ion, flashFade);
			_flashMat.color = new Color(flashColor.r, flashColor.g, flashColor.b, 0.85f * (1f - flashFade));
			if (flashFade >= 1f)
			{
				Done(ref _flashDisc);
			}
		}
		// The three rings expand over 0.28 s, 0.7 s and 1.3 s to 1.45, 1.2 and 1.1 times _r.
		Wave(ref _wave, _waveMat, since / 0.28f, 1.45f, Color.white, 0.9f);
		Wave(ref _ionWave, _ionMat, since / 0.7f, 1.2f, Ion, 0.7f);
		Wave(ref _dust, _dustMat, since / 1.3f, 1.1f, new Color(0.6f, 0.55f, 0.5f), 0.45f);
		UpdateSparks(since);
		if (_arcs != null)
		{
			if (since >= ArcsGone)
			{
				foreach (LineRenderer arc in _arcs)
				{
					Object.Destroy(arc.gameObject);
				}
				_arcs = null;
			}
			else
			{
				if (_t >= _nextJitter)
				{
					JitterArcs();
				}
				// Arcs thin from 0.09 to 0.025 and stay opaque until 0.54 s, then fade to zero at
				// ArcsGone.
				float width = Mathf.Lerp(0.09f, 0.025f, since / ArcsGone);
				foreach (LineRenderer arc in _arcs)
				{
					arc.widthMultiplier = width;
				}
				_arcMat.color = new Color(0.8f, 0.92f, 1f, 1f - Mathf.Clamp01((since - 0.54f) / 0.36f));
			}
		}
		if (_light != null)
		{
			float settle = Mathf.Clamp01(since / 0.25f);
			_light.color = Color.Lerp(Hot, Ion, settle);
			// Over 0.25 s the light goes from Hot to Ion and dims from 10 to 3, then fades out
			// over the next 0.8 s and is destroyed once near zero.
			_light.intensity = Mathf.Lerp(10f, 3f, settle) * (1f - Mathf.Clamp01((since - 0.25f) / 0.8f));
			if (_light.intensity <= 0.01f)
			{
				Object.Destroy(_light.gameObject);
				_light = null;
			}
		}
		if (_molten != null)
		{
			float cool = Mathf.Clamp01(since / MoltenGone);
			// Cooling has two phases: white-hot to orange in the first quarter (1 s), then orange
			// to dark red; alpha falls as 1 - cool squared.
			Color moltenColor = ((cool < 0.25f) ? Color.Lerp(Hot, new Color(1f, 0.6f, 0.15f), cool / 0.25f) : Color.Lerp(new Color(1f, 0.6f, 0.15f), new Color(0.6f, 0.08f, 0.03f), (cool - 0.25f) / 0.75f));
			float flicker = 0.85f + 0.15f * Mathf.PerlinNoise(_t * 6f, 0.2f);
			_moltenMat.color = new Color(moltenColor.r, moltenColor.g, moltenColor.b, 0.95f * (1f - cool * cool) * flicker);
			if (cool >= 1f)
			{
				Done(ref _molten);
			}
		}
		// Example: at _t = 8, (9 - 8) / 2.5 = 0.4, so the alpha is about 0.37.
		_scorchMat.color = new Color(0.06f, 0.055f, 0.06f, 0.92f * Mathf.Clamp01((Life - _t) / ScorchFade));
	}

	private void Wave(ref Transform ring, Material mat, float s, float reach, Color c, float alpha)
	{
		if (ring != null)
		{
			s = Mathf.Clamp01(s);
			// Ease-out growth: at s = 0.5 the ring has covered 75% of _r * reach beyond the 0.3
			// base.
			float radius = 0.3f + _r * reach * (1f - (1f - s) * (1f - s));
			ring.localScale = new Vector3(radius, 1f, radius);
			mat.color = new Color(c.r, c.g, c.b, alpha * (1f - s));
			if (s >= 1f)
			{
				Done(ref ring);
			}
		}
	}

	private void UpdateSparks(float since)
	{
		if (_sparks == null)
		{
			return;
		}
		if (since >= SparksGone)
		{
			for (int i = 0; i < _sparks.Length; i++)
			{
				Object.Destroy(_sparks[i].gameObject);
			}
			_sparks = null;
			return;
		}
		float deltaTime = Time.deltaTime;
		for (int j = 0; j < _sparks.Length; j++)
		{
			Vector3 vel = _sparkVel[j];
			// Gravity is applied to the velocity before the move, and the result is kept in world
			// space.
			vel.y -= Gravity * deltaTime;
			Vector3 pos = _sparks[j].position + vel * deltaTime;
			float floor = Ground(pos) + 0.03f;
			// Sparks bounce only while falling, keeping 30% of vertical and half of horizontal
			// speed, so rising sparks below the floor are not snapped.
			if (pos.y < floor && vel.y < 0f)
			{
				pos.y = floor;
				vel = new Vector3(vel.x * 0.5f, (0f - vel.y) * 0.3f, vel.z * 0.5f);
			}
			_sparks[j].position = pos;
			if (vel.sqrMagnitude > 0.0001f)
			{
				_sparks[j].rotation = Quaternion.LookRotation(vel);
			}
			// The streak length follows speed: 5 units/s gives 0.2, clamped between 0.06 and 0.35.
			_sparks[j].localScale = new Vector3(0.05f, 0.05f, Mathf.Clamp(vel.magnitude * 0.04f, 0.06f, 0.35f));
			_sparkVel[j] = vel;
		}
		float fade = Mathf.Clamp01(since / SparksGone);
		Color color = Color.Lerp(new Color(1f, 0.95f, 0.8f), new Color(1f, 0.4f, 0.08f), fade);
		_sparkMat.color = new Color(color.r, color.g, color.b, 1f - fade * fade);
	}

	/// <summary>
	/// Takes the field by ref so the caller's field is nulled, which is what makes Blast skip that
	/// piece on later frames.
	/// </summary>
	private static void Done(ref Transform part)
	{
		Object.Destroy(part.gameObject);
		part = null;
	}

	private void OnDestroy()
	{
		_smoke?.Clear();
		_beacon?.Dispose();
		// Materials that were never created because a phase was not reached are still null, hence
		// the check.
		Material[] materials = new Material[14]
		{
			_reticleMat, _glintMat, _columnMat, _haloMat, _coreMat, _coilMat, _flashMat, _waveMat, _ionMat, _dustMat,
			_sparkMat, _arcMat, _moltenMat, _scorchMat
		};
		foreach (Material mat in materials)
		{
			if (mat != null)
			{
				Object.Destroy(mat);
			}
		}
	}
}
