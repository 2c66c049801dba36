/*
 * Turns player movement into footstep and landing sounds. Each frame Update measures horizontal
 * movement since the last frame and smooths it into a speed. It re-probes the surface on a timer,
 * tracks time in the air and chooses walk or run mode. It then adds the distance to a counter and
 * plays one step each time a step length is covered. If no FootstepParameters are active, Update
 * does nothing. OnEnable clears the position, so the first frame after enabling only records where
 * the player stands. Sounds go to SoundSystem.Instance.Player, using the current surface's clips
 * and a range multiplier from SoundRangeModifiers.
 */
using UnityEngine;

/// <summary>
/// Шаги игрока: отсчитывает пройденное расстояние, определяет поверхность под ногами
/// и проигрывает звуки шагов и приземления.
/// </summary>
[RequireComponent(typeof(PlayerController))]
[RequireComponent(typeof(SoundRangeModifiers))]
public class PlayerFootsteps : MonoBehaviour
{
    /// <summary>
    /// Rate for exponential smoothing. At 60 fps, dt ≈ 0.0167 and 1 − exp(−10 × 0.0167) ≈ 0.15, so
    /// the speed moves about 15% of the way toward the frame speed each frame, whatever the frame
    /// rate.
    /// </summary>
    private const float SpeedSmoothing = 10f;

    private PlayerController controller;
    private SoundRangeModifiers modifiers;

    private Vector3 lastPosition;
    private bool hasLastPosition;

    private float distanceSinceStep;
    private float smoothedSpeed;
    private float airTime;
    private float nextProbeTime;

    /// <summary>
    /// The gait from the previous grounded or airborne frame, compared with the current gait to
    /// detect a landing.
    /// </summary>
    private PlayerGait lastGait;

    public SurfaceType CurrentSurface { get; private set; }
    public FootstepMode Mode { get; private set; }
    public bool IsAirborne => lastGait == PlayerGait.Air;
    public float HorizontalSpeed => smoothedSpeed;

    /// <summary>Текущая дальность слышимости шагов, м.</summary>
    public float CurrentHearingRange
    {
        // Silence distance of the current mode's sound times the modifier multiplier; for example,
        // 20 m × 1.5 = 30 m. It returns 0 when no parameters or definition exist.
        get
        {
            var parameters = Parameters;
            var definition = parameters != null ? GetDefinition(parameters, Mode) : null;
            return definition != null
                ? definition.SilenceDistance * EvaluateMultiplier(definition, Mode)
                : 0f;
        }
    }

    private static SoundLibrary Library => SoundLibrary.Active;
    private static FootstepParameters Parameters => Library != null ? Library.Footsteps : null;

    private void Awake()
    {
        controller = GetComponent<PlayerController>();
        modifiers = GetComponent<SoundRangeModifiers>();
    }

    private void OnEnable()
    {
        hasLastPosition = false;
        distanceSinceStep = 0f;
        airTime = 0f;
    }

