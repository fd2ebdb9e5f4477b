using System.Linq;
using UnityEngine;

namespace HelldiverTree;

// The Eagle strikes: a napalm run, a railcannon run, or the 500 kg bomb.
internal enum EagleRunKind { Napalm, Fiveten, Railcannon }

// Once enabled, starts the run of its kind where it stands, on the next LateUpdate.
internal class EagleStrike : MonoBehaviour
{
    public EagleRunKind Kind;
    public int Radius = 3;

    private bool _pending;

    /// <summary>
    /// Enabling only arms the strike. The run is built in LateUpdate, by which time the effect has
    /// been placed where the strike lands.
    /// </summary>
    private void OnEnable() => _pending = true;

    private void LateUpdate()
    {
        // A strike launches only once per enable. It fires on the first LateUpdate after OnEnable,
        // so re-enabling the same object starts another run.
        if (!_pending) return;
        _pending = false;
        // Napalm and Railcannon are matched explicitly; any other kind, Fiveten included, gets the
        // 500 kg run.
        var run = new GameObject(Kind == EagleRunKind.Napalm ? "HD_NapalmRun"
            : Kind == EagleRunKind.Railcannon ? "HD_RailcannonRun" : "HD_500kgRun");
        EagleRun script = Kind == EagleRunKind.Napalm ? run.AddComponent<NapalmRun>()
            : Kind == EagleRunKind.Railcannon ? run.AddComponent<RailcannonRun>() : run.AddComponent<Eagle500Run>();
        // The run is placed where the trigger is at that frame, and the trigger's layer is passed
        // on to it.
        script.Begin(transform.position, Radius, gameObject.layer);
    }

    // Puts [runName] on the strike: a silenced copy of Meteor's effect carrying an EagleStrike becomes
    // the only end effect on the target, and the apply delay is set to [impactAt].
    internal static bool Dress(Burst2Flame.ActionInfo strike, EagleRunKind kind, int radius,
        float impactAt, string label, string runName, string setName)
    {
        ActionVisualSet src = strike.ActionVisualSet;
        // The first non-null effect is taken, in the order endEffectTarget, applyEffect,
        // endEffectSource. If the set is null or none of them has an effect, SentryModel.Boom is
        // used.
        GameObject effect = new ActionVisual[] { src?.endEffectTarget, src?.applyEffect, src?.endEffectSource }
            .Select(v => v?.effect).FirstOrDefault(e => e != null) ?? SentryModel.Boom;
        // Boom itself can be null, and the strike is then left unchanged.
        if (effect == null)
        {
            Plugin.ModLog.LogWarning($"{label}: no effect to build the run on: it keeps Meteor's look.");
            return false;
        }

        GameObject trigger = Barrage380.Silenced(effect, runName);
        EagleStrike launcher = trigger.AddComponent<EagleStrike>();
        launcher.Kind = kind; launcher.Radius = radius;

        // The strike's set is copied rather than edited, so the original asset and anything else
        // using it keep their visuals.
        ActionVisualSet set = src != null
            ? Instantiate(src) : ScriptableObject.CreateInstance<ActionVisualSet>();
        // DontUnloadUnusedAsset keeps this runtime-made set from being freed by an unused-asset
        // sweep while only the strike holds it.
        set.name = setName; set.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // Every other stage is emptied, so the trigger placed on the target is the only thing
        // drawn.
        set.preCastEffect = new ActionVisual(); set.startCastEffect = new ActionVisual();
        set.projectileEffect = new ActionVisual(); set.applyEffect = new ActionVisual();
        set.endEffectSource = new ActionVisual();
        set.endEffectTarget = new ActionVisual { effect = trigger, spawnPos = VisualEffectPosition.Target };
        set.endEffectDelay = 0f;
        // Invariant culture keeps a dot as the decimal separator under any locale. For example,
        // 2.5 gives "2.5" and 1.23456 gives "1.235".
        set.applyEffectDelay = Expr.Use(impactAt.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        set.shakeIntensity = ShakeIntensity.None;
        strike.ActionVisualSet = set;
        // Overrides are cleared so that none of them can swap the new set back out.
        strike.ActionVisualSetOverrides = System.Array.Empty<ActionVisualSetOverride>();
        return true;
    }
}

// One approach run. [Begin] starts it where the strike lands. [Pilot] has the pilot say one of two
// lines, the second one timed after the ordnance lands at [impactAt].
internal abstract class EagleRun : MonoBehaviour
{
    internal abstract void Begin(Vector3 at, int radius, int layer);

