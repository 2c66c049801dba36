using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Дорожка с секундомером: время от стартовых ворот до финишных для локального игрока.
/// Прогон считается бегом, если доля времени в состоянии Run за круг больше 50%
/// (тот же PlayerMovementState, что движет анимацию); итоги — разные имена метрик.
/// Статика — итоги сессии; секундомер дороги один на сцену (только локальный игрок).
/// </summary>
public class MetricsTrack : MonoBehaviour
{
    public const int MaxResults = 5;

    [Tooltip("Расстояние между стартом и финишем, м.")]
    [SerializeField, Min(1f)] private float length = 90f;

    /// <summary>
    /// Static, so results from every track in the scene share one list and outlive this component.
    /// </summary>
    private static readonly List<Result> results = new List<Result>();
    private PlayerController runner;
    private float startTime;
    private float runningTime;
    private float sampledTime;

    public static IReadOnlyList<Result> Results => results;
    public static MetricsTrack Active { get; private set; }

    public float Length => length;
    public float Elapsed => runner != null ? Time.time - startTime : 0f;

    /// <summary>
    /// Disabling mid-lap drops the lap without recording a result and clears Active so nothing
    /// keeps reading this track.
    /// </summary>
    private void OnDisable()
    {
        if (Active == this) Active = null;
        runner = null;
    }

    private void FixedUpdate()
    {
        if (runner == null) return;
        // Sampled in FixedUpdate so both counters grow by the same fixed step and their ratio does
        // not depend on frame rate.
        if (runner.MovementState == PlayerMovementState.Run) runningTime += Time.fixedDeltaTime;
        sampledTime += Time.fixedDeltaTime;
    }

    /// <summary>Вызывается MetricsTrackGate; other — коллайдер, вошедший в ворота.</summary>
    public void OnGateEntered(MetricsTrackGate.Kind kind, Collider other)
    {
        var player = other.GetComponentInParent<PlayerController>();
        if (player == null || !player.isLocalPlayer) return;

        if (kind == MetricsTrackGate.Kind.Start)
        {
            // Старт — пересечение вперёд, не встречным (и не боком: скорость вдоль трассы положительна).
            if (player.Body == null || Vector3.Dot(player.Body.linearVelocity, transform.forward) <= 0f) return;
            runner = player;
            startTime = Time.time;
            runningTime = 0f;
            sampledTime = 0f;
            Active = this;
            Debug.Log(System.FormattableString.Invariant($"[Metrics] Дорожка {length:0} м: старт."));
        }
        else
        {
            // Only the player that passed the start gate can finish; a finish hit with no lap in
            // progress is ignored.
            if (runner != player) return;
            // Walk/run is decided by the share of fixed ticks spent in Run, e.g. 3 s of Run out of
            // 5 s sampled is 0.6, so the lap counts as running; a lap with no sampled ticks counts
            // as walking.
            var running = sampledTime > 0f && runningTime / sampledTime > 0.5f;
            var result = new Result(Time.time - startTime, length, running);
            // Results are newest first and capped at MaxResults: the sixth lap pushes the oldest
            // off the end.
            results.Insert(0, result);
            if (results.Count > MaxResults) results.RemoveAt(results.Count - 1);
            runner = null;
            if (Active == this) Active = null;
            Debug.Log(System.FormattableString.Invariant($"[Metrics] Дорожка {length:0} м: {result.Time:0.00} с, {result.AverageSpeed:0.00} м/с ({result.MetricName})."));
        }
    }

    public readonly struct Result
    {
        public readonly float Time;
        public readonly float Distance;
        public readonly bool Running;

        public Result(float time, float distance, bool running)
        {
            Time = time;
            Distance = distance;
            Running = running;
        }

        /// <summary>
        /// Guards a zero time; e.g. 90 m in 12 s gives 7.5 m/s.
        /// </summary>
        public float AverageSpeed => Time > 0f ? Distance / Time : 0f;
        public string MetricName => Running ? "track_run" : "track_walk";
    }
}
