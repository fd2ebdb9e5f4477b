using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HelldiverTree;

/// <summary>
/// One turret shot as it is seen: it rides the game's projectile from the sentry's muzzle to the
/// projectile's target, drawn for its kind (a tracer streak for the guns, a jagged arc for tesla, a
/// round with exhaust and smoke for rocket and mortar, a gout of fire for flame), then hits with its
/// sound and a kick of dust, and removes itself and all it made.
/// </summary>
internal class ShotRun : MonoBehaviour
{
    private static readonly FieldInfo TargetField = AccessTools.Field(typeof(Projectile), "targetPos");
    /// <summary>Seconds after the hit until the run is gone; its dust and smoke end inside it.</summary>
    private const float Linger = 1.6f;
    /// <summary>However the projectile fares, the run ends by then.</summary>
    private const float MaxLife = 8f;

    private SentryKind _kind;
    private Projectile _proj;
    private Vector3 _from, _to, _start, _last;
    private string _hitSound;
    private float _hitVolume, _ground, _t, _hitAt = -1f, _arc, _nextPuff, _nextJag;
    private LineRenderer _line, _core;
    private Transform _round, _exhaust, _blast;
    private Material _blastMat;
    private Puffs _smoke;

    private bool Gun => _kind == SentryKind.MachineGun || _kind == SentryKind.Gatling;
    private bool Round => _kind == SentryKind.Rocket || _kind == SentryKind.Mortar;

    internal void Begin(SentryKind kind, Projectile proj, SentryRig rig, PlayerMovement caster, int layer, string hitSound, float hitVolume)
    {
        _kind = kind;
        _proj = proj;
        _hitSound = hitSound;
        _hitVolume = hitVolume;
        gameObject.layer = layer;
        _start = proj.transform.position;
        _to = TargetField?.GetValue(proj) is Vector3 target ? target : _start;
        _ground = _to.y;
        // Shots at a body are aimed at its chest; rounds come down on the ground.
        if (!Round) _to += Vector3.up * (_kind == SentryKind.Flame ? 0.6f : 1f);
        // From the sentry's next barrel; a shot with no sentry (the Eruptor) leaves from the projectile.
        _from = rig != null ? rig.Muzzle() : _start;
        _last = _from;
        // The mortar lobs its round: the arc grows with the range.
        _arc = _kind == SentryKind.Mortar ? Mathf.Clamp(Vector3.Distance(_from, _to) * 0.4f, 1.5f, 5f) : 0f;
        transform.position = _from;
        _smoke = new Puffs(transform);
        Build();
    }

    private void Build()
    {
        if (Gun)
        {
            _line = TurretShots.Line(transform, "Tracer", 2, _kind == SentryKind.Gatling ? 0.05f : 0.07f);
            _line.startColor = TurretShots.Tracer;
            _line.endColor = new Color(TurretShots.TracerTail.r, TurretShots.TracerTail.g, TurretShots.TracerTail.b, 0f);
        }
        else if (_kind == SentryKind.Tesla)
        {
            _line = TurretShots.Line(transform, "Arc", 9, 0.14f);
            _line.startColor = _line.endColor = TurretShots.Arc;
            _core = TurretShots.Line(transform, "ArcCore", 9, 0.05f);
            _core.startColor = _core.endColor = TurretShots.ArcCore;
        }
        else if (Round)
        {
            // The round lies along its own forward axis, nose first, the exhaust glowing behind it.
            float size = _kind == SentryKind.Mortar ? 1.3f : 1f;
            _round = SentryModel.Group(transform, "Round", Vector3.zero);
            _round.localScale = Vector3.one * size;
            SentryModel.Part(_round, "Body", SentryModel.Prism(8), SentryModel.Armor, Vector3.zero, new Vector3(0.09f, 0.32f, 0.09f), new Vector3(90f, 0f, 0f));
            SentryModel.Part(_round, "Band", SentryModel.Prism(8), SentryModel.Trim, new Vector3(0f, 0f, 0.08f), new Vector3(0.1f, 0.04f, 0.1f), new Vector3(90f, 0f, 0f));
            SentryModel.Part(_round, "Nose", SentryModel.Sphere, SentryModel.Dark, new Vector3(0f, 0f, 0.16f), new Vector3(0.09f, 0.09f, 0.14f));
            _exhaust = Barrage380.Piece(_round, "Exhaust", SentryModel.Sphere, SentryModel.FlashFire, new Vector3(0f, 0f, -0.24f), new Vector3(0.08f, 0.08f, 0.2f));
            _round.position = _from;
        }
        foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = gameObject.layer;
    }

    private void LateUpdate()
    {
        _t += Time.deltaTime;
        if (_hitAt < 0f)
        {
            // The projectile stops (or is gone) when it arrives.
            bool arrived = _proj == null || !_proj.enabled;
            float u = arrived ? 1f : Progress();
            Fly(u);
            if (arrived || u >= 0.99f) Hit();
        }
        else After(_t - _hitAt);
        _smoke.Update(_t);
        if ((_hitAt >= 0f && _t - _hitAt >= Linger) || _t >= MaxLife) Destroy(gameObject);
    }

    /// <summary>How far along its way the game's projectile is, 0 to 1.</summary>
    private float Progress()
    {
        float total = Vector3.Distance(_start, _to);
        return total > 0.01f ? Mathf.Clamp01(1f - Vector3.Distance(_proj.transform.position, _to) / total) : 1f;
    }

