/*
 * Flecks keeps a set of short-lived pieces, each a small sphere or cube under the given parent,
 * all sharing one lazily made material. Add spawns a piece and samples the ground height under it
 * once. Update must be called every frame with the frame time. Each call ages every piece, applies
 * gravity, bounces it or flattens it onto the ground, fades its colour through a shared property
 * block, and destroys it when its life runs out. Clear destroys every remaining piece and empties
 * Landed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HelldiverTree
{
    // The loose fleck layer the blasts throw up: small pieces that fly under gravity, bounce or stick
    // where they hit the ground, and fade out over their life.
    internal sealed class Flecks
    {
        /// <summary>
        /// Created on first use and shared by every Flecks instance, so a Clear never destroys it.
        /// </summary>
        private static Material _mat;
        private static MaterialPropertyBlock _block;
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private readonly Transform   _parent;
        private readonly List<Fleck> _list = new List<Fleck>();
        /// <summary>
        /// Only grows as sticking flecks land; nothing removes entries except Clear.
        /// </summary>
        internal readonly List<Vector3> Landed = new List<Vector3>();   // where each sticking fleck came to rest

        internal Flecks(Transform parent)
        {
            _parent = parent;
        }

        private static Material Mat
        {
            get
            {
                if (_mat != null) return _mat;
                _mat = Barrage380.Glow("MineFleck", Color.white, null, 3058);
                // Keeps the shared material alive when unused assets are unloaded.
                _mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return _mat;
            }
        }

        internal void Add(Vector3 at, Vector3 velocity, float life, float width, Color color, bool sticks = false)
        {
            Transform t = Barrage380.Piece(_parent, "Fleck", sticks ? SentryModel.Sphere : SentryModel.Cube, Mat,
                                           Vector3.zero, Vector3.one * 0.01f);
            t.position = at;
            // Floor is sampled once at spawn, so a fleck that flies sideways still stops at that
            // height.
            _list.Add(new Fleck { T = t, R = t.GetComponent<MeshRenderer>(), V = velocity, C = color,
                                  Life = life, Width = width, Sticks = sticks,
                                  Floor = Barrage380.GroundY(at, at.y - 1f) });
        }

        internal void Update(float dt)
        {
            if (_block == null) _block = new MaterialPropertyBlock();

            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                Fleck f = _list[i];
                f.Age += dt;
                // Also drops entries whose transform was destroyed outside this class.
                if (f.T == null || f.Age >= f.Life)
                {
                    if (f.T != null) Object.Destroy(f.T.gameObject);
                    _list.RemoveAt(i);
                    continue;
                }

                float done = f.Age / f.Life;
                if (!f.Stuck)
                {
                    f.V += Vector3.down * 9.8f * dt;
                    Vector3 pos = f.T.position + f.V * dt;
                    // Lifts the resting height slightly, so a fleck sits just above the sampled
                    // ground.
                    float floor = f.Floor + 0.03f;
                    if (pos.y < floor)
                    {
                        pos.y = floor;
                        if (f.Sticks)
                        {
                            // It stays where it hit, flattened into a splat.
                            f.Stuck = true;
                            Landed.Add(pos);
                            f.T.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                            f.T.localScale = new Vector3(f.Width * 2.2f, f.Width * 0.4f, f.Width * 2f);
                        }
                        else
                        {
                            // Bounce example: velocity (2, -5, 1) becomes (0.8, 1, 0.4), keeping
                            // 40% across and 20% upward.
                            f.V = new Vector3(f.V.x * 0.4f, Mathf.Abs(f.V.y) * 0.2f, f.V.z * 0.4f);
                        }
                    }
                    f.T.position = pos;

                    if (!f.Stuck)
                    {
                        // In flight it points along its velocity and stretches with its speed.
                        float speed = f.V.magnitude;
                        if (speed > 0.01f) f.T.rotation = Quaternion.LookRotation(f.V / speed);
                        // Length follows speed: a speed of 4 gives 0.2, clamped between Width and
                        // 0.6.
                        f.T.localScale = new Vector3(f.Width, f.Width, Mathf.Clamp(speed * 0.05f, f.Width, 0.6f));
                    }
                }

                Color c = f.C;
                // A stuck splat stays opaque until two thirds of its life, then fades linearly. A
                // flying fleck fades as 1 - done², so it is 0.75 at half life.
                c.a = f.Stuck ? Mathf.Clamp01((1f - done) * 3f) : 1f - done * done;
                // One block serves all renderers, so its colour is set again before each
                // SetPropertyBlock.
                _block.SetColor(ColorId, c);
                f.R.SetPropertyBlock(_block);
            }
        }

        internal void Clear()
        {
            foreach (Fleck f in _list)
            {
                if (f.T != null) Object.Destroy(f.T.gameObject);
            }
            _list.Clear();
            Landed.Clear();
        }

        private sealed class Fleck
        {
            public Transform    T;
            public MeshRenderer R;
            public Vector3      V;
            public Color        C;
            public float        Age;
            public float        Life;
            public float        Width;
            public float        Floor;
            public bool         Sticks;
            public bool         Stuck;
        }
    }
}
