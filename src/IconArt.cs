using UnityEngine;

namespace HelldiverTree;

internal static class IconTint
{
    internal static Sprite SuperEarth(Sprite icon) => icon;
}

internal static class IconArt
{
    internal static Sprite Load(string assetName) => null;
    internal static void Apply() { }
}