    protected static void Pilot(float impactAt)
    {
        // Each line has an even chance. The attack line plays at 1.05, and the hit line plays 1.4
        // after impact.
        if (Random.value < 0.5f) Sfx.Say("pilot_attack", 1.05f);
        else Sfx.Say("pilot_hit", impactAt + 1.4f);
    }

    // False when there is no GUI, or while one of the two overlay states is showing.
    protected static bool BattleLeft
    {
        get
        {
            GUIManager gui = GUIManager.instance;
            if (gui == null) return false;
            GUIState state = gui.CurrentGuiState;
            return state != GUIState.HighGuard && state != GUIState.DebugMenu;
        }
    }
}

// The Eagle itself: fuselage, canopy, swept wings, twin tails and engines with flickering burners and
// a light, two contrails, and a shadow on the ground.
internal sealed class EagleJet
{
    internal readonly Transform Root;
    private readonly Transform _shadow;
    private readonly Transform[] _burners;
    private readonly Light _light;
    private readonly Material _trailMat, _shadowMat;
    private readonly Vector3 _zone;
    private readonly float _zoneRadius;

    internal EagleJet(Transform parent, Vector3 zone, float zoneRadius)
    {
        _zone = zone; _zoneRadius = zoneRadius;
        Root = new GameObject("Eagle").transform;
        Root.SetParent(parent, false);
        Quaternion along = Along;

        // The fuselage prism turned to run along +Z.
        Barrage380.Piece(Root, "Fuselage", SentryModel.Prism(8), SentryModel.Armor,
            Vector3.zero, new Vector3(0.55f, 3.2f, 0.5f), along);
        Barrage380.Piece(Root, "Nose", SentryModel.Sphere, SentryModel.Armor,
            new Vector3(0, 0, 1.6f), new Vector3(0.5f, 0.45f, 1.2f));
        Barrage380.Piece(Root, "Spine", SentryModel.Cube, SentryModel.Trim,
            new Vector3(0, 0.25f, -0.2f), new Vector3(0.08f, 0.04f, 2.2f));
        Barrage380.Piece(Root, "Canopy", SentryModel.Sphere, Napalm.Canopy,
            new Vector3(0, 0.24f, 0.85f), new Vector3(0.32f, 0.26f, 0.85f));

        // A low wing swept back out of the fuselage.
        foreach (float dir in new[] { -1f, 1f })
        {
            Quaternion sweep = Quaternion.Euler(0, 24f * dir, 0);
            Barrage380.Piece(Root, "Wing", SentryModel.Cube, SentryModel.Armor,
                new Vector3(1.05f * dir, -0.05f, -0.25f), new Vector3(2.0f, 0.07f, 1.1f), sweep);
            Barrage380.Piece(Root, "WingTrim", SentryModel.Cube, SentryModel.Trim,
                new Vector3(1.85f * dir, -0.04f, -0.65f), new Vector3(0.4f, 0.08f, 0.62f), sweep);

            // Intake, tailplane, fin and nozzle on each side.
            Barrage380.Piece(Root, "Intake", SentryModel.Cube, SentryModel.Dark,
                new Vector3(0.33f * dir, -0.08f, 0.4f), new Vector3(0.2f, 0.3f, 0.9f));
            Barrage380.Piece(Root, "Stabilizer", SentryModel.Cube, SentryModel.Armor,
                new Vector3(0.6f * dir, 0, -1.45f), new Vector3(0.85f, 0.06f, 0.5f), Quaternion.Euler(0, 28f * dir, 0));
            Barrage380.Piece(Root, "Fin", SentryModel.Cube, SentryModel.Armor,
                new Vector3(0.26f * dir, 0.42f, -1.35f), new Vector3(0.06f, 0.7f, 0.62f), Quaternion.Euler(0, 0, -14f * dir));
            Barrage380.Piece(Root, "FinTip", SentryModel.Cube, SentryModel.Trim,
                new Vector3(0.33f * dir, 0.73f, -1.42f), new Vector3(0.065f, 0.12f, 0.45f), Quaternion.Euler(0, 0, -14f * dir));
            Barrage380.Piece(Root, "Nozzle", SentryModel.Prism(8), SentryModel.Dark,
                new Vector3(0.2f * dir, -0.04f, -1.72f), new Vector3(0.27f, 0.3f, 0.27f), along);
        }
        _burners = new[]
        {
            Barrage380.Piece(Root, "BurnerL", SentryModel.Sphere, Napalm.Hot,
                new Vector3(-0.2f, -0.04f, -2.1f), new Vector3(0.2f, 0.2f, 0.7f)),
            Barrage380.Piece(Root, "BurnerR", SentryModel.Sphere, Napalm.Hot,
                new Vector3(0.2f, -0.04f, -2.1f), new Vector3(0.2f, 0.2f, 0.7f))
        };
        _light = Barrage380.PointLight(Root, new Vector3(0, 0, -2.4f), new Color(1f, 0.6f, 0.3f), 6, 3);

        var contrails = new GameObject("Contrails").transform;
        contrails.SetParent(Root, false);
        _trailMat = Barrage380.Glow("EagleTrail", new Color(1f, 1f, 1f, 0.35f), queue: 3050);
        foreach (float dir in new[] { -1f, 1f })
            Barrage380.Piece(contrails, "Trail", SentryModel.Prism(6), _trailMat,
                new Vector3(2.0f * dir + 0.02f * dir, -0.04f, -6.95f), new Vector3(0.06f, 12f, 0.06f), along);

        // The shadow is a smoke-textured disc on the ground, under the parent rather than the jet.
        _shadowMat = Barrage380.Glow("EagleShadow", new Color(0, 0, 0, 0), HellpodDrop.SmokeTex, queue: 3006);
        // Parenting the shadow to the parent keeps it flat on the ground, so it does not take the
        // jet's pitch or bank.
        _shadow = Barrage380.Piece(parent, "Shadow", Barrage380.Disc, _shadowMat, Vector3.zero,
            new Vector3(1.6f, 1, 2.2f));
    }

