using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace HelldiverTree;

/// <summary>
/// Plays the Helldivers 2 sounds through the game's sound-effects mixer group.
///
/// The files sit in a Sounds folder next to the DLL, so replacing one is a
/// copy-paste. If the folder's gone the game's sounds take these slots back.
/// </summary>
internal static class Sfx
{
    private static ConfigEntry<float> _volume;
    private static ConfigEntry<bool> _callouts;
    private static Runner _runner;
    private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
    private static readonly Dictionary<string, AudioClip[]> Groups = new Dictionary<string, AudioClip[]>();
    private static readonly Dictionary<string, int> LastPick = new Dictionary<string, int>();
    private static readonly Dictionary<string, float> LastStart = new Dictionary<string, float>();

    /// <summary>
    /// Names of the sounds that have played, newest last, for checking in-game
    /// which ones are being made. Capped so a long fight's sounds don't pile
    /// up in memory.
    /// </summary>
    internal static readonly List<string> Recent = new List<string>();

    /// <summary>A new one started less than this after another of the same name is dropped.</summary>
    private const float MinGap = 0.12f;

    /// <summary>How many of these may be sounding at once.</summary>
    private const int Voices = 16;

    internal static void Init(ConfigFile config)
    {
        // At 0 every call to Has, Ships and Start returns false, so callers fall back to the
        // game's own sounds.
        _volume = config.Bind("Sounds", "Volume", 0.8f,
            new ConfigDescription(
                "Volume of the Helldivers 2 stratagem sounds (0 turns them off and brings back the game's own). " +
                "The game's sound effects slider applies on top.",
                new AcceptableValueRange<float>(0f, 1f)));
        _callouts = config.Bind("Sounds", "Callouts", true,
            "The Helldiver's voice line when calling in a stratagem, and the Eagle pilot's radio on an airstrike.");

        var go = new GameObject("HelldiverTree.Sfx");
        UnityEngine.Object.DontDestroyOnLoad(go);
        // Keeps the runner alive across scene loads and out of the hierarchy.
        go.hideFlags = HideFlags.HideAndDontSave;
        _runner = go.AddComponent<Runner>();
    }

    /// <summary>
    /// Plays the sound, scaled by the configured volume. delay is in seconds.
    /// pitch sets the playback speed; key names the sound for the de-dup and
    /// defaults to its name.
    /// </summary>
    internal static bool Play(string name, float volume = 1f, float delay = 0f,
                              float pitch = 1f, string key = null)
        => Start(name, volume, delay, float.NaN, pitch, key);

    /// <summary>
    /// Starts the sound so that its end is at time (Time.time), given its
    /// pitched length. A clip longer than the time left starts part-way in.
    /// </summary>
    internal static bool EndAt(string name, float at, float volume = 1f,
                               float pitch = 1f, string key = null)
        => Start(name, volume, 0f, at, pitch, key);

    /// <summary>
    /// Plays a voice line if callouts are turned on.
    /// </summary>
    internal static bool Say(string name, float delay = 0f)
        => _callouts != null && _callouts.Value
           && Start(name, 1f, delay, float.NaN, 1f, null);

    /// <summary>True if sounds are on and the clip is there either as a file or as a set to take one from.</summary>
    internal static bool Has(string name)
        => _volume != null && _volume.Value > 0f && (Clips.ContainsKey(name) || Groups.ContainsKey(name));

    /// <summary>Whether the sound is loaded or its file is there to load, not whether it has loaded yet.</summary>
    internal static bool Ships(string name)
    {
        if (_volume == null || _volume.Value <= 0f) return false;
        if (Has(name)) return true;
        // Same folder as Runner.Awake uses; a set is detected only through its _1 file.
        string folder = Path.Combine(Path.GetDirectoryName(typeof(Sfx).Assembly.Location) ?? "", "Sounds");
        return File.Exists(Path.Combine(folder, name + ".ogg"))
            || File.Exists(Path.Combine(folder, name + "_1.ogg"));
    }

