// Stand-in for UniMic's Mic and Mic.Device: no sound hardware; the device plays the WAV file named by
// MIC_WAV (looped) or silence, in frames paced by the player loop. MIC_NONE (non-empty) means no device.
using Adrenak.UniVoice.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Adrenak.UniMic
{
    public static class Mic
    {
        public static IReadOnlyList<Device> AvailableDevices { get; } =
            string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MIC_NONE"))
                ? new[] { new Device("Stand-in Microphone") }
                : Array.Empty<Device>();

        public class Device
        {
            const int MaxBurstFrames = 5;

            float[] source;
            int sourcePosition;
            double owedSamples;
            bool recording;

            internal Device(string name)
            {
                Name = name;
            }

            public string Name { get; }
            public int SamplingFrequency => 48000;
            public int FrameDurationMS { get; private set; }

            // Mono float samples of one frame at SamplingFrequency: (frequency, channelCount, samples).
            public event Action<int, int, float[]> OnFrameCollected;

            public void StartRecording(int frameDurationMs)
            {
                StopRecording();
                FrameDurationMS = frameDurationMs;
                // The source is loaded once per device and kept across restarts, and
                // sourcePosition is not reset, so playback carries on where it stopped.
                source ??= LoadSource(SamplingFrequency);
                owedSamples = 0;
                recording = true;
                PlayerLoop.EarlyUpdate += Tick;
            }

            public void StopRecording()
            {
                if (!recording) return;
                recording = false;
                PlayerLoop.EarlyUpdate -= Tick;
            }

            void Tick()
            {
                int frameLength = SamplingFrequency * FrameDurationMS / 1000;
                if (frameLength <= 0) return;
                // Owed time is capped at five frames: at 48000 Hz and 20 ms a frame is 960
                // samples, so after a one-second stall only 4800 samples (five frames) come out
                // and the rest is dropped.
                owedSamples = Math.Min(owedSamples + Time.unscaledDeltaTime * SamplingFrequency, frameLength * MaxBurstFrames);
                while (owedSamples >= frameLength)
                {
                    owedSamples -= frameLength;
                    float[] frame = new float[frameLength];
                    // An empty source leaves the frame all zero, which is the silence.
                    for (int i = 0; i < frameLength && source.Length > 0; i++)
                    {
                        frame[i] = source[sourcePosition];
                        sourcePosition = (sourcePosition + 1) % source.Length;
                    }
                    OnFrameCollected?.Invoke(SamplingFrequency, 1, frame);
                }
            }

            static float[] LoadSource(int frequency)
            {
                string path = Environment.GetEnvironmentVariable("MIC_WAV");
                if (string.IsNullOrEmpty(path)) return Array.Empty<float>();
                try
                {
                    return ReadWav(path, frequency);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException)
                {
                    Debug.LogWarning($"[Mic] MIC_WAV '{path}' unreadable ({e.Message}); recording silence.");
                    return Array.Empty<float>();
                }
            }

            // 16-bit PCM WAV, any rate and channel count, as mono at the given frequency.
            static float[] ReadWav(string path, int frequency)
            {
                using BinaryReader reader = new BinaryReader(File.OpenRead(path));
                string riff = Id(reader);
                reader.ReadInt32();
                if (riff != "RIFF" || Id(reader) != "WAVE")
                    throw new InvalidDataException("not a WAV file");
                int format = 0, channels = 0, rate = 0, bits = 0;
                while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
                {
                    string id = Id(reader);
                    int size = reader.ReadInt32();
                    if (id == "data")
                    {
                        if ((format != 1 && format != 0xFFFE) || bits != 16 || channels <= 0 || rate <= 0)
                            throw new InvalidDataException("not 16-bit PCM");
                        long left = reader.BaseStream.Length - reader.BaseStream.Position;
                        byte[] data = reader.ReadBytes((int)Math.Min((uint)size, left));
                        float[] samples = new float[data.Length / 2 / channels * channels];
                        for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
                        return Resampler.Convert(samples, samples.Length, rate, channels, frequency, 1);
                    }
                    // Chunks are padded to an even length, so an odd size skips one more byte.
                    byte[] chunk = reader.ReadBytes(size + (size & 1));
                    if (id == "fmt " && chunk.Length >= 16)
                    {
                        format = BitConverter.ToUInt16(chunk, 0);
                        channels = BitConverter.ToUInt16(chunk, 2);
                        rate = BitConverter.ToInt32(chunk, 4);
                        bits = BitConverter.ToUInt16(chunk, 14);
                    }
                }
                throw new InvalidDataException("no data chunk");
            }

            static string Id(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));
        }
    }
}
