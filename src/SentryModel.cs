using UnityEngine;

namespace HelldiverTree;

internal enum SentryKind { MachineGun, Gatling, Rocket, Mortar, Tesla, Flame }

internal static class SentryModel
{
    internal static GameObject Boom { get; set; }
    internal static readonly System.Collections.Generic.Dictionary<Burst2Flame.CharacterInfo, GameObject> Bodies = new();
    internal static readonly System.Collections.Generic.HashSet<Burst2Flame.ActionInfo> Guns = new();
    internal static Mesh Cube => null;
    internal static Mesh Sphere => null;
    internal static Mesh Prism(int sides) => null;
    internal static Material Dark => null;
    internal static Material Armor => null;
    internal static Material Trim => null;
    internal static Material Steel => null;
    internal static Material FlashFire => null;
    internal static Material Mat(string name, Color color, float a = 0, float b = 0, Color emission = default) => null;
    internal static Transform Part(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos, Vector3 scale, Vector3 euler = default) => null;
    internal static Transform Group(Transform parent, string name, Vector3 pos, Vector3 euler = default) => null;
    internal static void Dress(Burst2Flame.CharacterInfo model, SentryKind kind, Burst2Flame.SkillInfo gun) { }
    internal static bool Restore(Burst2Flame.CharacterInfo info) => false;
}
