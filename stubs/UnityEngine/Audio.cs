// Stand-in for the game engine's audio (AudioClip, AudioSource, AudioListener, UnityEngine.Audio mixers; state kept, nothing played); not the engine's code.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        AudioClip() { }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;
    }

    // Keeps what it is told; "playing" lasts the clip's length in unscaled time, and nothing is heard.
    public sealed class AudioSource : Behaviour
    {
        float _started = -1f;
        public AudioSource() { }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float time { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool ignoreListenerPause { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => _started >= 0f && clip != null && (loop || Time.unscaledTime - _started < clip.length / MathF.Max(MathF.Abs(pitch), 1e-3f));
        public void Play() { _started = Time.unscaledTime; time = 0f; }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() => _started = -1f;
        public void Pause() => _started = -1f;
        public void UnPause() => _started = Time.unscaledTime;
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public AudioListener() { }
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly System.Collections.Generic.Dictionary<string, float> _values = new System.Collections.Generic.Dictionary<string, float>();
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool SetFloat(string name, float value) { _values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _values.TryGetValue(name, out value);
        public bool ClearFloat(string name) => _values.Remove(name);
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => new AudioMixerGroup[0];
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        readonly System.Collections.Generic.List<Sprite> _sprites = new System.Collections.Generic.List<Sprite>();
        public int spriteCount => _sprites.Count;
        public Sprite GetSprite(string name) => _sprites.Find(s => s != null && s.name == name);
        public int GetSprites(Sprite[] sprites) { int n = Math.Min(sprites.Length, _sprites.Count); _sprites.CopyTo(0, sprites, 0, n); return n; }
        public bool CanBindTo(Sprite sprite) => _sprites.Contains(sprite);
    }
}

namespace UnityEngine.Tilemaps
{
    public sealed class TilemapRenderer : Renderer
    {
        public TilemapRenderer() { }
        public enum Mode { Chunk, Individual }
        public Mode mode { get; set; }
    }
}