    // Turns a prism standing along Y to lie along Z.
    internal static Quaternion Along => Quaternion.Euler(90, 0, 0);

    // A level direction roughly along the camera's right, swung by up to 22 degrees and reversed half
    // of the time.
    internal static Vector3 FlightLine()
    {
        Camera cam = Camera.main;
        Vector3 along = cam != null ? cam.transform.right : Vector3.right;
        along.y = 0;
        // A camera looking straight down has an almost zero level right vector, so a fixed
        // direction is used instead.
        if (along.sqrMagnitude < 0.01f) along = Vector3.right;
        along = Quaternion.Euler(0, Random.Range(-22f, 22f), 0) * along.normalized;
        return Random.value < 0.5f ? along : -along;
    }

    // A wanted height, lowered (but not below [min]) so the jet over [ground] stays under [top] of the
    // viewport. Only for an orthographic camera; otherwise the wanted height is returned as it is.
    internal static float HeightInView(Vector3 ground, float wanted, float min, float top = 0.85f)
    {
        Camera camera = Camera.main;
        if (camera == null || !camera.orthographic) return wanted;
        float low = camera.WorldToViewportPoint(ground).y;
        // This is viewport height per world unit of altitude. An orthographic view spans 2·size
        // world units, scaled by how upright the camera is. With size 10 and a dot of 0.5, the
        // value is 0.025. Ground at 0.35 then allows (0.85−0.35)/0.025 = 20 units, before clamping
        // to [min, wanted].
        float perHeight = Vector3.Dot(Vector3.up, camera.transform.up) / (2f * camera.orthographicSize);
        // The wanted height is kept when the camera is nearly straight down (the division would
        // blow up) or when the ground point is far off screen.
        if (perHeight <= 0.001f || low < -0.5f || low > 1.5f) return wanted;
        return Mathf.Clamp((top - low) / perHeight, min, wanted);
    }

