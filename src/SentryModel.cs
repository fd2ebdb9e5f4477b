using System;
using System.Collections.Generic;
using Burst2Flame;
using UnityEngine;

namespace HelldiverTree;

internal enum SentryKind { MachineGun, Gatling, Rocket, Mortar, Tesla, Flame }

/// <summary>
/// The mod's own models built from primitives: the unit meshes and shared materials every strike's
/// pieces are made of, and the six sentry bodies, each with a SentryRig wired to the parts it animates.
/// </summary>
internal static class SentryModel
{
    /// <summary>The game's blast effect a destroyed sentry goes out with (may be null).</summary>
    internal static GameObject Boom { get; set; }
    /// <summary>The body built for each sentry character, handed to the game when it loads the character.</summary>
    internal static readonly Dictionary<CharacterInfo, GameObject> Bodies = new();
    /// <summary>The sentries' fire actions: performing one starts its sentry's firing burst.</summary>
    internal static readonly HashSet<ActionInfo> Guns = new();

    private static Mesh _cube, _sphere;
    private static readonly Dictionary<int, Mesh> Prisms = new();
    private static Material _dark, _armor, _trim, _steel, _flashFire, _orb, _teslaGlow, _jet;

    // ---- meshes: unit size, centred on the origin

    internal static Mesh Cube => _cube ??= BuildCube();
    internal static Mesh Sphere => _sphere ??= BuildSphere(12, 16);

    /// <summary>A prism standing along Y, one unit tall and one across its corners; one mesh per side count.</summary>
    internal static Mesh Prism(int sides)
    {
        sides = Mathf.Max(3, sides);
        if (!Prisms.TryGetValue(sides, out var mesh) || mesh == null) Prisms[sides] = mesh = BuildPrism(sides);
        return mesh;
    }

