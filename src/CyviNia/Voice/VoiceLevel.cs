using System;
using UnityEngine;

namespace CyviNia.Voice
{
    /// <summary>
    /// Громкость в RMS: среднее по кадру и по каналам одинаково, чтобы один и тот же
    /// порог срабатывал независимо от того, читается кадр по одному или по обоим каналам.
    /// </summary>
    public static class VoiceLevel
    {
        /// <summary>
        /// -60 dB is the floor; it also stands in for log(0).
        /// </summary>
        const float FloorDb = -60f;

        public static float Rms(float[] samples)
        {
            if (samples == null || samples.Length == 0) return 0f;

            double sum = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                // Accumulated as a double so long frames do not lose precision.
                sum += samples[i] * samples[i];
            }

            return (float)Math.Sqrt(sum / samples.Length);
        }

        public static float ToDb(float rms)
        {
            return rms > 0f ? Mathf.Max(FloorDb, 20f * Mathf.Log10(rms)) : FloorDb;
        }

        /// <summary>От порога тишины до громкого голоса, 0..1.</summary>
        public static float ToNormalized(float rms)
        {
            // Maps -60..0 dB onto 0..1; for example an RMS of 0.1 is -20 dB, which gives about
            // 0.67.
            return Mathf.InverseLerp(FloorDb, 0f, ToDb(rms));
        }
    }
}
