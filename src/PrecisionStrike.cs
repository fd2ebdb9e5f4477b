/*
 * Once per enable, on the next LateUpdate, this spawns a new object that runs PrecisionRun at this
 * position with this Radius and layer.
 */
using UnityEngine;

namespace HelldiverTree;

internal class PrecisionStrike : MonoBehaviour
{
    public int Radius = 2;

    private bool _pending;
    private void OnEnable() { _pending = true; }
    private void LateUpdate()
    {
        if (!_pending) return;
        _pending = false;
        new GameObject("HD_PrecisionStrike").AddComponent<PrecisionRun>()
            .Begin(transform.position, Radius, gameObject.layer);
    }
}
