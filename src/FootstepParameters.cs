/*
 * Holds the footstep tuning as an asset. It covers step lengths for walking and running, the speed
 * that separates the two gaits, range multipliers, the minimum air time for a landing sound, the
 * teleport cutoff, the surface probe interval and the walk, run and landing sound definitions.
 * PlayerFootsteps reads it through the active SoundLibrary each frame. Every setting is exposed
 * through a read-only property. Only the run threshold is computed, and that value can depend on
 * the player's speeds.
 */
using UnityEngine;

/// <summary>Глобальные параметры шагов: какие звуки, с каким шагом, как меняется дальность.</summary>
[CreateAssetMenu(fileName = "FootstepParameters", menuName = "Game/Footstep Parameters")]
public class FootstepParameters : ScriptableObject
{
    [Header("Шаг")]
    [Tooltip("Длина шага при ходьбе, м.")]
    [SerializeField] [Min(0.1f)] private float walkStepLength = 0.75f;
    [Tooltip("Длина шага при беге, м.")]
    [SerializeField] [Min(0.1f)] private float runStepLength = 1.2f;

    /// <summary>
    /// When this is on and GetRunSpeedThreshold gets a non-null PlayerParameters, runSpeedThreshold
    /// below is ignored.
    /// </summary>
    [Tooltip("Порог скорости бега — середина между ходьбой и бегом из PlayerParameters.")]
    [SerializeField] private bool autoRunSpeedThreshold = true;
    [Tooltip("Порог скорости, выше которого шаги считаются бегом (без учёта множителей местности), м/с. Используется, если автопорог выключен.")]
    [SerializeField] [Min(0f)] private float runSpeedThreshold = 4.75f;

    [Header("Модификатор режима движения")]
    [Tooltip("Множитель дальности шагов при ходьбе, множитель.")]
    [SerializeField] [Min(0f)] private float walkRangeMultiplier = 1f;
    [Tooltip("Множитель дальности шагов при беге, множитель.")]
    [SerializeField] [Min(0f)] private float runRangeMultiplier = 1f;

    [Header("Приземление")]
    [Tooltip("Минимальное время в воздухе, после которого звучит приземление, с.")]
    [SerializeField] [Min(0f)] private float minAirTimeForLanding = 0.3f;

    [Header("Служебное")]
    [Tooltip("Перемещение за кадр больше этого считается телепортом — шаги не звучат, м.")]
    [SerializeField] [Min(0.5f)] private float teleportDistance = 3f;
    [Tooltip("Как часто определяется поверхность под ногами, с.")]
    [SerializeField] [Min(0.02f)] private float surfaceProbeInterval = 0.1f;

    public SoundDefinition Walk => walk;
    public SoundDefinition Run => run;
    public SoundDefinition Landing => landing;

    public float WalkStepLength => walkStepLength;
    public float RunStepLength => runStepLength;

    public float WalkRangeMultiplier => walkRangeMultiplier;
    public float RunRangeMultiplier => runRangeMultiplier;

    public float MinAirTimeForLanding => minAirTimeForLanding;
    public float TeleportDistance => teleportDistance;
    public float SurfaceProbeInterval => surfaceProbeInterval;

    /// <summary>
    /// Returns the midpoint of the two player speeds, so walk 3 and run 6.5 give (3 + 6.5) × 0.5 =
    /// 4.75 m/s. With auto mode off or null parameters it returns the fixed field.
    /// </summary>
    public float GetRunSpeedThreshold(PlayerParameters parameters)
    {
        if (autoRunSpeedThreshold && parameters != null)
        {
            return (parameters.WalkSpeed + parameters.RunSpeed) * 0.5f;
        }

        return runSpeedThreshold;
    }

    /// <summary>
    /// Any of these may be left empty; PlayerFootsteps then plays nothing for that mode and reports
    /// a hearing range of 0.
    /// </summary>
    [Header("Звуки")]
    [Tooltip("Шаг при ходьбе (выводимый).")]
    [SerializeField] private SoundDefinition walk;
    [Tooltip("Шаг при беге (выводимый).")]
    [SerializeField] private SoundDefinition run;
    [Tooltip("Приземление (выводимый).")]
    [SerializeField] private SoundDefinition landing;

    /// <summary>Канонический текст для хэша: правка любого поля меняет <see cref="ParametersHash"/>.</summary>
    public string BuildCanonicalString() => ParametersHash.BuildCanonicalString(this);
}
