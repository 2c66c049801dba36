// Stand-in for UniVoice's utilities: float/byte conversion, a simple voice activity detector, resampling.
using System;

namespace Adrenak.UniVoice.Utils
{
    public static class Bytes
    {
        public static float[] BytesToFloats(byte[] bytes)
        {
            if (bytes == null) return Array.Empty<float>();
            float[] floats = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, floats, 0, floats.Length * 4);
            return floats;
        }

        public static byte[] FloatsToBytes(float[] floats, int count)
        {
            byte[] bytes = new byte[count * 4];
            Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }

    // Energy VAD: the noise floor falls fast to quiet frames and rises slowly; speech opens at
    // SnrEnterDb above the floor and closes below SnrExitDb.
    public class SimpleVad
    {
        public class Config
        {
            public float SnrEnterDb = 10f;
            public float SnrExitDb = 5f;
        }

        const float FloorRiseDbPerSecond = 1f;
        const float FloorFallPerSecond = 10f;
        const float SilenceDb = -100f;

        readonly Config config;
        float floorDb = float.NaN;

        public SimpleVad(Config config)
        {
            this.config = config ?? new Config();
        }

        public bool IsSpeaking { get; private set; }

        public void Process(int frequency, int channelCount, float[] samples, int length)
        {
            if (length <= 0 || frequency <= 0 || channelCount <= 0) return;
            double sum = 0;
            for (int i = 0; i < length; i++) sum += samples[i] * samples[i];
            float levelDb = Math.Max(SilenceDb, (float)(10 * Math.Log10(sum / length + 1e-12)));
            float seconds = (float)length / (channelCount * frequency);

            if (float.IsNaN(floorDb)) floorDb = levelDb;
            else if (levelDb < floorDb) floorDb += (levelDb - floorDb) * Math.Min(1f, FloorFallPerSecond * seconds);
            else floorDb = Math.Min(levelDb, floorDb + FloorRiseDbPerSecond * seconds);

            float snr = levelDb - floorDb;
            // With the defaults, a level 12 dB above the floor starts speech, while 7 dB keeps it
            // going but would not start it.
            IsSpeaking = IsSpeaking ? snr >= config.SnrExitDb : snr >= config.SnrEnterDb;
        }
    }

    internal static class Resampler
    {
        // Linear resampling of interleaved samples; channels are kept when counts match, else mixed.
        public static float[] Convert(float[] input, int inputCount, int inFrequency, int inChannels, int outFrequency, int outChannels)
        {
            int inFrames = inputCount / inChannels;
            // The output length truncates: 1000 frames from 44100 Hz to 16000 Hz give 362 frames.
            int outFrames = (int)((long)inFrames * outFrequency / inFrequency);
            float[] output = new float[outFrames * outChannels];
            double step = (double)inFrequency / outFrequency;
            for (int i = 0; i < outFrames; i++)
            {
                double pos = i * step;
                int a = Math.Min((int)pos, inFrames - 1), b = Math.Min(a + 1, inFrames - 1);
                float t = (float)(pos - a);
                for (int c = 0; c < outChannels; c++)
                    output[i * outChannels + c] = Sample(input, a, c, inChannels, outChannels) * (1 - t)
                        + Sample(input, b, c, inChannels, outChannels) * t;
            }
            return output;
        }

        static float Sample(float[] input, int frame, int channel, int inChannels, int outChannels)
        {
            // When the channel counts differ, each output channel gets the average of all input
            // channels, so mono to stereo copies the sample to both sides.
            if (inChannels == outChannels) return input[frame * inChannels + channel];
            float sum = 0;
            for (int c = 0; c < inChannels; c++) sum += input[frame * inChannels + c];
            return sum / inChannels;
        }
    }
}
