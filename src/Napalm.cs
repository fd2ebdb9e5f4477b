using UnityEngine;

namespace HelldiverTree;

internal static class Napalm
{
    internal static Material Canopy => null;
    internal static Material Hot => null;
    internal static Material Tar => null;
    internal static Material Flames => null;
    internal static Texture FlameTex => null;
    internal static void Dress(Burst2Flame.ActionInfo strike, int radius) { }
}
