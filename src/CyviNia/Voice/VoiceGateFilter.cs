using Adrenak.UniVoice;
using Adrenak.UniVoice.Utils;
using System;
using UnityEngine;

namespace CyviNia.Voice
{
    /// <summary>
    /// Входной фильтр: решает, уходит ли кадр в сеть.
    ///
    /// Во всех режимах уровень кадра считается измерением, а не условием,
    /// поэтому полоска у микрофона шевелится и при нажатой клавише.
    /// </summary>
    public sealed class VoiceGateFilter : IAudioFilter
    {
        readonly Func<bool> canTransmit;
        readonly Func<VoiceActivationMode> mode;
        readonly Func<bool> talkHeld;

        SimpleVad vad;

        public VoiceGateFilter(Func<bool> canTransmit, Func<VoiceActivationMode> mode, Func<bool> talkHeld)
        {
            this.canTransmit = canTransmit;
            this.mode = mode;
            this.talkHeld = talkHeld;
        }

        /// <summary>Громкость, RMS. Нужна индикаторам.</summary>
        public float Level { get; private set; }
        public bool VoiceDetected { get; private set; }
        public bool IsTransmitting { get; private set; }

        /// <summary>
        /// 0 — осторожно (только громкая речь), 1 — чувствительно (любой шум).
        /// Перестраивает VAD с новыми порогами.
        /// </summary>
        public void SetSensitivity(float sensitivity)
        {
            // Sensitivity 0 needs 16 dB of SNR to open and 1 needs 3 dB; for example 0.5 gives 9.5
            // dB. Exit is half of the enter value but at least 1 dB, which gives hysteresis.
            float snrEnter = Mathf.Lerp(16f, 3f, sensitivity);

            vad = new SimpleVad(new SimpleVad.Config
            {
                SnrEnterDb = snrEnter,
                SnrExitDb = Mathf.Max(1f, snrEnter * 0.5f),
            });

            // Новый VAD начинает с тишины.
            VoiceDetected = false;
        }

        public AudioFrame Run(AudioFrame input)
        {
            float[] samples = Bytes.BytesToFloats(input.samples);
            // The level is measured in every mode and before gating, so the meter moves even while
            // closed.
            Level = VoiceLevel.Rms(samples);

            if (mode() == VoiceActivationMode.VoiceActivity)
            {
                // A default VAD is used when SetSensitivity has never run.
                vad ??= new SimpleVad(null);
                vad.Process(input.frequency, input.channelCount, samples, samples.Length);
                VoiceDetected = vad.IsSpeaking;
            }
            else
            {
                VoiceDetected = false;
            }

            bool shouldTransmit = mode() == VoiceActivationMode.PushToTalk ? talkHeld() : VoiceDetected;
            IsTransmitting = shouldTransmit && canTransmit();

            // A default frame has null samples; the encoder and client drop it, so nothing is
            // sent.
            return IsTransmitting ? input : default;
        }
    }
}
