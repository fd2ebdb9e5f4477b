/*
 * Each time this component is enabled, it spawns one SupplyRun at its position on the next
 * LateUpdate, passing Radius and layer.
 */
using UnityEngine;

namespace HelldiverTree;

internal class SupplyDrop : MonoBehaviour
{
	public int Radius = 2;

	private bool _pending;

	private void OnEnable()
	{
		_pending = true;
	}

	private void LateUpdate()
	{
		if (_pending)
		{
			_pending = false;
			new GameObject("HD_SupplyPod").AddComponent<SupplyRun>().Begin(transform.position, Radius, gameObject.layer);
		}
	}
}
