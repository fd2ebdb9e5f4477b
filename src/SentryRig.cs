using System;
using System.Linq;
using HarmonyLib;
using Burst2Flame;
using UnityEngine;

namespace HelldiverTree;

/// <summary>
/// Animates a dropped sentry every frame: firing bursts, recoil, spin, muzzle
/// flashes, and its explosion when its owner dies.
/// </summary>
internal class SentryRig : MonoBehaviour
{
    /// <summary>
    /// Set before the component's first frame; Shots, ShotGap, Muzzle and every per-kind look below
    /// read it, and any kind not named falls to the default branch.
    /// </summary>
    public SentryKind Kind;
    public Transform Visual, Base, Head, Weapon, Spin, Orb, FlashBall, Jet;
    public Light Flash;

    private PlayerMovement _pm;
    private Character _owner;
    private Vector3 _weaponRest, _orbScale;
    private Quaternion _headRest;
    private Quaternion? _baseRotation;
    private int _burst;
    /// <summary>
    /// _kick and _flash run from 1 down to 0 and scale recoil, glow and light; _spinAngle stays
    /// within 0 to 360 degrees.
    /// </summary>
    private float _nextShot, _kick, _flash, _spinSpeed, _spinAngle;
    private bool _blown;
    /// <summary>
    /// Starts at 1 and is flipped before each use, so the first muzzle comes out on the -1 side.
    /// </summary>
    private float _side = 1f;

    private int Shots => Kind switch
    {
        SentryKind.MachineGun => 3,
        SentryKind.Gatling => 6,
        _ => 1
    };

    private float ShotGap => Kind == SentryKind.Gatling ? 0.075f : 0.13f;

    private void Awake()
    {
        // Rest poses are read once here, so parts must be wired before Awake runs; ResetState and
        // recoil go back to these values.
        _pm = GetComponent<PlayerMovement>();
        if (Weapon != null) _weaponRest = Weapon.localPosition;
        if (Head != null) _headRest = Head.localRotation;
        if (Orb != null) _orbScale = Orb.localScale;
    }

    private void OnEnable() => ResetState();

    private void ResetState()
    {
        // Clearing this lets the next LateUpdate capture the base's current world rotation as the
        // pose to hold.
        _baseRotation = null;
        _burst = 0;
        _kick = _flash = _spinSpeed = 0f;
        _blown = false;
        // Undoes Explode hiding the visual, so a reused sentry shows again.
        if (Visual != null) Visual.gameObject.SetActive(true);
        if (Head != null) Head.localRotation = _headRest;
        if (Weapon != null) Weapon.localPosition = _weaponRest;
        if (Flash != null) Flash.intensity = 0f;
        if (FlashBall != null) FlashBall.localScale = Vector3.zero;
        if (Jet != null) Jet.localScale = Vector3.zero;
    }

    /// <summary>Start a firing burst.</summary>
    internal void Fire()
    {
        // A wrecked sentry neither sounds nor starts a burst until it is reset.
        if (_blown) return;

        Sfx.Play(Kind switch
        {
            SentryKind.MachineGun => "mg_fire",
            SentryKind.Gatling => "gatling_fire",
            SentryKind.Rocket => "rocket_fire",
            SentryKind.Mortar => "mortar_fire",
            SentryKind.Flame => "flame_fire",
            _ => "tesla_zap",
        }, 0.8f);

        _burst = Shots;
        // Zero makes the first shot land on the next LateUpdate rather than one gap later.
        _nextShot = 0f;
    }

    /// <summary>A place for the next shot to come out, alternating barrels.</summary>
    internal Vector3 Muzzle()
    {
        // Flipped before the position is built, so two calls in a row land on opposite barrels.
        _side = -_side;
        if (Weapon == null) return transform.position + Vector3.up;
        return Kind switch
        {
            SentryKind.MachineGun => Weapon.TransformPoint(0.065f * _side, 0f, 0.95f),
            SentryKind.Rocket => Weapon.TransformPoint(0.30f * _side, 0f, 0.46f),
            SentryKind.Tesla => Orb != null ? Orb.position : Weapon.position,
            _ => FlashBall != null ? FlashBall.position : Weapon.position,
        };
    }