    private static Mesh BuildCube()
    {
        var m = new MeshData();
        foreach (var d in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
        {
            // Two axes across the face, so that a x b points out along the face's normal.
            var a = new Vector3(d.y, d.z, d.x);
            var b = Vector3.Cross(d, a);
            m.Quad(d * 0.5f - a * 0.5f - b * 0.5f, a, b, d);
        }
        return m.Build("HD_Cube");
    }

    private static Mesh BuildSphere(int rings, int segments)
    {
        var m = new MeshData();
        // A latitude-longitude grid; the seam column is doubled so it has its own UVs.
        for (int i = 0; i <= rings; i++)
            for (int j = 0; j <= segments; j++)
            {
                float th = Mathf.PI * i / rings, ph = 2f * Mathf.PI * j / segments;
                var n = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                m.Add(n * 0.5f, n, new Vector2((float)j / segments, 1f - (float)i / rings));
            }
        for (int i = 0; i < rings; i++)
            for (int j = 0; j < segments; j++)
            {
                int a = i * (segments + 1) + j, b = a + segments + 1;
                // Wound so each face looks outward.
                m.T.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
            }
        return m.Build("HD_Sphere");
    }

    private static Mesh BuildPrism(int sides)
    {
        var m = new MeshData();
        Vector3 Rim(int k, float y) { float a = 2f * Mathf.PI * k / sides; return new Vector3(0.5f * Mathf.Cos(a), y, 0.5f * Mathf.Sin(a)); }
        // Flat sides, each its own quad with its own normal.
        for (int k = 0; k < sides; k++)
        {
            Vector3 b0 = Rim(k, -0.5f), b1 = Rim(k + 1, -0.5f);
            m.Quad(b0, Vector3.up, b1 - b0, new Vector3(b0.x + b1.x, 0f, b0.z + b1.z).normalized);
        }
        // The caps: a fan round a centre vertex at each end.
        foreach (float y in new[] { 0.5f, -0.5f })
        {
            int c = m.V.Count;
            m.Add(new Vector3(0, y, 0), new Vector3(0, Mathf.Sign(y), 0), new Vector2(0.5f, 0.5f));
            for (int k = 0; k < sides; k++)
            {
                var p = Rim(k, y);
                m.Add(p, new Vector3(0, Mathf.Sign(y), 0), new Vector2(0.5f + p.x, 0.5f + p.z));
            }
            for (int k = 0; k < sides; k++)
            {
                int p0 = c + 1 + k, p1 = c + 1 + (k + 1) % sides;
                m.T.AddRange(y > 0 ? new[] { c, p1, p0 } : new[] { c, p0, p1 });
            }
        }
        return m.Build("HD_Prism" + sides);
    }

    /// <summary>Vertices, normals, UVs and triangles gathered before they become a mesh.</summary>
    private sealed class MeshData
    {
        internal readonly List<Vector3> V = new(), N = new();
        internal readonly List<Vector2> UV = new();
        internal readonly List<int> T = new();

        internal void Add(Vector3 v, Vector3 n, Vector2 uv) { V.Add(v); N.Add(n); UV.Add(uv); }

        /// <summary>A quad from corner o spanning a then b, facing along n (a x b must point along n).</summary>
        internal void Quad(Vector3 o, Vector3 a, Vector3 b, Vector3 n)
        {
            int i = V.Count;
            Add(o, n, new Vector2(0, 0));
            Add(o + a, n, new Vector2(1, 0));
            Add(o + a + b, n, new Vector2(1, 1));
            Add(o + b, n, new Vector2(0, 1));
            T.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }

        internal Mesh Build(string name)
        {
            var mesh = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            mesh.SetVertices(V);
            mesh.SetNormals(N);
            mesh.SetUVs(0, UV);
            mesh.SetTriangles(T, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    // ---- materials

    internal static Material Dark => _dark ??= Mat("Dark", new Color(0.09f, 0.09f, 0.1f), 0.3f, 0.4f);
    internal static Material Armor => _armor ??= Mat("Armor", new Color(0.27f, 0.28f, 0.26f), 0.35f, 0.3f);
    internal static Material Trim => _trim ??= Mat("Trim", new Color(0.85f, 0.66f, 0.12f), 0.4f, 0.2f);
    internal static Material Steel => _steel ??= Mat("Steel", new Color(0.55f, 0.56f, 0.58f), 0.65f, 0.8f);
    /// <summary>White-hot orange, self-lit: muzzle flashes and the glow under a falling pod.</summary>
    internal static Material FlashFire => _flashFire ??= Mat("FlashFire", new Color(1f, 0.75f, 0.35f), 0f, 0f, new Color(1f, 0.6f, 0.2f) * 4f);

    /// <summary>A lit "Standard" material with the given smoothness and metallic; an emission other than black makes it glow.</summary>
    internal static Material Mat(string name, Color color, float smoothness = 0, float metallic = 0, Color emission = default)
    {
        var mat = new Material(Shader.Find("Standard")) { name = "HD_" + name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        mat.color = color;
        mat.SetFloat("_Glossiness", smoothness);
        mat.SetFloat("_Metallic", metallic);
        if (emission.maxColorComponent > 0f)
        {
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", emission);
        }
        return mat;
    }

    // ---- pieces

    /// <summary>A mesh piece: a child of the parent on its layer, casting and taking shadows.</summary>
    internal static Transform Part(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos, Vector3 scale, Vector3 euler = default)
    {
        var t = Group(parent, name, pos, euler);
        t.localScale = scale;
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = t.gameObject.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.enabled = true;
        return t;
    }

    /// <summary>An empty child on the parent's layer, to move or turn the pieces under it together.</summary>
    internal static Transform Group(Transform parent, string name, Vector3 pos, Vector3 euler = default)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = Quaternion.Euler(euler);
        return go.transform;
    }

    // ---- the sentries

    /// <summary>
    /// Builds the sentry body for its kind: the object holding the PlayerMovement and a SentryRig, a base
    /// that holds still, a head that turns with the character, and on it the weapon. It is built under
    /// the inactive holder, so the rig's fields are all set before any copy of it wakes.
    /// </summary>
    internal static void Dress(CharacterInfo model, SentryKind kind, SkillInfo gun)
    {
        if (model == null) return;
        try
        {
            var root = new GameObject("HD_" + kind + " Sentry");
            root.transform.SetParent(Barrage380.Holder, false);
            root.AddComponent<PlayerMovement>();
            var rig = root.AddComponent<SentryRig>();
            rig.Kind = kind;
            rig.Visual = Group(root.transform, "Visual", Vector3.zero);
            rig.Base = Group(rig.Visual, "Base", Vector3.zero);
            float h = kind == SentryKind.Mortar ? 0.4f : 0.62f;
            Tripod(rig.Base, h);
            rig.Head = Group(rig.Visual, "Head", new Vector3(0f, h, 0f));
            Part(rig.Head, "Ring", Prism(12), Dark, new Vector3(0f, 0.03f, 0f), new Vector3(0.4f, 0.06f, 0.4f));
            Color light = new(1f, 0.75f, 0.4f);
            Vector3 lightAt;
            switch (kind)
            {
                case SentryKind.Gatling: lightAt = Gatling(rig); break;
                case SentryKind.Rocket: lightAt = Rocket(rig); break;
                case SentryKind.Mortar: lightAt = Mortar(rig); break;
                case SentryKind.Tesla: lightAt = Tesla(rig); light = TurretShots.Arc; break;
                case SentryKind.Flame: lightAt = Flame(rig); light = TurretShots.Exhaust; break;
                default: lightAt = MachineGun(rig); break;
            }
            rig.Flash = Barrage380.PointLight(rig.Weapon, lightAt, light, kind == SentryKind.Mortar ? 6f : 4f);

            Bodies[model] = root;
            foreach (var action in gun != null && gun.ActionsGranted != null ? gun.ActionsGranted : Array.Empty<ActionInfo>())
                if (action != null) Guns.Add(action);
        }
        catch (Exception e)
        {
            Plugin.ModLog.LogWarning($"{kind} Sentry: body failed, keeping the summon's own: {e}");
        }
    }

    /// <summary>Hands the character its sentry body; false when it has none, and the game loads its own.</summary>
    internal static bool Restore(CharacterInfo info)
    {
        if (info == null || !Bodies.TryGetValue(info, out var body) || body == null) return false;
        info.Prefab = body;
        return true;
    }

    /// <summary>The base: a foot plate, three splayed legs and a column up to the head.</summary>
    private static void Tripod(Transform b, float h)
    {
        Part(b, "Foot", Prism(6), Dark, new Vector3(0f, 0.03f, 0f), new Vector3(0.5f, 0.06f, 0.5f));
        for (int i = 0; i < 3; i++)
            Part(Group(b, "Leg" + i, Vector3.zero, new Vector3(0f, 120f * i, 0f)), "Leg", Cube, Armor,
                new Vector3(0f, h * 0.35f, 0.2f), new Vector3(0.07f, h * 0.8f, 0.07f), new Vector3(35f, 0f, 0f));
        Part(b, "Column", Prism(8), Steel, new Vector3(0f, h * 0.5f, 0f), new Vector3(0.14f, h, 0.14f));
        Part(b, "Collar", Prism(8), Trim, new Vector3(0f, h - 0.05f, 0f), new Vector3(0.2f, 0.06f, 0.2f));
    }

    /// <summary>A barrel along the weapon's forward axis, from its back end z0 over the given length.</summary>
    private static void Barrel(Transform parent, string name, Mesh mesh, Material mat, float x, float y, float z0, float length, float width) =>
        Part(parent, name, mesh, mat, new Vector3(x, y, z0 + length * 0.5f), new Vector3(width, length, width), new Vector3(90f, 0f, 0f));

    /// <summary>Twin barrels, their muzzles 0.065 either side at 0.95 forward (SentryRig.Muzzle).</summary>
    private static Vector3 MachineGun(SentryRig rig)
    {
        Part(rig.Head, "Housing", Cube, Armor, new Vector3(0f, 0.2f, -0.02f), new Vector3(0.42f, 0.3f, 0.5f));
        Part(rig.Head, "Stripe", Cube, Trim, new Vector3(0f, 0.36f, -0.02f), new Vector3(0.3f, 0.03f, 0.4f));
        Part(rig.Head, "Ammo", Cube, Trim, new Vector3(-0.27f, 0.17f, -0.05f), new Vector3(0.12f, 0.16f, 0.24f));
        rig.Weapon = Group(rig.Head, "Weapon", new Vector3(0f, 0.22f, 0.1f));
        Part(rig.Weapon, "Receiver", Cube, Dark, new Vector3(0f, 0f, 0.15f), new Vector3(0.22f, 0.15f, 0.3f));
        for (int s = -1; s <= 1; s += 2)
            Barrel(rig.Weapon, "Barrel", Prism(8), Steel, 0.065f * s, 0f, 0.3f, 0.65f, 0.05f);
        rig.FlashBall = Part(rig.Weapon, "FlashBall", Sphere, FlashFire, new Vector3(0f, 0f, 0.98f), Vector3.zero);
        return new Vector3(0f, 0f, 1.05f);
    }

    /// <summary>Six barrels round a spinning hub, the flash at their ends.</summary>
    private static Vector3 Gatling(SentryRig rig)
    {
        Part(rig.Head, "Housing", Cube, Armor, new Vector3(0f, 0.2f, -0.05f), new Vector3(0.46f, 0.32f, 0.46f));
        Part(rig.Head, "Stripe", Cube, Trim, new Vector3(0f, 0.37f, -0.05f), new Vector3(0.34f, 0.03f, 0.36f));
        rig.Weapon = Group(rig.Head, "Weapon", new Vector3(0f, 0.22f, 0.12f));
        Barrel(rig.Weapon, "Motor", Prism(10), Dark, 0f, 0f, -0.05f, 0.25f, 0.22f);
        rig.Spin = Group(rig.Weapon, "Spin", new Vector3(0f, 0f, 0.2f));
        for (int i = 0; i < 6; i++)
        {
            float a = i * Mathf.PI / 3f;
            Barrel(rig.Spin, "Barrel" + i, Prism(6), Steel, 0.065f * Mathf.Cos(a), 0.065f * Mathf.Sin(a), 0f, 0.75f, 0.04f);
        }
        Barrel(rig.Spin, "Clamp", Prism(10), Dark, 0f, 0f, 0.5f, 0.04f, 0.2f);
        rig.FlashBall = Part(rig.Weapon, "FlashBall", Sphere, FlashFire, new Vector3(0f, 0f, 1f), Vector3.zero);
        return new Vector3(0f, 0f, 1.05f);
    }

    /// <summary>Two launcher pods, their faces 0.30 either side at 0.46 forward (SentryRig.Muzzle).</summary>
    private static Vector3 Rocket(SentryRig rig)
    {
        Part(rig.Head, "Housing", Cube, Armor, new Vector3(0f, 0.17f, 0f), new Vector3(0.32f, 0.26f, 0.4f));
        rig.Weapon = Group(rig.Head, "Weapon", new Vector3(0f, 0.28f, 0f));
        Part(rig.Weapon, "Arm", Cube, Steel, new Vector3(0f, 0f, 0.1f), new Vector3(0.4f, 0.07f, 0.1f));
        for (int s = -1; s <= 1; s += 2)
        {
            Part(rig.Weapon, "Pod", Cube, Armor, new Vector3(0.3f * s, 0f, 0.18f), new Vector3(0.24f, 0.26f, 0.55f));
            Part(rig.Weapon, "PodStripe", Cube, Trim, new Vector3(0.3f * s + 0.121f * s, 0f, 0.18f), new Vector3(0.01f, 0.06f, 0.4f));
            for (int k = 0; k < 4; k++)
                Barrel(rig.Weapon, "Tube", Prism(8), Dark, 0.3f * s + (k % 2 == 0 ? -0.055f : 0.055f), k < 2 ? -0.06f : 0.06f, 0.44f, 0.03f, 0.08f);
        }
        return new Vector3(0f, 0f, 0.6f);
    }

    /// <summary>A short tube pitched up, the flash at its mouth.</summary>
    private static Vector3 Mortar(SentryRig rig)
    {
        Part(rig.Head, "Housing", Cube, Armor, new Vector3(0f, 0.14f, 0f), new Vector3(0.46f, 0.22f, 0.46f));
        Part(rig.Head, "Stripe", Cube, Trim, new Vector3(0f, 0.255f, 0f), new Vector3(0.36f, 0.02f, 0.36f));
        rig.Weapon = Group(rig.Head, "Weapon", new Vector3(0f, 0.3f, 0f), new Vector3(-55f, 0f, 0f));
        Barrel(rig.Weapon, "Tube", Prism(10), Steel, 0f, 0f, -0.2f, 1f, 0.2f);
        Barrel(rig.Weapon, "Band", Prism(10), Trim, 0f, 0f, 0.15f, 0.06f, 0.23f);
        Barrel(rig.Weapon, "Mouth", Prism(10), Dark, 0f, 0f, 0.74f, 0.06f, 0.24f);
        rig.FlashBall = Part(rig.Weapon, "FlashBall", Sphere, FlashFire, new Vector3(0f, 0f, 0.88f), Vector3.zero);
        return new Vector3(0f, 0f, 1f);
    }

    /// <summary>A coil mast with the orb on top and its glow round it.</summary>
    private static Vector3 Tesla(SentryRig rig)
    {
        Part(rig.Head, "Housing", Prism(8), Armor, new Vector3(0f, 0.17f, 0f), new Vector3(0.42f, 0.26f, 0.42f));
        rig.Weapon = Group(rig.Head, "Weapon", new Vector3(0f, 0.3f, 0f));
        Part(rig.Weapon, "Mast", Prism(8), Steel, new Vector3(0f, 0.3f, 0f), new Vector3(0.08f, 0.6f, 0.08f));
        for (int i = 0; i < 3; i++)
            Part(rig.Weapon, "Coil" + i, Prism(12), i == 1 ? Trim : Dark, new Vector3(0f, 0.12f + 0.15f * i, 0f), new Vector3(0.28f - 0.05f * i, 0.05f, 0.28f - 0.05f * i));
        _orb ??= Mat("TeslaOrb", TurretShots.ArcCore, 0.9f, 0f, TurretShots.Arc * 3f);
        _teslaGlow ??= Barrage380.Glow("TeslaGlow", new Color(TurretShots.Arc.r, TurretShots.Arc.g, TurretShots.Arc.b, 0.5f));
        rig.Orb = Part(rig.Weapon, "Orb", Sphere, _orb, new Vector3(0f, 0.7f, 0f), Vector3.one * 0.24f);
        rig.FlashBall = Part(rig.Weapon, "Glow", Sphere, _teslaGlow, new Vector3(0f, 0.7f, 0f), Vector3.zero);
        return new Vector3(0f, 0.7f, 0f);
    }

    /// <summary>A nozzle fed from a side tank, the flash and the flame's lick at its tip.</summary>
    private static Vector3 Flame(SentryRig rig)
    {
        Part(rig.Head, "Housing", Cube, Armor, new Vector3(0f, 0.2f, -0.03f), new Vector3(0.4f, 0.3f, 0.46f));
        Barrel(rig.Head, "Tank", Prism(10), Trim, 0.27f, 0.2f, -0.25f, 0.42f, 0.16f);
        rig.Weapon = Group(rig.Head, "Weapon", new Vector3(0f, 0.22f, 0.15f));
        Barrel(rig.Weapon, "Nozzle", Prism(8), Steel, 0f, 0f, 0f, 0.55f, 0.09f);
        Barrel(rig.Weapon, "Tip", Prism(8), Dark, 0f, 0f, 0.52f, 0.08f, 0.13f);
        rig.FlashBall = Part(rig.Weapon, "FlashBall", Sphere, FlashFire, new Vector3(0f, 0f, 0.64f), Vector3.zero);
        // The lick grows forward from the tip: its flame is centred half a unit ahead of the group.
        rig.Jet = Group(rig.Weapon, "Jet", new Vector3(0f, 0f, 0.62f));
        rig.Jet.localScale = Vector3.zero;
        _jet ??= Barrage380.Glow("FlameJet", new Color(1f, 0.55f, 0.15f, 0.8f));
        Part(rig.Jet, "Flame", Sphere, _jet, new Vector3(0f, 0f, 0.5f), Vector3.one);
        return new Vector3(0f, 0f, 0.8f);
    }
}
