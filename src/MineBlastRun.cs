using UnityEngine;

namespace HelldiverTree;

internal enum MineKind { AntiPersonnel, Incendiary, Gas }

internal class MineBlastRun : MonoBehaviour
{
    internal void Init(MineKind kind, Vector3 at, int radius, int layer) { }
}