    internal void Pose(Vector3 position, Vector3 velocity, float bank, float t, float fade, float ground)
    {
        if (Root == null) return;
        Root.position = position;
        // A near-zero velocity keeps the last heading, since LookRotation needs a non-zero
        // direction.
        Vector3 forward = velocity.sqrMagnitude > 1e-6f ? velocity.normalized : Root.forward;
        Root.rotation = Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(0, 0, bank);
        foreach (Transform b in _burners)
            b.localScale = new Vector3(0.2f, 0.2f, 0.55f + 0.3f * Mathf.PerlinNoise(t * 30, b.localPosition.x * 10f));
        _light.intensity = 2.5f + Mathf.PerlinNoise(t * 25, 0);
        _trailMat.color = new Color(1f, 1f, 1f, 0.35f * Mathf.Clamp01(fade));

        float height = position.y - ground;
        float radial = new Vector2(position.x - _zone.x, position.z - _zone.z).magnitude;
        // The shadow is full strength within twice the zone radius and fades to nothing over the
        // next 8 units. With a radius of 3, it is full out to 6 and gone at 14.
        float around = Mathf.Clamp01(1f - (radial - _zoneRadius * 2f) / 8f);
        Vector3 flat = new Vector3(forward.x, 0, forward.z);
        // The shadow sits 0.05 above the ground so it does not z-fight with it.
        _shadow.position = new Vector3(position.x, ground + 0.05f, position.z);
        if (flat.sqrMagnitude > 1e-6f) _shadow.rotation = Quaternion.LookRotation(flat, Vector3.up);
        // Height fades the shadow too. It is at full 0.4 alpha up to 4.8 units high and vanishes
        // at 16.8.
        _shadowMat.color = new Color(0, 0, 0, 0.4f * Mathf.Clamp01(1.4f - height / 12f) * around);
    }

    internal void Dispose()
    {
        // The shadow lives outside Root, so it and both materials made for this jet are destroyed
        // separately.
        if (Root != null) Object.Destroy(Root.gameObject);
        if (_shadow != null) Object.Destroy(_shadow.gameObject);
        if (_trailMat != null) Object.Destroy(_trailMat);
        if (_shadowMat != null) Object.Destroy(_shadowMat);
    }
}

// The beacon a stratagem is called in on: a stake with a beam above it and a blinking lamp.
internal sealed class StratagemBeacon
{
    private readonly Transform _root, _lamp, _beam;
    private readonly Material _mat, _beamMat;

    internal StratagemBeacon(Transform parent, string tag)
    {
        Sfx.Play("beacon");
        _root = new GameObject("Beacon").transform;
        _root.SetParent(parent, false);
        _mat = Barrage380.Glow(tag + "Beacon", new Color(1f, 0.16f, 0.1f, 0.95f), queue: 3050);
        _beamMat = Barrage380.Glow(tag + "Beam", new Color(1f, 0.2f, 0.12f, 0.45f), queue: 3050);
        Barrage380.Piece(_root, "Stake", SentryModel.Prism(8), SentryModel.Dark,
            new Vector3(0, 0.15f, 0), new Vector3(0.16f, 0.3f, 0.16f));
        Barrage380.Piece(_root, "Collar", SentryModel.Prism(8), SentryModel.Trim,
            new Vector3(0, 0.27f, 0), new Vector3(0.19f, 0.04f, 0.19f));
        _lamp = Barrage380.Piece(_root, "Lamp", SentryModel.Sphere, _mat,
            new Vector3(0, 0.36f, 0), Vector3.one * 0.12f);
        _beam = Barrage380.Piece(_root, "Beam", SentryModel.Prism(8), _beamMat,
            new Vector3(0, 15.3f, 0), new Vector3(0.07f, 30f, 0.07f));
    }

    internal bool Update(float t, float fade)
    {
        if (_root == null) return false;
        // When the fade reaches zero, everything is destroyed once. Later calls then return false,
        // because the root is gone.
        if (fade <= 0f) { Dispose(); return false; }
        // The lamp blinks with a 0.4 s period and is lit for the first 0.2 s of each.
        bool lit = Mathf.Repeat(t, 0.4f) < 0.2f;
        _lamp.localScale = Vector3.one * (lit ? 0.16f : 0.1f);
        _mat.color = new Color(1f, 0.16f, 0.1f, 0.95f * fade);
        // The beam width pulses by ±25% around 0.07.
        float width = 0.07f * (1f + 0.25f * Mathf.Sin(t * 23f));
        _beam.localScale = new Vector3(width, 30f, width);
        _beamMat.color = new Color(1f, 0.2f, 0.12f, 0.45f * fade);
        return true;
    }

    internal void Dispose()
    {
        if (_root != null) Object.Destroy(_root.gameObject);
        if (_mat != null) Object.Destroy(_mat);
        if (_beamMat != null) Object.Destroy(_beamMat);
    }
}
