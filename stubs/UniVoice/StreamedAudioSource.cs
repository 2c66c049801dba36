// Stand-in for UniMic's StreamedAudioSource: queues streamed samples into a looping clip on its AudioSource.
using UnityEngine;

namespace Adrenak.UniMic
{
    public class StreamedAudioSource : MonoBehaviour
    {
        const int BufferSeconds = 2;

        AudioSource source;
        int frequency, channelCount, writePosition;
        float playedUntil;

        public void Feed(int frequency, int channelCount, float[] samples)
        {
            if (frequency <= 0 || channelCount <= 0 || samples.Length == 0) return;
            if (source == null) source = GetComponent<AudioSource>();
            if (source == null) source = gameObject.AddComponent<AudioSource>();

            if (source.clip == null || frequency != this.frequency || channelCount != this.channelCount)
            {
                this.frequency = frequency;
                this.channelCount = channelCount;
                source.Stop();
                source.clip = AudioClip.Create("StreamedAudio", frequency * BufferSeconds, channelCount, frequency, false);
                source.loop = true;
            }

            // Playback restarts at the clip's start whenever the queue had run dry.
            float now = Time.unscaledTime;
            if (!source.isPlaying || now > playedUntil)
            {
                source.Stop();
                writePosition = 0;
                playedUntil = now;
                source.Play();
            }

            // The clip wraps writes past its end to its start.
            int frames = samples.Length / channelCount;
            source.clip.SetData(samples, writePosition);
            writePosition = (writePosition + frames) % (frequency * BufferSeconds);
            playedUntil += (float)frames / frequency;
        }

        void Update()
        {
            if (source != null && source.isPlaying && Time.unscaledTime > playedUntil) source.Stop();
        }
    }
}
