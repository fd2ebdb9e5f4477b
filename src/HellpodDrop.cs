using UnityEngine;

namespace HelldiverTree;

internal class HellpodDrop : MonoBehaviour
{
    internal static Texture SmokeTex => null;
    internal static Mesh Quad => null;
    internal void Begin(Character who, bool redeploy) { }
}