    private static bool Start(string name, float volume, float delay, float endAt,
                              float pitch, string key)
    {
        // Without Init, _runner is null and this returns before _volume is touched.
        if (_runner == null || _volume.Value <= 0f) return false;
        AudioClip clip = Pick(name);
        if (clip == null) return false;

        float offset = 0f;
        if (!float.IsNaN(endAt))
        {
            // A 2 s clip at pitch 2 ending 0.5 s from now waits 0.5 s; ending in 0.2 s it starts
            // 0.6 s into the clip.
            delay = endAt - clip.length / pitch;
            if (delay < 0f) { offset = -delay * pitch; delay = 0f; }
        }

        // The same sound started twice at nearly the same time plays once.
        float now = Time.time;
        key = key ?? name;
        // The gap is measured on the planned start time, so a delayed and an immediate call of one
        // sound both play; a dropped repeat still reports true.
        if (LastStart.TryGetValue(key, out float last) && Mathf.Abs(now + delay - last) < MinGap)
            return true;
        LastStart[key] = now + delay;

        _runner.Play(clip, volume * _volume.Value, delay, offset, pitch);
        return true;
    }

    /// <summary>
    /// The clip by that name, or - if the name is a prefix shared by a set of
    /// them - one of the set, not the same one twice running. A set counts its
    /// own files: sentry_yes_1 ... sentry_yes_6 makes sentry_yes a set of six.
    /// </summary>
    private static AudioClip Pick(string name)
    {
        if (Clips.TryGetValue(name, out var clip)) return clip;
        if (!Groups.TryGetValue(name, out var set)) return null;

        int i = 0;
        if (set.Length > 1)
        {
            int last = LastPick.TryGetValue(name, out var prev) ? prev : -1;
            // With a previous pick, adding 1 to 1 + (n - 2) steps past it and wraps, so the same
            // clip never plays twice running.
            i = last < 0 ? UnityEngine.Random.Range(0, set.Length)
                         : (last + 1 + UnityEngine.Random.Range(0, set.Length - 1)) % set.Length;
        }
        LastPick[name] = i;
        return set[i];
    }

    /// <summary>
    /// Loads the sound files and plays them on a pool of 2D sources routed to
    /// the game's sound-effects group, starting delayed ones when they're due.
    /// </summary>
    private sealed class Runner : MonoBehaviour
    {
        private readonly AudioSource[] _voices = new AudioSource[Voices];
        private readonly float[] _busyUntil = new float[Voices];
        private readonly List<(string name, UnityWebRequest request)> _loading = new List<(string, UnityWebRequest)>();
        private readonly List<(float at, AudioClip clip, float volume, float offset, float pitch)> _pending = new List<(float, AudioClip, float, float, float)>();
        /// <summary>
        /// Stays null until SoundManager exists; voices play on the default output until then.
        /// </summary>
        private AudioMixerGroup _group;
        // "Take_1.ogg" is a pick from the set "Take".
        private static readonly Regex NumberedClip = new Regex(@"^(.+)_\d+$");

        private void Awake()
        {
            for (int i = 0; i < Voices; i++)
            {
                var source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                _voices[i] = source;
            }

            string folder = Path.Combine(Path.GetDirectoryName(typeof(Sfx).Assembly.Location) ?? "", "Sounds");
            if (!Directory.Exists(folder))
            {
                Plugin.ModLog.LogWarning("No Sounds folder next to the DLL: the stratagems keep the game's sounds.");
                return;
            }
            foreach (string path in Directory.GetFiles(folder, "*.ogg"))
            {
                // Loading is asynchronous; Play finds nothing until Update has collected the clip.
                var request = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
                request.SendWebRequest();
                // Names are lowercased, so lookups must use lowercase names.
                _loading.Add((Path.GetFileNameWithoutExtension(path).ToLowerInvariant(), request));
            }
        }

