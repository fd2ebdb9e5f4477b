using UnityEngine;

namespace HelldiverTree;

internal class ShotRun : MonoBehaviour
{
    internal void Begin(SentryKind kind, Projectile proj, SentryRig rig, PlayerMovement caster, int layer, string hitSound, float hitVolume) { }
}
