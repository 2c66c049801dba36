// Stand-in for UniVoice's UniMicInput: turns a Mic.Device's frames into audio frames of float bytes.
using Adrenak.UniMic;
using Adrenak.UniVoice.Utils;
using System;
using UnityEngine;

namespace Adrenak.UniVoice.Inputs
{
    public class UniMicInput : IAudioInput
    {
        Mic.Device device;

        public UniMicInput(Mic.Device device)
        {
            Device = device;
        }

        public event Action<AudioFrame> OnFrameReady;

        public Mic.Device Device
        {
            get => device;
            set
            {
                if (device != null) device.OnFrameCollected -= OnFrame;
                device = value;
                if (device != null) device.OnFrameCollected += OnFrame;
            }
        }

        void OnFrame(int frequency, int channelCount, float[] samples)
        {
            // The timestamp is milliseconds of real time since startup at the moment the device
            // raises the frame.
            OnFrameReady?.Invoke(new AudioFrame
            {
                timestamp = (long)(Time.realtimeSinceStartupAsDouble * 1000),
                frequency = frequency,
                channelCount = channelCount,
                samples = Bytes.FloatsToBytes(samples, samples.Length),
            });
        }
    }
}
