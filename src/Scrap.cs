/*
 * Copies each visible mesh under a visual into a new object whose pieces fly apart, bounce to rest
 * and then sink out of sight. Scatter builds the copies under one new parent and fills parallel
 * arrays that share an index per piece. Update then moves each piece under gravity until it
 * settles. After Linger, Update sinks and destroys the whole parent.
 */
using System;
using System.Linq;
using UnityEngine;

namespace HelldiverTree;

/// <summary>
/// A sentry's wreck flying apart: copies of its meshes thrown outward and up,
/// bouncing to rest on the ground where the body stood, then sinking away.
/// </summary>
internal class Scrap : MonoBehaviour
{
    private const float Gravity = 14f;
    /// <summary>
    /// Seconds the pieces move before sinking starts; the object is destroyed once the age passes
    /// Linger + SinkTime, 15 seconds.
    /// </summary>
    private const float Linger = 12f;
    private const float SinkTime = 3f;
    private const float SinkDepth = 0.5f;

    private Transform[] _pieces;
    private Vector3[] _velocity;
    private Vector3[] _spin;
    private float[] _rest;
    private bool[] _flying;
    private float _ground;
    private float _age;

    internal static void Scatter(Transform visual, Vector3 centre, float ground, float lift = 1f)
    {
        var renderers = visual.GetComponentsInChildren<MeshRenderer>(false)
            .Where(r => r.enabled && r.transform.lossyScale.sqrMagnitude > 1e-6f).ToArray();
        if (renderers.Length == 0) return;

        var scrap = new GameObject("HDSentry_Scrap").AddComponent<Scrap>();
        int count = renderers.Length;
        scrap._ground = ground;
        scrap._pieces = new Transform[count];
        scrap._velocity = new Vector3[count];
        scrap._spin = new Vector3[count];
        scrap._rest = new float[count];
        scrap._flying = new bool[count];

        for (int p = 0; p < count; p++)
        {
            var src = renderers[p].transform;
            var piece = new GameObject(src.name).transform;
            piece.SetParent(scrap.transform, false);
            piece.SetPositionAndRotation(src.position, src.rotation);
            // The new parent sits at the origin with unit scale, so the world scale carries over
            // as local scale.
            piece.localScale = src.lossyScale;
            piece.gameObject.layer = src.gameObject.layer;
            piece.gameObject.AddComponent<MeshFilter>().sharedMesh = src.GetComponent<MeshFilter>().sharedMesh;
            piece.gameObject.AddComponent<MeshRenderer>().sharedMaterials = renderers[p].sharedMaterials;

            Vector3 outward = src.position - centre;
            outward.y = 0f;
            // A piece within 0.05 units of the centre horizontally gets a random direction, since
            // a near-zero vector would normalize to nothing useful.
            if (outward.sqrMagnitude < 0.0025f)
                outward = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f));

            scrap._pieces[p] = piece;
            scrap._velocity[p] = outward.normalized * UnityEngine.Random.Range(1f, 3f)
                + Vector3.up * (UnityEngine.Random.Range(3f, 6.5f) * lift);
            scrap._spin[p] = UnityEngine.Random.insideUnitSphere * 720f;
            Vector3 s = piece.localScale;
            // Half the smallest scale keeps a piece resting on its surface: scale (0.4, 1, 2)
            // rests 0.2 above the ground.
            scrap._rest[p] = 0.5f * Mathf.Min(s.x, Mathf.Min(s.y, s.z));
            scrap._flying[p] = true;
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        _age += dt;
        if (_age > Linger)
        {
            if (_age > Linger + SinkTime)
            {
                Destroy(gameObject);
                return;
            }
            // 0.5 / 3 is about 0.17 units a second, so the parent drops SinkDepth over SinkTime.
            transform.position += Vector3.down * (SinkDepth / SinkTime * dt);
            return;
        }

        for (int p = 0; p < _pieces.Length; p++)
        {
            if (!_flying[p] || _pieces[p] == null) continue;
            var t = _pieces[p];
            _velocity[p].y -= Gravity * dt;
            Vector3 at = t.position + _velocity[p] * dt;
            t.rotation = Quaternion.Euler(_spin[p] * dt) * t.rotation;

            float floor = _ground + _rest[p];
            // A landing at -6 up-speed bounces at 2.1 and keeps flying. A landing at -2 bounces at
            // 0.7, which is below 0.8, so the piece stops.
            if (at.y < floor && _velocity[p].y < 0f)
            {
                at.y = floor;
                var v = _velocity[p];
                _velocity[p] = new Vector3(v.x * 0.5f, -v.y * 0.35f, v.z * 0.5f);
                _spin[p] *= 0.5f;
                if (_velocity[p].y < 0.8f) _flying[p] = false;
            }
            t.position = at;
        }
    }
}