        private void Update()
        {
            // Walked backwards so RemoveAt does not skip entries.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                var due = _pending[i];
                // Due times use scaled time, so delayed sounds wait while the game is paused.
                if (Time.time < due.at) continue;
                _pending.RemoveAt(i);
                Start(due.clip, due.volume, due.offset, due.pitch);
            }

            if (_loading.Count == 0) return;

            for (int i = _loading.Count - 1; i >= 0; i--)
            {
                var (name, request) = _loading[i];
                if (!request.isDone) continue;
                _loading.RemoveAt(i);
                try
                {
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Plugin.ModLog.LogWarning($"Couldn't load sound {name}: {request.error}");
                        continue;
                    }
                    var clip = DownloadHandlerAudioClip.GetContent(request);
                    clip.name = "HD_" + name;
                    Clips[name] = clip;
                }
                catch (Exception ex)
                {
                    Plugin.ModLog.LogWarning($"Couldn't decode sound {name}: {ex.Message}");
                }
                finally
                {
                    request.Dispose();
                }
            }

            // Sets are built only once every load has finished, failed loads included.
            if (_loading.Count > 0) return;

            // Files numbered name_1, name_2 ... make up a set called name.
            Groups.Clear();
            foreach (var set in Clips.Keys
                  .Select(k => new { k, m = NumberedClip.Match(k) })
                  .Where(x => x.m.Success)
                  .GroupBy(x => x.m.Groups[1].Value))
            {
                // Ordinal sort puts name_10 before name_2, and a set's index follows that order.
                Groups[set.Key] = set.OrderBy(x => x.k, System.StringComparer.Ordinal)
                                     .Select(x => Clips[x.k]).ToArray();
            }

            Plugin.ModLog.LogInfo($"Loaded {Clips.Count} Helldivers 2 sounds.");
        }

        internal void Play(AudioClip clip, float volume, float delay, float offset, float pitch)
        {
            if (delay > 0f)
            {
                _pending.Add((Time.time + delay, clip, volume, offset, pitch));
                return;
            }
            Start(clip, volume, offset, pitch);
        }

        private void Start(AudioClip clip, float volume, float offset, float pitch)
        {
            if (clip == null) return;
            Route();

            // The first free voice, or else the one that frees up soonest.
            float now = Time.unscaledTime;
            int pick = 0;
            // Stops at the first voice free by now; if all are busy, the one that ends soonest is
            // cut off.
            for (int i = 1; i < Voices && _busyUntil[pick] > now; i++)
                if (_busyUntil[i] < _busyUntil[pick]) pick = i;

            var source = _voices[pick];
            source.Stop();
            source.clip = clip;
            source.volume = volume;
            source.pitch = pitch;
            // Kept just short of the end, as a time at or past the clip length is out of range.
            source.time = Mathf.Clamp(offset, 0f, Mathf.Max(0f, clip.length - 0.01f));
            source.Play();
            // Playing time at that pitch on the unscaled clock, matching the free check above.
            _busyUntil[pick] = now + (clip.length - offset) / pitch;

            // Keeps at most the newest 100 entries.
            if (Recent.Count >= 100) Recent.RemoveAt(0);
            Recent.Add($"{Time.time:F3} {clip.name} v{volume:F2} p{pitch:F2} o{offset:F2}");
        }

        /// <summary>Looks the mixer up once the game's own SoundManager is awake.</summary>
        private void Route()
        {
            if (_group != null) return;
            var sm = SoundManager.instance;
            if (sm == null || sm.sfxMixerGroup == null) return;
            _group = sm.sfxMixerGroup;
            foreach (var source in _voices) source.outputAudioMixerGroup = _group;
        }

        private void OnDestroy()
        {
            _pending.Clear();
            foreach (var (_, request) in _loading) request.Dispose();
            _loading.Clear();
            foreach (var clip in Clips.Values) if (clip != null) UnityEngine.Object.Destroy(clip);
            Clips.Clear();
            Groups.Clear();
        }
    }
}
