// Stand-in for the Unity engine's particle systems, audio (sources, clips, mixer groups), asset bundles,
// UnityWebRequest for local files, scenes, and the UI text types (UnityEngine.UI.Text, TMPro), all as
// plain data holders: no sound device, no renderer. An .ogg is read as a clip with its name and length
// (NVorbis); an asset bundle is a plain-text object tree (see AssetBundle.LoadFromFile).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        internal bool emitting = true, playOnAwakeField = true, playing;
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public bool isPlaying => playing;
        public void Play() => playing = true;
        public void Stop() => playing = false;
        /// <summary>
        /// Clear does nothing in this stub, while Unity's removes every live particle; there are no
        /// particles here to remove.
        /// </summary>
        public void Clear() { }

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) => _ps = ps;
            public bool playOnAwake { get => _ps.playOnAwakeField; set => _ps.playOnAwakeField = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) => _ps = ps;
            public bool enabled { get => _ps.emitting; set => _ps.emitting = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14, WAV = 20, MPEG = 13 }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
        public int frequency { get; internal set; } = 44100;
        public int channels { get; internal set; } = 1;

        /// <summary>Reads an .ogg file into a clip: its name and its length.</summary>
        internal static AudioClip FromOgg(string path)
        {
            using var reader = new NVorbis.VorbisReader(path);
            return new AudioClip
            {
                name = Path.GetFileNameWithoutExtension(path),
                length = (float)reader.TotalTime.TotalSeconds,
                frequency = reader.SampleRate,
                channels = reader.Channels,
            };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        float _startedAt = float.NegativeInfinity;
        /// <summary>Every clip any source started, oldest first (the stand-in's only "speaker").</summary>
        public static readonly List<(float at, string clip, float volume)> Played = new List<(float, string, float)>();

        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float time { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// Unity reports whether the source is really sounding; this stub works it out from
        /// Time.time instead. A 3-second clip started with time 0 and pitch 2 counts as playing for
        /// 1.5 seconds, and a looping one counts as playing until Stop.
        /// </summary>
        public bool isPlaying => clip != null && (loop || Time.time - _startedAt < (clip.length - time) / Mathf.Max(0.01f, pitch));
        public void Play()
        {
            if (clip == null) return;
            _startedAt = Time.time;
            Played.Add((Time.time, clip.name, volume));
        }
        public void Stop() => _startedAt = float.NegativeInfinity;
        public void PlayOneShot(AudioClip c, float scale = 1f) { if (c != null) Played.Add((Time.time, c.name, volume * scale)); }
        void Awake() { if (playOnAwake && clip != null) Play(); }
    }

    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();
        static readonly Transform Shelf;

        static AssetBundle()
        {
            var go = new GameObject("AssetBundle assets");
            go.SetActive(false);
            Shelf = go.transform;
        }

        public T LoadAsset<T>(string name) where T : Object => _assets.TryGetValue(name, out var a) ? a as T : null;
        public string[] GetAllAssetNames() => _assets.Keys.ToArray();
        /// <summary>
        /// Unload does nothing in this stub. Unity frees the bundle, and with true it also destroys
        /// the objects loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }

        /// <summary>
        /// Reads a bundle file: one line a GameObject, nested by two spaces a level:
        /// <c>name | px py pz | rx ry rz | sx sy sz | mesh</c> (the parts after the name optional;
        /// a mesh part gives the object a MeshFilter and a MeshRenderer with a blank mesh); a top-level
        /// <c>sprite: name | w h</c> line is a Sprite asset of that name on a blank w x h texture (64 x 64
        /// without a size).
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var stack = new List<Transform>();
            foreach (var raw in File.ReadAllLines(path))
            {
                if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#")) continue;
                int depth = (raw.Length - raw.TrimStart().Length) / 2;
                var parts = raw.Trim().Split('|').Select(p => p.Trim()).ToArray();
                if (depth == 0 && parts[0].StartsWith("sprite:"))
                {
                    var n = parts.Length > 1 ? parts[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray() : new[] { 64, 64 };
                    var tex = new Texture2D(n[0], n[1]) { name = parts[0].Substring(7).Trim() };
                    bundle._assets[tex.name] = Sprite.Create(tex, new Rect(0, 0, n[0], n[1]), new Vector2(0.5f, 0.5f));
                    continue;
                }
                var go = new GameObject(parts[0]);
                var parent = depth == 0 ? Shelf : stack[depth - 1];
                go.transform.SetParent(parent, false);
                if (parts.Length > 1 && parts[1].Length > 0) go.transform.localPosition = V(parts[1]);
                if (parts.Length > 2 && parts[2].Length > 0) go.transform.localRotation = Quaternion.Euler(V(parts[2]));
                if (parts.Length > 3 && parts[3].Length > 0) go.transform.localScale = V(parts[3]);
                if (parts.Length > 4 && parts[4].Length > 0)
                {
                    go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = parts[4] };
                    go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = parts[4] };
                }
                if (stack.Count > depth) stack.RemoveRange(depth, stack.Count - depth);
                stack.Add(go.transform);
                if (depth == 0) bundle._assets[parts[0]] = go;
            }
            return bundle;
        }

        static Vector3 V(string s)
        {
            var n = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(n[0], n[1], n[2]);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal readonly string uri;
        internal AudioClip clip;
        public UnityWebRequest(string uri) => this.uri = uri;
        public bool isDone { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        // A local file is read at once; anything else fails, as there is no network here.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // In this stub the request finishes inside this call, whereas Unity's runs
            // asynchronously. Every failure here, a missing file included, ends as
            // DataProcessingError.
            try
            {
                var path = new Uri(uri).LocalPath;
                clip = AudioClip.FromOgg(path);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = e.Message;
            }
            isDone = true;
            return new UnityWebRequestAsyncOperation();
        }
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored in this stub, which always decodes the file as Ogg Vorbis;
        /// Unity decodes by the type given.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) =>
            www.clip ?? throw new InvalidOperationException("No audio clip: " + www.error);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded => true;
    }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager
    {
        /// <summary>
        /// The active scene here always has the same fixed name, unlike Unity, which returns the
        /// scene actually loaded.
        /// </summary>
        public static Scene GetActiveScene() => new Scene { name = "Battle" };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        internal static void Raise(Scene s) => sceneLoaded?.Invoke(s, LoadSceneMode.Single);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }
    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }
    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
