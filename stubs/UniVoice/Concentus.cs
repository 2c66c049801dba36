// Stand-in for UniVoice's Concentus filters: real Opus encoding and decoding through the Concentus package.
using Adrenak.UniVoice.Utils;
using Concentus;
using Concentus.Enums;
using System;

namespace Adrenak.UniVoice.Filters
{
    public enum ConcentusFrequencies
    {
        Hz16000 = 16000,
    }

    // Converts float frames to the codec's rate and channels, buffers them and emits one 20 ms
    // Opus packet per run once enough is buffered; otherwise a frame with null samples.
    public class ConcentusEncodeFilter : IAudioFilter
    {
        readonly IOpusEncoder encoder;
        readonly int frequency, channelCount;
        readonly float[] pending;
        readonly byte[] packet = new byte[4000];
        int pendingCount;

        public ConcentusEncodeFilter(ConcentusFrequencies frequency, int channelCount, int complexity, int bitrate, int bufferLength)
        {
            this.frequency = (int)frequency;
            this.channelCount = channelCount;
            pending = new float[bufferLength];
            encoder = OpusCodecFactory.CreateEncoder(this.frequency, channelCount, OpusApplication.OPUS_APPLICATION_VOIP);
            encoder.Complexity = complexity;
            encoder.Bitrate = bitrate;
        }

        public AudioFrame Run(AudioFrame input)
        {
            float[] raw = Bytes.BytesToFloats(input.samples);
            float[] converted = Resampler.Convert(raw, raw.Length, input.frequency, input.channelCount, frequency, channelCount);

            // A full buffer drops its oldest samples.
            int overflow = Math.Max(0, pendingCount + converted.Length - pending.Length);
            if (overflow > 0) Drop(Math.Min(overflow, pendingCount));
            int take = Math.Min(converted.Length, pending.Length - pendingCount);
            Array.Copy(converted, converted.Length - take, pending, pendingCount, take);
            pendingCount += take;

            int frameSize = frequency / 50;
            if (pendingCount < frameSize * channelCount) return default;
            int length = encoder.Encode(pending.AsSpan(0, frameSize * channelCount), frameSize, packet, packet.Length);
            Drop(frameSize * channelCount);
            return new AudioFrame
            {
                timestamp = input.timestamp,
                frequency = frequency,
                channelCount = channelCount,
                samples = packet.AsSpan(0, length).ToArray(),
            };
        }

        void Drop(int count)
        {
            Array.Copy(pending, count, pending, 0, pendingCount - count);
            pendingCount -= count;
        }
    }

    // Decodes Opus packets to float frames; the decoder follows the packets' rate and channels.
    // A packet that does not decode gives a frame with null samples.
    public class ConcentusDecodeFilter : IAudioFilter
    {
        readonly float[] buffer;
        IOpusDecoder decoder;

        public ConcentusDecodeFilter(int bufferLength)
        {
            buffer = new float[bufferLength];
        }

        public AudioFrame Run(AudioFrame input)
        {
            try
            {
                if (decoder == null || decoder.SampleRate != input.frequency || decoder.NumChannels != input.channelCount)
                    decoder = OpusCodecFactory.CreateDecoder(input.frequency, input.channelCount);
                int frames = decoder.Decode(input.samples, buffer, buffer.Length / input.channelCount, false);
                return new AudioFrame
                {
                    timestamp = input.timestamp,
                    frequency = input.frequency,
                    channelCount = input.channelCount,
                    samples = Bytes.FloatsToBytes(buffer, frames * input.channelCount),
                };
            }
            catch (Exception e) when (e is OpusException || e is ArgumentException)
            {
                return default;
            }
        }
    }
}
