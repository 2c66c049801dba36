using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Способ появления звука на удалённых клиентах.
/// Выводимый — каждый клиент проигрывает его сам по синхронизированному состоянию.
/// Событие — звук рождается командой и передаётся по сети через <c>SoundEvents</c>.
/// </summary>
public enum SoundDelivery
{
    Derived,
    Event,
}

/// <summary>
/// Один тип звука — набор клипов, поведение по дистанции и способ появления на удалённых клиентах.
/// <list type="bullet">
/// <item><description>до <see cref="FullVolumeDistance"/> — полная громкость,</description></item>
/// <item><description>с <see cref="SilenceDistance"/> — тишина.</description></item>
/// </list>
/// </summary>
[CreateAssetMenu(fileName = "SoundDefinition", menuName = "Game/Sound Definition")]
public class SoundDefinition : ScriptableObject
{
    [Header("Клипы")]
    [Tooltip("Варианты клипа. Один и тот же вариант не играет два раза подряд.")]
    [SerializeField] private AudioClip[] clips = new AudioClip[0];

    [Header("Дистанции")]
    [Tooltip("До этой дистанции звук на полной громкости, м.")]
    [SerializeField] [Min(0f)] private float fullVolumeDistance = 2f;
    [Tooltip("С этой дистанции звук не слышен, м. Больше дистанции полной громкости.")]
    [SerializeField] [Min(0f)] private float silenceDistance = 20f;

    [Header("Громкость")]
    [Tooltip("Громкость, доля.")]
    [SerializeField] [Range(0f, 1f)] private float volume = 1f;
    [Tooltip("Случайное снижение громкости, доля.")]
    [SerializeField] [Range(0f, 1f)] private float volumeVariance = 0.1f;
    [Tooltip("Случайный разброс высоты тона, ± доля.")]
    [SerializeField] [Range(0f, 0.5f)] private float pitchVariance = 0.05f;

    [Tooltip("Группа микшера.")]
    [SerializeField] private AudioMixerGroup mixerGroup;

    [Header("Дальний вариант (необязательно)")]
    [Tooltip("Клипы дальнего варианта. Пусто — дальнего варианта нет.")]
    [SerializeField] private AudioClip[] farClips = new AudioClip[0];
    [Tooltip("С этой дистанции начинается плавный переход к дальнему варианту, м.")]
    [SerializeField] [Min(0f)] private float farStartDistance = 50f;
    [Tooltip("Длина перехода от ближнего варианта к дальнему, м.")]
    [SerializeField] [Min(0.1f)] private float farBlendWidth = 20f;

    [Header("Доставка")]
    [Tooltip("Выводимый — каждый клиент проигрывает сам по синхронизированному состоянию. "
             + "Событие — передаётся по сети через хост.")]
    [SerializeField] private SoundDelivery delivery = SoundDelivery.Derived;

    private AnimationCurve rolloffCurve;

    public AudioClip[] Clips => clips;
    public float FullVolumeDistance => fullVolumeDistance;
    public float SilenceDistance => silenceDistance;
    public float Volume => volume;
    public float VolumeVariance => volumeVariance;
    public float PitchVariance => pitchVariance;
    public AudioMixerGroup MixerGroup => mixerGroup;
    public AudioClip[] FarClips => farClips;
    public float FarStartDistance => farStartDistance;
    public float FarBlendWidth => farBlendWidth;
    public SoundDelivery Delivery => delivery;

    public bool HasFarVariant => farClips != null && farClips.Length > 0;

    /// <summary>
    /// Кривая затухания по нормализованной дистанции [0, 1] (доля от <see cref="SilenceDistance"/>):
    /// полная громкость до <see cref="FullVolumeDistance"/>, тишина в конце. Строится лениво и
    /// сбрасывается при правке ассета.
    /// </summary>
    public AnimationCurve RolloffCurve => rolloffCurve
        ?? (rolloffCurve = BuildRolloffCurve());

    public AnimationCurve BuildRolloffCurve()
    {
        // The hold point is the full-volume share of the silence distance: 2 m of 20 m gives a
        // flat segment to 0.1, then a fall to 0 at 1.
        float hold = silenceDistance > 0f
            ? Mathf.Clamp01(fullVolumeDistance / silenceDistance)
            : 0f;

        var curve = new AnimationCurve();
        curve.AddKey(new Keyframe(0f, 1f, 0f, 0f));
        // A hold of 0 or 1 would duplicate an end key, so the middle key is added only strictly
        // between them.
        if (hold > 0f && hold < 1f)
        {
            curve.AddKey(new Keyframe(hold, 1f, 0f, 0f));
        }
        curve.AddKey(new Keyframe(1f, 0f, 0f, 0f));
        return curve;
    }

    /// <summary>
    /// Громкость на дистанции с учётом множителя дальности: 1 до полной громкости,
    /// 0 с дистанции тишины, между ними — плавный спад.
    /// </summary>
    public float EvaluateVolume(float distance, float rangeMultiplier)
    {
        float full = fullVolumeDistance * rangeMultiplier;
        float silence = silenceDistance * rangeMultiplier;

        // Both distances scale with the multiplier: with 2 m and 20 m and a multiplier of 1.5,
        // sound is full to 3 m and silent from 30 m.
        if (distance <= full)
        {
            return 1f;
        }

        if (distance >= silence)
        {
            return 0f;
        }

        // SmoothStep gives an S-shaped fall; midway between full and silence the volume is 0.5.
        return 1f - Mathf.SmoothStep(0f, 1f, (distance - full) / (silence - full));
    }

    private void OnValidate()
    {
        // Keeping silence above full volume guarantees a positive divisor in EvaluateVolume.
        if (silenceDistance <= fullVolumeDistance)
        {
            Debug.LogWarning(
                $"[Sound] {name}: дистанция тишины ({silenceDistance}) должна быть больше дистанции полной громкости ({fullVolumeDistance}) — исправлено.",
                this);
            silenceDistance = fullVolumeDistance + 0.1f;
        }

        if (HasFarVariant && farStartDistance >= silenceDistance)
        {
            Debug.LogWarning(
                $"[Sound] {name}: переход к дальнему варианту ({farStartDistance} м) начинается "
                + $"не ближе дистанции тишины ({silenceDistance} м) — дальний вариант не будет слышен.",
                this);
        }

        // Clearing the cached curve makes the next RolloffCurve access rebuild it from the edited
        // distances.
        rolloffCurve = null;
    }
}
