/*
 * Plays a one-shot stim injection effect at a point and then removes itself. Begin places the
 * syringe, glow, light and the hidden heal pieces, and Update then drives everything from one
 * elapsed timer _t. In order, the pen swings in and sinks into the chest, the plunger is pushed,
 * and the pen is pulled out and thrown to bounce on the floor. At Stim.HealAt, Heal reveals the
 * burst pieces and spawns motes, Burst animates them and adds crosses, and UpdateMotes moves both
 * motes and crosses from one shared list. Update relies on the objects Begin creates, and
 * OnDestroy destroys the materials Begin made.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HelldiverTree;

internal class StimRun : EagleRun
{
	/// <summary>
	/// Looked up once and shared by every instance, so UpdateMotes sets the mote colour by id each
	/// frame.
	/// </summary>
	private static readonly int ColorId = Shader.PropertyToID("_Color");

	/// <summary>
	/// Times in seconds on _t: the pen reaches the chest at ArriveAt, puffs fire at JabAt, the
	/// plunger travels from PushFrom to PushTo, and the pen is pulled out from PullAt.
	/// </summary>
	private const float ArriveAt = 0.2f;

	private const float JabAt = 0.26f;

	private const float PushFrom = 0.28f;

	private const float PushTo = 0.58f;

	private const float PullAt = 0.78f;

	/// <summary>
	/// Total lifetime in seconds; the thrown pen shrinks away during the last second before it.
	/// </summary>
	private const float Life = 6f;

	/// <summary>
	/// How far the pen point sinks along -_out once inserted.
	/// </summary>
	private const float Inset = 0.07f;

	/// <summary>
	/// Counts down from Crosses, one per cross that Burst spawns.
	/// </summary>
	private int _crossesLeft = Crosses;

	private const int Crosses = 12;

	private const int MoteCount = 26;

	private const int RingCount = 3;

	/// <summary>
	/// Created on first use in UpdateMotes and shared by all instances.
	/// </summary>
	private static MaterialPropertyBlock _block;

	private Vector3 _feet;

	/// <summary>
	/// Injection point: ChestHeight above the feet, pushed 0.26 toward the camera.
	/// </summary>
	private Vector3 _chest;

	/// <summary>
	/// Unit direction the pen sticks out of the body along.
	/// </summary>
	private Vector3 _out;

	/// <summary>
	/// Horizontal, perpendicular to the camera facing, with a random sign that picks which way the
	/// pen is thrown.
	/// </summary>
	private Vector3 _side;

	private float _t;

	private float _floor;

	private float _spin;

	/// <summary>
	/// Measured in seconds since the heal, not on _t.
	/// </summary>
	private float _nextCross;

	private int _bounces;

	private bool _jabbed;

	private bool _healed;

	private bool _thrown;

	private bool _resting;

	private Syringe _pen;

	private Quaternion _penRot;

	private Vector3 _penV;

	private Vector3 _spinAxis;

	private Transform _glow;

	private Transform _wave;

	private Transform _flash;

	private Transform _aura;

	private readonly Transform[] _rings = new Transform[RingCount];

	private Material _glowMat;

	private Material _waveMat;

	private Material _flashMat;

	private Material _auraMat;

	private readonly Material[] _ringMats = new Material[RingCount];

	private Light _light;

	private Puffs _puffs;

	private readonly List<Mote> _motes = new List<Mote>();

	/// <summary>
	/// One billboard mote or one cross; R holds a single quad renderer for a mote and the two bar
	/// renderers for a cross, and Born can lie ahead of _t so spawns appear staggered.
	/// </summary>
	private sealed class Mote
	{
		public Transform T;

		public MeshRenderer[] R;

		public Vector3 From;

		public float Born;

		public float Life;

		public float Size;

		public float Rise;

		public float Phase;

		public float Radius;

		public bool Cross;
	}

	internal override void Begin(Vector3 at, int radius, int layer)
	{
		gameObject.layer = layer;
		Sfx.Play("stim", 1f, JabAt);
		// Feet snap to the ground height under the point, so the ground wave and flash sit on the
		// floor.
		_floor = Barrage380.GroundY(at, at.y);
		_feet = new Vector3(at.x, _floor, at.z);
		Camera main = Camera.main;
		// Facing points back toward the camera, flattened; if the camera looks straight down the
		// flat vector is near zero and Vector3.back is used instead.
		Vector3 facing = main != null ? -main.transform.forward : Vector3.back;
		facing.y = 0f;
		facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.back;
		_side = Vector3.Cross(Vector3.up, facing) * ((Random.value < 0.5f) ? 1f : (-1f));
		_chest = _feet + Vector3.up * Stim.ChestHeight + facing * 0.26f;
		// Example: facing (0,0,-1) and side (1,0,0) give (0.5,0.45,-1), which normalizes to about
		// (0.41,0.37,-0.83).
		_out = (facing + Vector3.up * 0.45f + _side * 0.5f).normalized;
		// Aligns the pen model's up axis with _out.
		_penRot = Quaternion.FromToRotation(Vector3.up, _out);
		_pen = new Syringe(transform);
		_puffs = new Puffs(transform);
		_glowMat = Barrage380.Glow("StimGlow", Stim.Green, HellpodDrop.SmokeTex, 3064);
		_glow = Barrage380.Piece(transform, "Glow", HellpodDrop.Quad, _glowMat, _chest, Vector3.one * 0.01f);
		_waveMat = Barrage380.Glow("StimWave", Stim.Green, null, 3050);
		_wave = Barrage380.Piece(transform, "Wave", Barrage380.Ring, _waveMat, _feet + Vector3.up * 0.06f, Vector3.one * 0.3f);
		_flashMat = Barrage380.Glow("StimFlash", Stim.Green, HellpodDrop.SmokeTex, 3052);
		_flash = Barrage380.Piece(transform, "GroundFlash", Barrage380.Disc, _flashMat, _feet + Vector3.up * 0.05f, new Vector3(1.2f, 1f, 1.2f));
		_auraMat = Barrage380.Glow("StimAura", Stim.Green, HellpodDrop.SmokeTex, 3062);
		_aura = Barrage380.Piece(transform, "Aura", HellpodDrop.Quad, _auraMat, _feet + Vector3.up * 1.1f, new Vector3(1.4f, 2.6f, 1f));
		// Each ring gets its own material so Burst can fade the rings one by one.
		for (int i = 0; i < RingCount; i++)
		{
			_ringMats[i] = Barrage380.Glow("StimRing", Stim.Green, null, 3063);
			_rings[i] = Barrage380.Piece(transform, "Ring", Barrage380.Ring, _ringMats[i], _feet, Vector3.one * 0.6f);
		}
		// The heal pieces stay hidden until Heal enables them.
		foreach (Transform piece in new Transform[3] { _wave, _flash, _aura }.Concat(_rings))
		{
			piece.gameObject.SetActive(false);
		}
		_light = Barrage380.PointLight(transform, _chest + _out * 0.3f, Stim.Green, 3.5f);
		// Places the pen at its start pose before the first frame draws.
		PosePen(0f);
	}

	private void Update()
	{
		// Leaving the battle removes the effect at once, whatever stage it has reached.
		if (EagleRun.BattleLeft)
		{
			Object.Destroy(gameObject);
			return;
		}
		float deltaTime = Time.deltaTime;
		_t += deltaTime;
		Camera main = Camera.main;
		// The pen follows the scripted pose until PosePen sets _thrown; after that it flies under
		// gravity.
		if (!_thrown)
		{
			PosePen(deltaTime);
		}
		else
		{
			FlyPen(deltaTime);
		}
		if (!_jabbed && _t >= JabAt)
		{
			_jabbed = true;
			for (int i = 0; i < 2; i++)
			{
				_puffs.Add(_chest + Random.insideUnitSphere * 0.04f, _out * 0.3f + Random.insideUnitSphere * 0.15f, 0.14f, 0.45f, 0.4f, Stim.Pale);
			}
		}
		if (!_healed && _t >= Stim.HealAt)
		{
			Heal();
		}
		// 0 to 1 across the push window; for example _t = 0.43 gives 0.5.
		float push = Mathf.Clamp01((_t - PushFrom) / (PushTo - PushFrom));
		float glow;
		// Zero before the jab; then it grows with the push and flickers at 40 rad/s; after the
		// heal it decays from 0.6, so 0.2 s later it is 0.6·e^-1 ≈ 0.22.
		if (!_jabbed)
		{
			glow = 0f;
		}
		else if (!_healed)
		{
			glow = 0.12f + 0.18f * push + 0.03f * Mathf.Sin(_t * 40f);
		}
		else
		{
			glow = 0.6f * Mathf.Exp(-(_t - Stim.HealAt) * 5f);
		}
		_glow.gameObject.SetActive(glow > 0.01f);
		_glow.position = _chest + _out * 0.03f;
		// The 0.01 floor keeps the scale above zero while the glow is hidden.
		_glow.localScale = Vector3.one * Mathf.Max(0.01f, glow * 2f);
		if (main != null)
		{
			// Faces the camera and spins 120 degrees per second.
			_glow.rotation = main.transform.rotation * Quaternion.Euler(0f, 0f, _t * 120f);
		}
		_glowMat.color = new Color(Stim.Pale.r, Stim.Pale.g, Stim.Pale.b, Mathf.Clamp01(glow * 2.5f));
		if (_healed)
		{
			Burst(deltaTime, main);
		}
		UpdateMotes(main);
		_puffs.Update(_t);
		if (_t >= Life)
		{
			Object.Destroy(gameObject);
		}
	}

	private void PosePen(float dt)
	{
		Vector3 pos;
		Quaternion rot = _penRot;
		// Approach uses an ease-out k = 1-(1-k)² from 0.6 out along _out and 0.25 up, while the
		// tilt about _side shrinks from 70 degrees; at _t = 0.1, k goes 0.5 → 0.75.
		if (_t < ArriveAt)
		{
			float k = _t / ArriveAt;
			k = 1f - (1f - k) * (1f - k);
			pos = Vector3.Lerp(_chest + _out * 0.6f + Vector3.up * 0.25f, _chest, k);
			rot = Quaternion.AngleAxis(70f * (1f - k), _side) * _penRot;
		}
		else if (_t < PullAt)
		{
			// The divisor equals JabAt − ArriveAt, so with the square-root ease the point reaches
			// full Inset depth exactly at JabAt.
			float k = Mathf.Clamp01((_t - ArriveAt) / 0.059999987f);
			pos = _chest - _out * Inset * Mathf.Sqrt(k);
			if (_t > PushFrom && _t < PushTo)
			{
				pos += Random.insideUnitSphere * 0.004f;
			}
		}
		else
		{
			// Pulls out over 0.08 s from Inset deep to 0.08 outside; once complete, the pen is
			// given a throw velocity up, outward and sideways, and a random spin.
			float k = Mathf.Clamp01((_t - PullAt) / 0.08f);
			pos = _chest - _out * Mathf.Lerp(Inset, -0.08f, k);
			if (k >= 1f)
			{
				_thrown = true;
				_penV = _out * 1.4f + Vector3.up * 2.2f + _side * 0.8f;
				_spinAxis = Random.onUnitSphere;
				_spin = Random.Range(540f, 900f);
			}
		}
		// Gets the raw push ratio, which is below 0 before PushFrom and above 1 after PushTo.
		_pen.Push((_t - PushFrom) / (PushTo - PushFrom));
		_pen.Root.rotation = rot;
		// The root sits TipDepth along the rotated up axis from pos.
		_pen.Root.position = pos + rot * Vector3.up * Syringe.TipDepth;
	}

	private void FlyPen(float dt)
	{
		Transform root = _pen.Root;
		if (!_resting)
		{
			// Gravity of 9.8 integrated with a simple step each frame.
			_penV += Vector3.down * 9.8f * dt;
			Vector3 next = root.position + _penV * dt;
			root.rotation = Quaternion.AngleAxis(_spin * dt, _spinAxis) * root.rotation;
			// The floor contact is raised 0.04 so the pen rests on the ground rather than in it.
			if (next.y <= _floor + 0.04f)
			{
				next.y = _floor + 0.04f;
				// Settles on the third bounce or when vertical speed is under 0.6; otherwise it
				// bounces, keeping 35% of vertical and half of horizontal speed and spin, so vy =
				// -3 becomes 1.05 upward.
				if (++_bounces >= 3 || Mathf.Abs(_penV.y) < 0.6f)
				{
					_resting = true;
					// Lays the pen flat along the horizontal part of its axis, falling back to
					// _side when the pen was vertical; the 90 degree X turn lays its up axis along
					// that direction.
					Vector3 up = root.up;
					up.y = 0f;
					if (up.sqrMagnitude < 0.0001f)
					{
						up = _side;
					}
					root.rotation = Quaternion.LookRotation(up.normalized, Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
				}
				else
				{
					_penV = new Vector3(_penV.x * 0.5f, -_penV.y * 0.35f, _penV.z * 0.5f);
					_spin *= 0.5f;
				}
			}
			root.position = next;
		}
		// Runs while resting too: at Life − 0.5 the scale is 0.5, and at Life it reaches 0 and the
		// pen is hidden.
		float fade = Mathf.Clamp01(Life - _t);
		root.localScale = Vector3.one * fade;
		root.gameObject.SetActive(fade > 0f);
	}

	private void Heal()
	{
		// Set first so Update only calls Heal once.
		_healed = true;
		_light.intensity = 5f;
		foreach (Transform item in new Transform[3] { _wave, _flash, _aura }.Concat(_rings))
		{
			item.gameObject.SetActive(true);
		}
		// All motes are created now, but Born is spread over 0.35 s and UpdateMotes hides each one
		// until its age reaches zero.
		for (int i = 0; i < MoteCount; i++)
		{
			Transform piece = Barrage380.Piece(transform, "Mote", HellpodDrop.Quad, Stim.MoteMat, _feet, Vector3.one * 0.01f);
			_motes.Add(new Mote
			{
				T = piece,
				R = new MeshRenderer[1] { piece.GetComponent<MeshRenderer>() },
				From = _feet + Vector3.up * Random.Range(0f, 0.8f),
				Born = _t + Random.Range(0f, 0.35f),
				Life = Random.Range(0.9f, 1.5f),
				Size = Random.Range(0.08f, 0.15f),
				Rise = Random.Range(1.2f, 2f),
				Phase = Random.Range(0f, Mathf.PI * 2f),
				Radius = Random.Range(0.35f, 0.6f)
			});
		}
		for (int j = 0; j < 3; j++)
		{
			_puffs.Add(_feet + Vector3.up * Random.Range(0.2f, 1.4f) + Random.insideUnitSphere * 0.3f, new Vector3(Random.Range(-0.2f, 0.2f), 0.6f, Random.Range(-0.2f, 0.2f)), 0.6f, 1.2f, 0.25f, Stim.Green);
		}
	}

	private void Burst(float dt, Camera cam)
	{
		float since = _t - Stim.HealAt;
		// Light decays as 5·e^(-3s) from the moment of the heal.
		_light.intensity = 5f * Mathf.Exp(-since * 3f);
		// Ground wave grows from 0.4 to 1.7 scale over 0.7 s while fading, then hides.
		float wave = Mathf.Clamp01(since / 0.7f);
		_wave.localScale = new Vector3(0.4f + 1.3f * wave, 1f, 0.4f + 1.3f * wave);
		_waveMat.color = new Color(Stim.Green.r, Stim.Green.g, Stim.Green.b, 0.9f * (1f - wave));
		_wave.gameObject.SetActive(wave < 1f);
		// Flash alpha falls quadratically to zero over 0.8 s.
		float flash = 1f - Mathf.Clamp01(since / 0.8f);
		_flashMat.color = new Color(Stim.Green.r, Stim.Green.g, Stim.Green.b, 0.5f * flash * flash);
		_flash.gameObject.SetActive(flash > 0f);
		// Aura ramps in over 0.1 s and out by 1.1 s while rising 0.3 per second; at 0.55 s it is
		// 1·0.5, so alpha is 0.225.
		float aura = Mathf.Clamp01(since / 0.1f) * (1f - Mathf.Clamp01(since / 1.1f));
		_aura.position = _feet + Vector3.up * (1.1f + 0.3f * since);
		if (cam != null)
		{
			_aura.rotation = cam.transform.rotation;
		}
		_auraMat.color = new Color(Stim.Green.r, Stim.Green.g, Stim.Green.b, 0.45f * aura);
		_aura.gameObject.SetActive(aura > 0f);
		for (int i = 0; i < RingCount; i++)
		{
			// Rings start 0.14 s apart and each lasts 0.85 s, so ring 2 starts at 0.28 s; each
			// eases up to 2.2 above the feet, narrows from 0.62 to 0.3, and its alpha peaks at k =
			// 0.5.
			float k = Mathf.Clamp01((since - i * 0.14f) / 0.85f);
			Transform ring = _rings[i];
			ring.gameObject.SetActive(k > 0f && k < 1f);
			float rise = 1f - (1f - k) * (1f - k);
			ring.position = _feet + Vector3.up * (0.1f + 2.2f * rise);
			float width = Mathf.Lerp(0.62f, 0.3f, k);
			ring.localScale = new Vector3(width, 1f, width);
			_ringMats[i].color = new Color(Stim.Pale.r, Stim.Pale.g, Stim.Pale.b, 0.85f * Mathf.Sin(k * Mathf.PI));
		}
		// At most one cross per frame and at least 0.05 s apart, so the 12 crosses take at least
		// 0.55 s and longer at low frame rates.
		if (_crossesLeft > 0 && since >= _nextCross)
		{
			_crossesLeft--;
			_nextCross = since + 0.05f;
			AddCross();
		}
	}

	private void AddCross()
	{
		// Two thin cube bars make a plus sign under one root, and that root goes into the mote
		// list so UpdateMotes moves, scales and colours both bars together.
		Transform root = new GameObject("Cross").transform;
		root.SetParent(transform, false);
		root.gameObject.layer = gameObject.layer;
		Transform bar = Barrage380.Piece(root, "Bar", SentryModel.Cube, Stim.CrossMat, Vector3.zero, new Vector3(1f, 0.32f, 0.02f));
		Transform post = Barrage380.Piece(root, "Post", SentryModel.Cube, Stim.CrossMat, Vector3.zero, new Vector3(0.32f, 1f, 0.02f));
		float angle = Random.value * Mathf.PI * 2f;
		_motes.Add(new Mote
		{
			T = root,
			R = new MeshRenderer[2]
			{
				bar.GetComponent<MeshRenderer>(),
				post.GetComponent<MeshRenderer>()
			},
			Cross = true,
			From = _feet + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Random.Range(0.3f, 0.65f) + Vector3.up * Random.Range(0.3f, 1.4f),
			Born = _t,
			Life = Random.Range(1.1f, 1.6f),
			Size = Random.Range(0.13f, 0.2f),
			Rise = Random.Range(0.7f, 1.2f)
		});
	}

	private void UpdateMotes(Camera cam)
	{
		if (_motes.Count == 0)
		{
			return;
		}
		if (_block == null)
		{
			_block = new MaterialPropertyBlock();
		}
		// Walks backward so RemoveAt does not skip the next entry.
		for (int i = _motes.Count - 1; i >= 0; i--)
		{
			Mote mote = _motes[i];
			// Entries whose object was destroyed elsewhere are dropped.
			if (mote.T == null)
			{
				_motes.RemoveAt(i);
				continue;
			}
			float age = _t - mote.Born;
			float k = age / mote.Life;
			if (k >= 1f)
			{
				Object.Destroy(mote.T.gameObject);
				_motes.RemoveAt(i);
				continue;
			}
			mote.T.gameObject.SetActive(age >= 0f);
			if (age < 0f)
			{
				continue;
			}
			Color color;
			float size;
			if (mote.Cross)
			{
				// Cross pops from 0.2 to 1.25 size in the first 12% of its life, then settles to 1
				// over the next 10%; at k = 0.06 it is 0.725.
				float pop = k < 0.12f ? Mathf.Lerp(0.2f, 1.25f, k / 0.12f) : Mathf.Lerp(1.25f, 1f, Mathf.Clamp01((k - 0.12f) / 0.1f));
				size = mote.Size * pop;
				mote.T.position = mote.From + Vector3.up * mote.Rise * age;
				color = Color.Lerp(Stim.Pale, Stim.Green, k);
				color.a = 1f - k * k;
			}
			else
			{
				// Motes orbit at 4 rad/s while rising, their orbit shrinking to half and their
				// alpha ramping in over the first 0.1 s.
				float angle = mote.Phase + age * 4f;
				float orbit = mote.Radius * (1f - 0.5f * k);
				mote.T.position = mote.From + new Vector3(Mathf.Cos(angle) * orbit, mote.Rise * age, Mathf.Sin(angle) * orbit);
				size = mote.Size * (1f - 0.4f * k);
				color = Color.Lerp(Stim.Pale, Stim.Green, k);
				color.a = Mathf.Clamp01(age / 0.1f) * (1f - k);
			}
			mote.T.localScale = Vector3.one * size;
			if (cam != null)
			{
				mote.T.rotation = cam.transform.rotation;
			}
			// One shared block is filled per mote and applied to each of its renderers, giving
			// per-mote colour without new materials.
			_block.SetColor(ColorId, color);
			foreach (MeshRenderer renderer in mote.R)
			{
				renderer.SetPropertyBlock(_block);
			}
		}
	}

	private void OnDestroy()
	{
		_puffs?.Clear();
		// Only the materials Begin created are destroyed; Stim.MoteMat and Stim.CrossMat are left
		// alone.
		foreach (Material material in new Material[4] { _glowMat, _waveMat, _flashMat, _auraMat }.Concat(_ringMats))
		{
			if (material != null)
			{
				Object.Destroy(material);
			}
		}
	}
}