    private void LateUpdate()
    {
        // A new owner means a new drop: start fresh, call it in and send the hellpod.
        var owner = _pm != null ? _pm.Character : null;
        // Compared by reference; also fires when the owner goes to null, which resets without
        // sounds.
        if (owner != _owner)
        {
            _owner = owner;
            ResetState();
            if (owner != null) Sfx.Say(Kind == SentryKind.Tesla ? "vo_structure" : "vo_sentry");
            // A owner already dead on arrival gets only the impact sound, and the check below
            // blows it up the same frame.
            if (owner != null && !owner.IsDead) Hellpod.DropSentry(owner);
            else if (owner != null) Sfx.Play("hellpod_impact", 0.8f);
        }

        float dt = Time.deltaTime;

        // The base keeps the rotation it was first seen with.
        if (Base != null)
        {
            // Rewritten every frame after the first, so the base holds still even if its parent
            // turns.
            if (_baseRotation == null) _baseRotation = Base.rotation;
            else Base.rotation = _baseRotation.Value;
        }

        if (owner != null && owner.IsDead)
        {
            // Returns before any animation, so a wreck stays still and Explode runs once per
            // death.
            if (!_blown) Explode();
            return;
        }
        // The owner is alive again after a blow-up, so the rig is restored in place.
        if (_blown) ResetState();

        if (_burst > 0)
        {
            _nextShot -= dt;
            // One shot per frame at most; a frame longer than the gap does not fire extra shots.
            if (_nextShot <= 0f)
            {
                _burst--;
                _nextShot = ShotGap;
                _kick = 1f;
                _flash = 1f;
            }
        }
        // Recoil eases back over 1/12 s, or 1/3 s for the mortar's heavier kick.
        _kick = Mathf.MoveTowards(_kick, 0f, dt * (Kind == SentryKind.Mortar ? 3f : 12f));
        // Glow fades in 1/14 s for most kinds; tesla over 0.25 s and flame over about 0.7 s so
        // they linger.
        _flash = Mathf.MoveTowards(_flash, 0f, dt * (Kind == SentryKind.Tesla ? 4f : Kind == SentryKind.Flame ? 1.4f : 14f));

        // What kicks is the recoil. The tesla orb has no recoil to show.
        if (Weapon != null && Kind != SentryKind.Tesla)
        {
            float recoil = Kind == SentryKind.Mortar ? 0.12f : Kind == SentryKind.Flame ? 0.025f : 0.06f;
            // Pushed back along the weapon's own forward axis: a mortar at full kick sits 0.12
            // units behind rest.
            Weapon.localPosition = _weaponRest - Weapon.localRotation * Vector3.forward * (recoil * _kick);
        }

        // The dome keeps turning while it fires, and winds down when it stops.
        if (Spin != null)
        {
            float target = _burst > 0 ? 1440f : 0f;
            // Spins up to 1440 degrees/s in about 0.36 s and winds down over 1.6 s.
            _spinSpeed = Mathf.MoveTowards(_spinSpeed, target, dt * (target > 0f ? 4000f : 900f));
            // Wrapped so the float keeps its precision over long play.
            _spinAngle = (_spinAngle + _spinSpeed * dt) % 360f;
            Spin.localRotation = Quaternion.Euler(0f, 0f, _spinAngle);
        }

        // The shot glow.
        if (FlashBall != null)
        {
            // Shown only in the first half of the fade, so the glow pops off rather than shrinking
            // to a dot.
            FlashBall.localScale = Vector3.one *
                (_flash > 0.5f ? (Kind == SentryKind.Tesla ? 0.35f : Kind == SentryKind.Flame ? 0.22f : 0.12f) * _flash : 0f);
        }
        if (Jet != null)
        {
            // The lick's length and width shimmer.
            float on = Mathf.Clamp01(_flash * 1.6f);
            // The instance id offsets the noise so sentries side by side don't shimmer in step.
            float wobble = 0.8f + 0.4f * Mathf.PerlinNoise(Time.time * 18f, GetInstanceID() * 0.01f);
            // Below 0.02 the jet is zeroed rather than left as a sliver.
            Jet.localScale = on > 0.02f
                ? new Vector3(on * wobble, on * wobble, 2.4f * on * (0.9f + 0.2f * wobble))
                : Vector3.zero;
        }
        if (Flash != null)
        {
            float flicker = 0f;
            if (Kind == SentryKind.Tesla)
                flicker = 0.6f + 0.5f * Mathf.PerlinNoise(Time.time * 6f, GetInstanceID() * 0.01f);
            if (Kind == SentryKind.Flame)
                flicker = 0.25f + 0.2f * Mathf.PerlinNoise(Time.time * 10f, GetInstanceID() * 0.01f);
            // Tesla and flame keep a steady idle flicker on top of the shot flash; the others go
            // dark between shots.
            Flash.intensity = flicker + _flash * (Kind == SentryKind.Mortar ? 5f : Kind == SentryKind.Flame ? 4f : 3f);
        }
        if (Orb != null)
            Orb.localScale = _orbScale * (1f + 0.06f * Mathf.Sin(Time.time * 9f) + 0.35f * _flash);
    }

    /// <summary>
    /// Stops firing, plays the explosion, scatters the visual's pieces as
    /// scrap and hides the visual.
    /// </summary>
    private void Explode()
    {
        // Set first so later frames and Fire see the wreck even if the visual is already gone.
        _blown = true;
        _burst = 0;
        if (Flash != null) Flash.intensity = 0f;
        if (FlashBall != null) FlashBall.localScale = Vector3.zero;
        if (Jet != null) Jet.localScale = Vector3.zero;
        // An already hidden visual yields no second explosion or scrap.
        if (Visual == null || !Visual.gameObject.activeSelf) return;

        // The blast sits 0.6 units above the visual's origin in its own space.
        Vector3 at = Visual.TransformPoint(0f, 0.6f, 0f);

        // The explosion goes through the game's effect manager when there is one.
        if (SentryModel.Boom != null)
        {
            // The manager's instance is read by reflection; a null leads to a standalone copy
            // removed after 5 seconds.
            var effects = AccessTools.Field(typeof(VisualEffectManager), "instance")?.GetValue(null) as VisualEffectManager;
            if (effects != null) effects.CreateVisualEffect(SentryModel.Boom, at, true);
            else UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(SentryModel.Boom, at, Quaternion.identity), 5f);
        }

        // What it leaves behind is its own scrap, flying apart from the ground
        // where it stood.
        Scrap.Scatter(Visual, at, Visual.position.y);

        // Hidden only after Scatter has copied its meshes, which skips inactive renderers.
        Visual.gameObject.SetActive(false);
    }
}