    /// <summary>Where the shot's head is at u along its way, the mortar's on its arc.</summary>
    private Vector3 At(float u) => Vector3.Lerp(_from, _to, u) + Vector3.up * (4f * _arc * u * (1f - u));

    private void Fly(float u)
    {
        var head = At(u);
        if (Gun)
        {
            // The streak trails its head by up to 1.6, never back past the muzzle.
            var back = (_from - head).normalized * Mathf.Min(1.6f, Vector3.Distance(_from, head));
            _line.SetPosition(0, head);
            _line.SetPosition(1, head + back);
        }
        else if (_kind == SentryKind.Tesla) Crackle(head, 1f);
        else if (Round)
        {
            _round.position = head;
            if ((head - _last).sqrMagnitude > 1e-6f) _round.rotation = Quaternion.LookRotation(head - _last);
            _exhaust.localScale = new Vector3(0.08f, 0.08f, 0.2f * Random.Range(0.7f, 1.3f));
            if (_t >= _nextPuff)
            {
                _nextPuff = _t + 0.03f;
                _smoke.Add(_exhaust.position - transform.position, new Vector3(Random.Range(-0.15f, 0.15f), 0.25f, Random.Range(-0.15f, 0.15f)),
                    Random.Range(0.2f, 0.3f), Random.Range(0.6f, 0.9f), 0.5f, TurretShots.Smoke);
            }
        }
        else if (_t >= _nextPuff)
        {
            // Flame: fire thrown along the way, swelling as it goes.
            _nextPuff = _t + 0.02f;
            var dir = (_to - _from).normalized;
            _smoke.Add(head - transform.position, dir * 1.5f + Vector3.up * 0.3f, 0.15f + 0.35f * u, 0.35f, 0.9f, TurretShots.Exhaust);
        }
        _last = head;
    }

    /// <summary>The arc re-laid at random every few hundredths of a second, at the given strength.</summary>
    private void Crackle(Vector3 head, float k)
    {
        if (_t < _nextJag) return;
        _nextJag = _t + 0.04f;
        TurretShots.Jag(_line, _from, head, 0.5f);
        TurretShots.Jag(_core, _from, head, 0.25f);
        _line.startColor = _line.endColor = TurretShots.Arc * new Color(1f, 1f, 1f, k);
        _core.startColor = _core.endColor = TurretShots.ArcCore * new Color(1f, 1f, 1f, k);
    }

    private void Hit()
    {
        _hitAt = _t;
        if (_hitSound != null) Sfx.Play(_hitSound, _hitVolume);
        var at = new Vector3(_to.x, _ground, _to.z) - transform.position;
        if (_round != null) Destroy(_round.gameObject);
        if (Round)
        {
            // A burst of fire at the ground, swelling and fading in a third of a second.
            _blastMat = Barrage380.Glow("ShotBlast", new Color(1f, 0.6f, 0.2f, 0.9f), HellpodDrop.SmokeTex);
            _blast = Barrage380.Piece(transform, "Blast", SentryModel.Sphere, _blastMat, at + Vector3.up * 0.2f, Vector3.one * 0.1f);
        }
        if (_kind == SentryKind.Flame)
            for (int i = 0; i < 5; i++)
                _smoke.Add(_to - transform.position, Random.insideUnitSphere * 0.8f + Vector3.up * 0.6f, 0.4f, 0.5f, 0.85f, TurretShots.Exhaust);
        // Dust kicked up round the hit: a ring for the rounds, a puff for the rest.
        int dust = _kind == SentryKind.Mortar ? 8 : _kind == SentryKind.Rocket ? 6 : 2;
        float scale = Round ? 1f : 0.5f;
        for (int i = 0; i < dust; i++)
        {
            float a = (i + Random.value * 0.6f) * Mathf.PI * 2f / dust;
            var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            _smoke.Add(at + d * 0.2f + Vector3.up * 0.1f, (d * Random.Range(1.2f, 2f) + Vector3.up * Random.Range(0.3f, 0.6f)) * scale,
                Random.Range(0.5f, 0.8f) * scale + 0.2f, Random.Range(0.9f, 1.3f), 0.75f, TurretShots.Dust);
        }
    }

    /// <summary>After the hit: the tracer runs into its head, the arc flickers out, the blast swells and fades.</summary>
    private void After(float s)
    {
        if (Gun)
        {
            float k = Mathf.Clamp01(s / 0.08f);
            _line.SetPosition(1, Vector3.Lerp(_line.GetPosition(1), _line.GetPosition(0), k));
            _line.enabled = k < 1f;
        }
        else if (_kind == SentryKind.Tesla)
        {
            float k = 1f - Mathf.Clamp01(s / 0.2f);
            Crackle(_to, k);
            _line.enabled = _core.enabled = k > 0f;
        }
        if (_blast != null)
        {
            float k = Mathf.Clamp01(s / 0.3f);
            _blast.localScale = Vector3.one * (_kind == SentryKind.Mortar ? 1.6f : 1.1f) * Mathf.Sqrt(k);
            _blastMat.color = new Color(1f, 0.6f, 0.2f, 0.9f * (1f - k));
            _blast.gameObject.SetActive(k < 1f);
        }
    }

    private void OnDestroy()
    {
        _smoke?.Clear();
        if (_blastMat != null) Destroy(_blastMat);
    }
}
