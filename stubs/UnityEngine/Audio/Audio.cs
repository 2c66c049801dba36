// Stand-in for Unity's audio (AudioClip, AudioSource, AudioListener, mixer holders): nothing is heard;
// with AUDIO_LOG set each sound started is printed.
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum AudioRolloffMode { Custom }

    public enum AudioSourceCurveType { CustomRolloff }

    // A placeholder asset: a name and a length in seconds ("duration" in its Resources JSON).
    public sealed class AudioClip : Object
    {
        [SerializeField] private float duration = 1f;

        public float length => duration;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, duration = (float)lengthSamples / frequency };

        // Nothing is heard, so the samples are not kept.
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    public class AudioListener : Behaviour
    {
    }

    public class AudioSource : Behaviour
    {
        bool playing;
        float startedAt;

        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }

        // True for the clip's length divided by pitch after Play (until Stop when looping).
        public bool isPlaying => playing && clip != null && (loop || Time.time - startedAt < clip.length / Math.Max(Math.Abs(pitch), 0.01f));

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }

        public void Play()
        {
            playing = true;
            startedAt = Time.time;
            Log(clip, volume);
        }

        public void Stop() => playing = false;

        void Log(AudioClip played, float v)
        {
            if (played == null || Environment.GetEnvironmentVariable("AUDIO_LOG") == null) return;
            Vector3 p = transform.position;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Audio] {0} at ({1:0.##}, {2:0.##}, {3:0.##}) volume {4:0.##} pitch {5:0.##}",
                played.name, p.x, p.y, p.z, v, pitch));
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
    }

    public class AudioMixerGroup : Object
    {
    }
}
