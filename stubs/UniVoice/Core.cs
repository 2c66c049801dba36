// Stand-in for UniVoice's core types: the audio frame, the input/output/filter/client interfaces, voice settings.
using System;

namespace Adrenak.UniVoice
{
    // Samples travel as bytes: raw float PCM from the microphone, Opus packets after encoding.
    public struct AudioFrame
    {
        public long timestamp;
        public int frequency;
        public int channelCount;
        public byte[] samples;
    }

    public class VoiceSettings
    {
    }

    public interface IAudioInput
    {
        event Action<AudioFrame> OnFrameReady;
    }

    public interface IAudioOutput
    {
        void Feed(AudioFrame frame);
    }

    public interface IAudioFilter
    {
        AudioFrame Run(AudioFrame input);
    }

    public interface IAudioClient<T>
    {
        event Action<T> OnPeerJoined;
        event Action<T> OnPeerLeft;
        event Action<T, AudioFrame> OnReceivedPeerAudioFrame;
        void SendAudioFrame(AudioFrame frame);
    }
}
