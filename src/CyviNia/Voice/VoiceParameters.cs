/*
 * Asset with the proximity-voice distances and the Opus bitrate. ApplyTo turns the two hearing
 * distances into a fully 3D AudioSource with a custom rolloff curve, and EvaluateVolume computes
 * the matching volume for a given distance. OnValidate keeps the editor values ordered as
 * full-volume ≤ silence ≤ forward.
 */
using UnityEngine;

namespace CyviNia.Voice
{
    /// <summary>
    /// Общие параметры голоса: дистанции слышимости и битрейт кодирования.
    ///
    /// Аудиоисточнику сообщаются дистанции слышимости.
    /// </summary>
    [CreateAssetMenu(fileName = "VoiceParameters", menuName = "Game/Voice Parameters")]
    public class VoiceParameters : ScriptableObject
    {
        [Header("Дистанции")]

        [Tooltip("До этой дистанции голос звучит на полную громкость, м.")]
        [SerializeField, Min(0f)] float fullVolumeDistance = 10f;

        [Tooltip("На этой дистанции голос затухает до нуля, м.")]
        [SerializeField, Min(0f)] float silenceDistance = 38f;

        [Tooltip("Хост пересылает голос только игрокам не дальше этой дистанции от говорящего, м. Не меньше дистанции тишины.")]
        [SerializeField, Min(0f)] float forwardDistance = 40f;

        [Header("Кодирование")]

        [Tooltip("Битрейт Opus, бит/с.")]
        [SerializeField, Range(16000, 256000)] int opusBitrate = 64000;

        public float FullVolumeDistance => fullVolumeDistance;
        public float SilenceDistance => silenceDistance;
        public float ForwardDistance => forwardDistance;
        public int OpusBitrate => opusBitrate;

        public ulong ComputeHash()
        {
            return ParametersHash.Compute(this);
        }

        // ---------------------------------------------------------------------
        // Звучание
        // ---------------------------------------------------------------------

        /// <summary>
        /// Кривая затухания от полной громкости до тишины.
        ///
        /// Идёт на полную до конца первого участка, падает до нуля к концу второго
        /// и дальше не выходит.
        /// </summary>
        public AnimationCurve BuildRolloffCurve()
        {
            // Unity scales custom rolloff curves to maxDistance, which ApplyTo sets to
            // silenceDistance. So 10/38 ≈ 0.263 keeps full volume up to 10 m. A zero silence
            // distance gives fraction 0.
            float fraction = silenceDistance > 0f
                ? Mathf.Clamp01(fullVolumeDistance / silenceDistance)
                : 0f;

            AnimationCurve curve = new AnimationCurve();
            curve.AddKey(new Keyframe(0f, 1f, 0f, 0f));

            // Промежуточный ключ добавляется, только если он не совпадает с крайними.
            if (fraction > 0f && fraction < 1f)
            {
                curve.AddKey(new Keyframe(fraction, 1f, 0f, 0f));
            }

            // Flat tangents on every key give an eased drop between the middle key and this one,
            // not a straight line.
            curve.AddKey(new Keyframe(1f, 0f, 0f, 0f));
            return curve;
        }

        /// <summary>
        /// Громкость на дистанции: полная до первого порога, плавно спадает
        /// до нуля ко второму.
        /// </summary>
        public float EvaluateVolume(float distance)
        {
            if (distance <= fullVolumeDistance) return 1f;
            if (distance >= silenceDistance) return 0f;

            // Earlier returns ensure full < distance < silence, so the divisor is positive. With
            // 10 and 38, 24 m gives t = 0.5 and volume 0.5; 17 m gives t = 0.25, smoothstep 0.156,
            // volume ≈ 0.844.
            float t = (distance - fullVolumeDistance) / (silenceDistance - fullVolumeDistance);
            return 1f - Mathf.SmoothStep(0f, 1f, t);
        }

        public void ApplyTo(AudioSource source)
        {
            // Fully 3D with no Doppler, so moving speakers keep their pitch. Spread 0 makes the
            // voice come from a single point.
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.spread = 0f;
            source.rolloffMode = AudioRolloffMode.Custom;
            // The lower bounds keep maxDistance above minDistance even when both distances are
            // zero.
            source.minDistance = Mathf.Max(0.01f, fullVolumeDistance);
            source.maxDistance = Mathf.Max(source.minDistance + 0.01f, silenceDistance);
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, BuildRolloffCurve());
        }

        void OnValidate()
        {
            // Silence is corrected first and forward is then compared to the corrected value: full
            // 10, silence 5, forward 8 become 10, 10, 10.
            if (silenceDistance < fullVolumeDistance)
            {
                Debug.LogWarning($"[Voice] {name}: дистанция тишины ({silenceDistance}) меньше дистанции полной громкости ({fullVolumeDistance}) — исправлено.", this);
                silenceDistance = fullVolumeDistance;
            }

            if (forwardDistance < silenceDistance)
            {
                Debug.LogWarning($"[Voice] {name}: дистанция пересылки ({forwardDistance}) меньше дистанции тишины ({silenceDistance}) — исправлено.", this);
                forwardDistance = silenceDistance;
            }
        }
    }
}