    private void Update()
    {
        var parameters = Parameters;
        if (parameters == null)
        {
            return;
        }

        Vector3 position = transform.position;

        // The first frame only stores the position, so spawning or re-enabling does not count the
        // jump from the old position as walking.
        if (!hasLastPosition)
        {
            lastPosition = position;
            hasLastPosition = true;
            ProbeSurface();
            return;
        }

        Vector3 delta = position - lastPosition;
        // Updated before the teleport check, so the frame after a teleport measures from the new
        // spot.
        lastPosition = position;
        // Only horizontal movement counts, so vertical travel from jumps or falls adds no step
        // distance.
        delta.y = 0f;
        float distance = delta.magnitude;

        if (distance > parameters.TeleportDistance)
        {
            // Телепорт: ни одного шага, отсчёт с нуля.
            distanceSinceStep = 0f;
            ProbeSurface();
            return;
        }

        // Сглаженная скорость — вводит задержку, но снимает дрожание на пороге бега.
        float frameDeltaTime = Time.deltaTime;
        // Guards against a zero deltaTime, which would otherwise divide by zero.
        float frameSpeed = frameDeltaTime > 0f ? distance / frameDeltaTime : 0f;
        smoothedSpeed = Mathf.Lerp(smoothedSpeed, frameSpeed, 1f - Mathf.Exp(-SpeedSmoothing * frameDeltaTime));

        if (Time.time >= nextProbeTime)
        {
            ProbeSurface();
        }

        PlayerGait gait = controller.Gait;

        if (gait == PlayerGait.Air)
        {
            // Шаги в воздухе не считаем — дистанция копится с нуля.
            airTime += frameDeltaTime;
            // The gait is stored before returning, so the next grounded frame sees Air as the
            // previous gait and handles the landing.
            lastGait = gait;
            return;
        }

        if (lastGait == PlayerGait.Air)
        {
            // Short hops below the minimum air time land silently, but they still reset the air
            // timer and step distance below.
            if (airTime >= parameters.MinAirTimeForLanding)
            {
                ProbeSurface();
                PlayFootstep(parameters, FootstepMode.Landing);
            }

            airTime = 0f;
            distanceSinceStep = 0f;
        }

        lastGait = gait;

        // Порог бега — в базовых единицах, до множителя скорости местности.
        float baseSpeed = smoothedSpeed / Mathf.Max(0.01f, controller.GroundSpeedMultiplier);
        // Run mode needs both the Run gait and enough base speed, so running that slows below the
        // threshold produces walk steps.
        bool isRunMode = gait == PlayerGait.Run && baseSpeed >= parameters.GetRunSpeedThreshold(controller.Parameters);
        Mode = isRunMode ? FootstepMode.Run : FootstepMode.Walk;

        distanceSinceStep += distance;
        float stepLength = isRunMode ? parameters.RunStepLength : parameters.WalkStepLength;

        if (distanceSinceStep >= stepLength)
        {
            // Остаток переносится в следующий шаг, а не обнуляется.
            distanceSinceStep = Mathf.Min(distanceSinceStep - stepLength, stepLength);
            PlayFootstep(parameters, Mode);
        }
    }

    private void ProbeSurface()
    {
        var parameters = Parameters;
        // Each probe schedules the next one; 0.1 s is used if the parameters have disappeared.
        nextProbeTime = Time.time + (parameters != null ? parameters.SurfaceProbeInterval : 0.1f);
        CurrentSurface = SurfaceProbe.Find(transform.position, transform, Library);
    }

    private void PlayFootstep(FootstepParameters parameters, FootstepMode mode)
    {
        var system = SoundSystem.Instance;
        SoundDefinition definition = GetDefinition(parameters, mode);

        // The step distance is already consumed before this returns, so a missing player or
        // definition silently skips that step.
        if (system == null || system.Player == null || definition == null)
        {
            return;
        }

        SurfaceType surface = CurrentSurface;
        var request = SoundRequest.At(definition, transform.position, EvaluateMultiplier(definition, mode));
        // Landing uses the surface's single landing clip and steps use its clip set; with no
        // surface, the request keeps what SoundRequest.At set and the volume scale stays 1.
        request.volumeScale = surface != null ? surface.VolumeMultiplier : 1f;

        if (surface != null)
        {
            if (mode == FootstepMode.Landing)
            {
                request.clip = surface.LandingClip;
            }
            else
            {
                request.clips = surface.FootstepClips;
            }
        }

        system.Player.Play(in request);
    }

    private float EvaluateMultiplier(SoundDefinition definition, FootstepMode mode)
    {
        // The context carries the definition, surface and mode, so modifiers can depend on all
        // three; a missing component means no change.
        return modifiers != null
            ? modifiers.Evaluate(new SoundContext(definition, CurrentSurface, mode))
            : 1f;
    }

    private static SoundDefinition GetDefinition(FootstepParameters parameters, FootstepMode mode)
    {
        // Any mode other than Run or Landing uses the walk sound.
        return mode switch
        {
            FootstepMode.Run => parameters.Run,
            FootstepMode.Landing => parameters.Landing,
            _ => parameters.Walk,
        };
    }
}
