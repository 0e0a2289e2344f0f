// Stand-in for the game engine's audio (AudioClip, AudioSource, the UnityEngine.Audio namespace; nothing is played); not the engine's code.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public AudioClip() { }
        public float length { get; set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = frequency > 0 ? lengthSamples / (float)frequency : 0f };
    }

    // Keeps its clip and volume; "playing" lasts the clip's length in unscaled time, and nothing is heard.
    public sealed class AudioSource : Behaviour
    {
        float _started = -1f;
        public AudioSource() { }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying => _started >= 0f && clip != null && (loop || Time.unscaledTime - _started < clip.length);
        public void Play() => _started = Time.unscaledTime;
        public void Stop() => _started = -1f;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
