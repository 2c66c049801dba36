/*
 * Draws an on-screen debug overlay and measures the local player's movement and energy metrics.
 * Update samples frame time into a ring buffer and handles hotkeys: toggling the panel, saving and
 * loading snapshots through GameNetworkManager, and marking a problem in the game log. FixedUpdate
 * follows NetworkClient.localPlayer, derives speeds from the body's position between physics
 * steps, and passes them to the jump, steady-speed and energy trackers, which fill nullable metric
 * fields. OnGUI reads those fields and several other subsystems each pass, and its buttons send
 * values to MetricsLog. The shared status string is written by hotkeys and buttons and shown at
 * the bottom of the panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using CyviNia.Voice;

/// <summary>
/// Отладочная панель с игровыми метриками. Включается клавишей
/// (по умолчанию F3). Показывает FPS, скорости
/// движения, пинг, гемы, голос, звуки и снимки; метрики уходят в CSV
/// (<see cref="MetricsLog"/>).
/// </summary>
/// <remarks>
/// Значения, которые можно записать:
/// — <c>walk_speed</c>, <c>run_speed</c> — горизонтальная скорость на ровной
///   поверхности; появляются после полсекунды установившейся скорости;
/// — <c>jump_apex</c> — подъём центра верхней точкой прыжка с земли;
/// — <c>stamina_drain</c> — время полного расхода энергии при беге;
/// — <c>stamina_regen</c> — время полного восстановления энергии.
/// Время расхода и восстановления считается, лишь когда событие длится
/// не меньше секунды.
/// FPS считается по медиане последних кадров, а не по <c>Time.deltaTime</c>
/// одного кадра.
/// Метрику можно писать кнопкой справа от значения после того, как оно
/// появилось.
/// </remarks>
[DefaultExecutionOrder(1000)]
public class DebugPanel : MonoBehaviour
{
    /// <summary>Допуск горизонтальной скорости для установившегося движения.</summary>
    private const float SteadySpeedTolerance = 0.02f;
    /// <summary>Сколько секунд скорость должна слабо меняться перед записью.</summary>
    private const float SteadySpeedTime = 0.5f;

    /// <summary>
    /// Сколько секунд событие расхода или восстановления должно длиться,
    /// прежде чем по нему считается время.
    /// </summary>
    private const float MinEnergySegment = 1f;

    /// <summary>Ширина панели.</summary>
    private const float PanelWidth = 380f;

    /// <summary>Число кадров, по которым считается медиана времени кадра.</summary>
    private const int FrameSampleCount = 120;

    /// <summary>
    /// Лимиты частоты кадров, выбираемые кнопками; -1 — без ограничения
    /// (vSync при этом выключается).
    /// </summary>
    private static readonly int[] FrameRateCaps = { 30, 60, 144, -1 };
    /// <summary>Клавиша, включающая и выключающая панель.</summary>
    [SerializeField]
    private Key toggleKey = Key.F3;
    /// <summary>Клавиша сохранения текущего снимка состояния в файл.</summary>
    [SerializeField]
    private Key saveSnapshotKey = Key.F6;
    /// <summary>Клавиша загрузки последнего файла снимка на хосте.</summary>
    [SerializeField]
    private Key loadSnapshotKey = Key.F7;
    /// <summary>Клавиша ручной отметки проблемы в игровом логе.</summary>
    [SerializeField]
    private Key markKey = Key.F8;
    /// <summary>
    /// Ring buffer of unscaled frame durations: frameSampleIndex is the next slot to write, and
    /// frameSamples counts the filled slots up to FrameSampleCount.
    /// </summary>
    private readonly float[] frameTimes = new float[FrameSampleCount];
    /// <summary>
    /// Scratch array that is re-sorted every frame, so the ring buffer keeps its write order and no
    /// array is allocated per frame.
    /// </summary>
    private readonly float[] sortedFrameTimes = new float[FrameSampleCount];
    private int frameSampleIndex;
    private int frameSamples;
    private float medianFrameTime;
    /// <summary>
    /// When false, OnGUI draws only the FPS line.
    /// </summary>
    private bool isOpen;

    // Исходные настройки частоты кадров; панель меняет их лишь по явному
    // выбору кнопкой и возвращает при сбросе или уничтожении.
    private bool frameRateOverridden;
    private int originalVSyncCount;
    private int originalTargetFrameRate;
    /// <summary>
    /// -1 means no cap is chosen; DrawFrameRate indexes FrameRateCaps with it only while
    /// frameRateOverridden is true.
    /// </summary>
    private int frameRateIndex = -1;
    /// <summary>
    /// Result of the last snapshot, mark or log action; it stays on the panel until the next action
    /// replaces it.
    /// </summary>
    private string status = string.Empty;

    /// <summary>
    /// Compared against NetworkClient.localPlayer every physics step; when they differ, all
    /// per-player tracking state is reset.
    /// </summary>
    private Mirror.NetworkIdentity trackedIdentity;
    private PlayerController player;

    // Скорости и энергетические события считаются в FixedUpdate, потому что
    // передвижение выполняется в нём же.
    private bool hasSample;
    /// <summary>
    /// Valid only while hasSample is true, so no speed is computed on the first step after a reset.
    /// </summary>
    private Vector3 lastPosition;
    private float horizontalSpeed;
    private float verticalSpeed;
    private bool wasGrounded;
    private bool airborneJump;
    private float takeoffY;
    private float peakY;
    /// <summary>
    /// Null until the first completed jump, then holds the height from the most recent jump.
    /// </summary>
    private float? jumpApex;

    /// <summary>
    /// Reference speed; steadyTime grows only while the measured speed stays within
    /// SteadySpeedTolerance of it.
    /// </summary>
    private float steadyCandidate;
    private float steadyTime;
    /// <summary>
    /// Null until a steady phase has lasted SteadySpeedTime; after that, every further steady step
    /// overwrites the value.
    /// </summary>
    private float? walkSpeed;
    private float? runSpeed;

    // Расход энергии при беге: полное время опустошения экстраполируется из
    // расхода за время, прошедшее от старта. Событие обрывается, если игрок
    // перестал бежать, оторвался от земли или энергия кончилась.
    private bool drainActive;
    /// <summary>
    /// Energy at the first step of a run; the amount drained is measured from this value.
    /// </summary>
    private float drainStartEnergy;
    private float drainElapsed;
    private float? drainTime;

    // Обратное событие: полное время восстановления экстраполируется так же
    // из прироста энергии с начала роста.
    private bool regenActive;
    /// <summary>
    /// Energy one step before growth was first seen, so the first increase counts toward the amount
    /// recovered.
    /// </summary>
    private float regenStartEnergy;
    private float regenElapsed;
    /// <summary>
    /// Energy from the previous physics step; it is needed to detect growth and to seed the start
    /// of regeneration.
    /// </summary>
    private float lastEnergy;
    private float? regenTime;

    private void Update()
    {
        // Sampled before the keyboard check, so FPS keeps updating even when no keyboard is
        // present.
        UpdateFrameTime();
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null)
        {
            return;
        }
        // The four checks are independent, so several keys can act in one frame; the last one that
        // writes status wins.
        if (keyboard[toggleKey].wasPressedThisFrame)
        {
            isOpen = !isOpen;
        }
        if (keyboard[saveSnapshotKey].wasPressedThisFrame)
        {
            SaveSnapshot();
        }
        if (keyboard[loadSnapshotKey].wasPressedThisFrame)
        {
            LoadSnapshot();
        }
        if (keyboard[markKey].wasPressedThisFrame)
        {
            // The return value of MarkProblem becomes the panel status.
            status = LogCheatCommands.MarkProblem(
                markKey + ": отмечено вручную");
        }
    }

    private static GameNetworkManager Manager
    {
        // Null when there is no network manager or it is of another type, so every caller checks
        // for null.
        get { return NetworkManager.singleton as GameNetworkManager; }
    }

    /// <summary>
    /// Сохраняет снимок состояния в файл и пишет путь в консоль.
    /// </summary>
    private void SaveSnapshot()
    {
        GameNetworkManager manager = Manager;
        // The record is null both when there is no manager and when CaptureSnapshot has nothing to
        // return; both cases lead to the same message.
        SnapshotRecord record = manager != null ? manager.CaptureSnapshot() : null;
        if (record == null)
        {
            status = "Снимок: сохранять нечего";
            return;
        }

        // Save errors are reported in the status and the console instead of escaping from Update.
        try
        {
            string path = SnapshotFiles.Save(record);
            status = "Снимок #" + record.Snapshot.sequence + " сохранён: " + path;
            Debug.Log("[Snapshot] " + status);
        }
        catch (Exception error)
        {
            status = "Снимок: ошибка сохранения — " + error.Message;
            Debug.LogError("[Snapshot] " + status);
        }
    }

    /// <summary>
    /// Загружает последний файл снимка; доступно только на хосте.
    /// </summary>
    private void LoadSnapshot()
    {
        GameNetworkManager manager = Manager;
        // Loading needs an active server, and this is checked before any file is touched.
        if (manager == null || !NetworkServer.active)
        {
            status = "Снимок: загружать можно только на хосте";
            return;
        }

        // A null path means no snapshot file was found in SnapshotFiles.Folder.
        string path = SnapshotFiles.FindLatest();
        if (path == null)
        {
            status = "Снимок: нет файлов в " + SnapshotFiles.Folder;
            return;
        }

        byte[] bytes;
        // The read is wrapped separately so that file errors and snapshot-load errors produce
        // different messages.
        try
        {
            bytes = System.IO.File.ReadAllBytes(path);
        }
        catch (Exception readError)
        {
            status = "Снимок: ошибка чтения — " + readError.Message;
            Debug.LogError("[Snapshot] " + status);
            return;
        }
        string error;
        // A load failure comes back through the out parameter rather than as an exception.
        if (manager.TryLoadSnapshot(bytes, out error))
        {
            status = "Снимок загружен: " + System.IO.Path.GetFileName(path);
            Debug.Log("[Snapshot] " + status);
        }
        else
        {
            status = "Снимок не загружен: " + error;
            Debug.LogError("[Snapshot] " + status);
        }
    }

    private void OnDestroy()
    {
        // Puts back the vSync and target frame rate if a cap button changed them, so the global
        // quality settings do not outlive the panel.
        RestoreFrameRate();
    }

    private void UpdateFrameTime()
    {
        // Unscaled time, so Time.timeScale (pause or slow motion) does not distort the FPS.
        frameTimes[frameSampleIndex] = UnityEngine.Time.unscaledDeltaTime;
        // Wraps around, overwriting the oldest sample once all 120 slots are in use.
        frameSampleIndex = (frameSampleIndex + 1) % FrameSampleCount;
        frameSamples = Mathf.Min(frameSamples + 1, FrameSampleCount);

        // Only the filled part is copied and sorted, so unused zero slots at startup never reach
        // the median.
        Array.Copy(frameTimes, sortedFrameTimes, frameSamples);
        Array.Sort(sortedFrameTimes, 0, frameSamples);
        // Median index: with 120 samples it is 60 (the upper middle value), with 3 samples 1, and
        // with 1 sample 0. A single long frame moves the result by at most one position.
        medianFrameTime = sortedFrameTimes[frameSamples / 2];
    }

    // Порядок исполнения 1000 ставит этот FixedUpdate после перемещения
    // PlayerController, поэтому позиция здесь — итоговая позиция шага.
    private void FixedUpdate()
    {
        // Runs before the null check so that a newly spawned local player is picked up on this
        // same step.
        TrackLocalPlayer();
        if (player == null || player.Body == null || player.Parameters == null)
        {
            return;
        }
        // Speeds are per physics step, so they divide by fixedDeltaTime rather than by the frame
        // time.
        float step = UnityEngine.Time.fixedDeltaTime;

        // Скорости меряются по позиции тела игрока.
        Vector3 position = player.Body.position;
        if (hasSample)
        {
            // Example: a horizontal move of 0.1 m during a 0.02 s step gives 5 m/s.
            Vector3 displacement = position - lastPosition;
            verticalSpeed = displacement.y / step;
            // The vertical part is removed before taking the magnitude, so slopes and jumps do not
            // add to the horizontal speed.
            displacement.y = 0f;
            horizontalSpeed = displacement.magnitude / step;
        }
        lastPosition = position;
        hasSample = true;

        bool grounded = player.IsGrounded;
        UpdateJump(grounded, position.y);
        UpdateSteadySpeed(grounded, step);
        UpdateEnergy(grounded, step);
        // Updated after the three trackers, so they compare this step's ground state with the
        // previous one to detect takeoff and landing.
        wasGrounded = grounded;
    }

    private void TrackLocalPlayer()
    {
        // Null when there is no client or no spawned player; player then becomes null and
        // FixedUpdate exits early.
        NetworkIdentity identity = NetworkClient.localPlayer;
        if (identity == trackedIdentity)
        {
            return;
        }
        trackedIdentity = identity;
        player = identity != null ? identity.GetComponent<PlayerController>() : null;
        // Prevents a bogus speed spike from the jump between the old and the new player's
        // positions.
        hasSample = false;
        // Seeded from the current state so that the first step is not mistaken for a takeoff or a
        // landing.
        wasGrounded = player != null && player.IsGrounded;
        airborneJump = false;
        drainActive = false;
        regenActive = false;
        // Seeded so that the first step does not look like energy growth.
        lastEnergy = player != null ? player.Energy : 0f;
    }

    /// <summary>
    /// Three exclusive cases per step: takeoff (grounded before, airborne now), airborne (track the
    /// highest y), and landing after a real jump. Example: takeoff at y 1.0 and peak 2.2 give a
    /// jumpApex of 1.2 on landing.
    /// </summary>
    private void UpdateJump(bool grounded, float y)
    {
        // Высота пишется, только если в момент отрыва игрок был в состоянии
        // Jump: падение с уступа не засоряет метрику.
        if (wasGrounded && !grounded)
        {
            airborneJump = player.MovementState == PlayerMovementState.Jump;
            takeoffY = y;
            peakY = y;
        }
        else if (!grounded)
        {
            // The peak keeps rising only while the player is airborne; the takeoff branch has
            // already set it to the takeoff height.
            peakY = Mathf.Max(peakY, y);
        }
        else if (!wasGrounded && airborneJump)
        {
            // Grounded-to-grounded steps fall through all branches and change nothing.
            jumpApex = peakY - takeoffY;
            // Cleared so that each jump is recorded exactly once.
            airborneJump = false;
        }
    }

    private void UpdateSteadySpeed(bool grounded, float dt)
    {
        // The state is read once, so the eligibility check and the choice of walk or run field see
        // the same value.
        PlayerMovementState state = player.MovementState;
        // Скорость учитывается только на земле при ходьбе или беге без
        // замедления местностью.
        bool eligible = grounded
            && (state == PlayerMovementState.Walk || state == PlayerMovementState.Run)
            && Mathf.Approximately(player.TerrainSpeedMultiplier, 1f)
            && horizontalSpeed > 0.1f;

        // Losing eligibility restarts the timer but keeps the candidate, so steady movement at the
        // same speed must again last the full 0.5 s.
        if (!eligible)
        {
            steadyTime = 0f;
            return;
        }
        // Example: candidate 4.00 and speed 4.03 differ by 0.03, which exceeds 0.02, so 4.03
        // becomes the new candidate and timing restarts. A speed of 4.01 would instead add dt to
        // the timer.
        if (Mathf.Abs(horizontalSpeed - steadyCandidate) > SteadySpeedTolerance)
        {
            steadyCandidate = horizontalSpeed;
            steadyTime = 0f;
            return;
        }

        steadyTime += dt;
        if (steadyTime < SteadySpeedTime)
        {
            return;
        }
        // Walk and run are stored separately, so alternating gaits do not overwrite each other's
        // value.
        if (state == PlayerMovementState.Run)
        {
            runSpeed = horizontalSpeed;
        }
        else
        {
            walkSpeed = horizontalSpeed;
        }
    }

    /// <summary>
    /// Both estimates treat SprintDuration as the full energy amount and extrapolate linearly: time
    /// for a full change = SprintDuration × elapsed / energy changed.
    /// </summary>
    private void UpdateEnergy(bool grounded, float dt)
    {
        float energy = player.Energy;
        float sprintDuration = player.Parameters.SprintDuration;

        // Опустошение: старт — бег по земле с запасом энергии; любой разрыв
        // бега сбрасывает событие.
        bool draining = grounded
            && player.MovementState == PlayerMovementState.Run
            && energy > 0f;
        if (draining)
        {
            if (!drainActive)
            {
                // The first step only records the starting energy; time counts from the next step,
                // so elapsed matches the energy drained since this value.
                drainActive = true;
                drainStartEnergy = energy;
                drainElapsed = 0f;
            }
            else
            {
                drainElapsed += dt;
                float drained = drainStartEnergy - energy;
                // Requiring at least one second and a positive drain avoids division by zero and
                // noisy early estimates.
                if (drainElapsed >= MinEnergySegment && drained > 0f)
                {
                    // Example: SprintDuration 5, 2 s elapsed and 1 unit drained give drainTime 10
                    // s. The value is recomputed every step and kept after the event ends.
                    drainTime = sprintDuration * drainElapsed / drained;
                }
            }
        }
        else
        {
            // Any break in running resets the event; the next run starts fresh from its current
            // energy.
            drainActive = false;
        }

        // Восстановление: энергия растёт, а игрок не бежит; остановка роста
        // или бег сбрасывают событие.
        bool recovering = energy > lastEnergy
            && player.MovementState != PlayerMovementState.Run;
        if (recovering)
        {
            if (!regenActive)
            {
                regenActive = true;
                // Unlike drain, the start is the previous step's energy and elapsed begins at dt,
                // because growth has already happened during this step. Example: lastEnergy 2.0,
                // energy 2.1 and dt 0.02 give 0.1 recovered over 0.02 s.
                regenStartEnergy = lastEnergy;
                regenElapsed = dt;
            }
            else
            {
                regenElapsed += dt;
            }
            float recovered = energy - regenStartEnergy;
            if (regenElapsed >= MinEnergySegment && recovered > 0f)
            {
                // Example: SprintDuration 5, 1.0 s elapsed and 0.5 recovered give regenTime 10 s.
                regenTime = sprintDuration * regenElapsed / recovered;
            }
        }
        else
        {
            // A step without growth (full energy, a pause in recovery, or running) ends the event.
            regenActive = false;
        }
        // Stored every step, including while running, so regeneration after a sprint starts from
        // the right value.
        lastEnergy = energy;
    }

    private void SetFrameRateCap(int index)
    {
        // The originals are captured only on the first override, so later clicks do not replace
        // them with the panel's own values.
        if (!frameRateOverridden)
        {
            originalVSyncCount = UnityEngine.QualitySettings.vSyncCount;
            originalTargetFrameRate = UnityEngine.Application.targetFrameRate;
            frameRateOverridden = true;
        }
        frameRateIndex = index;
        // vSync is turned off so that targetFrameRate takes effect; the -1 entry is passed through
        // unchanged as targetFrameRate.
        UnityEngine.QualitySettings.vSyncCount = 0;
        UnityEngine.Application.targetFrameRate = FrameRateCaps[index];
    }

    private void RestoreFrameRate()
    {
        // Does nothing if no cap was chosen, so OnDestroy leaves settings made elsewhere
        // untouched.
        if (!frameRateOverridden)
        {
            return;
        }
        UnityEngine.QualitySettings.vSyncCount = originalVSyncCount;
        UnityEngine.Application.targetFrameRate = originalTargetFrameRate;
        frameRateOverridden = false;
        frameRateIndex = -1;
    }

    private float CurrentFps
    {
        // Returns 0 while the median is 0, which avoids dividing by zero. Example: a median of
        // 0.0167 s gives about 59.9 FPS.
        get { return medianFrameTime > 0f ? 1f / medianFrameTime : 0f; }
    }

    /// <summary>
    /// Пишет метрику в CSV-лог с привязкой к версии параметров. Без значения
    /// лишь сообщает об этом в статусе.
    /// </summary>
    private void Log(string metric, float? value, string unit)
    {
        // If MetricsLog.Write returns false, the status is left unchanged.
        if (value == null)
        {
            status = metric + ": нет значения";
        }
        else if (MetricsLog.Write(player != null ? player.Parameters : null,
            metric, value.Value, unit))
        {
            // Invariant formatting keeps a dot as the decimal separator whatever the system
            // locale.
            status = FormattableString.Invariant($"Записано: {metric} = {value.Value:0.###} {unit}");
        }
    }

    private void OnGUI()
    {
        // Built before the open check because the line is shown both in the collapsed label and
        // inside the panel.
        string fpsLine = FormattableString.Invariant(
            $"FPS: {CurrentFps:0.0} ({medianFrameTime * 1000f:0.0} ms)");
        if (!isOpen)
        {
            GUI.Label(new Rect(10f, 10f, 300f, 30f), fpsLine);
            return;
        }

        GUILayout.BeginArea(new Rect(10f, 10f, PanelWidth, Screen.height - 20f));
        GUILayout.BeginVertical(GUI.skin.box);
        GUILayout.Label(toggleKey + " — панель, Esc — курсор для кнопок");
        GUILayout.Label(RoleText() + "   пинг: " + PingText()
            + "   " + fpsLine);

        // Only the player section depends on the local player; the sections after it are drawn in
        // any case.
        if (player == null || player.Parameters == null)
        {
            GUILayout.Label("Локальный игрок не найден.");
        }
        else
        {
            DrawPlayer();
        }
        DrawSnapshots();
        DrawPlayers();
        DrawGems();
        DrawVoice();
        DrawSound();
        DrawTrack();
        DrawFrameRate();
        if (!string.IsNullOrEmpty(status))
        {
            GUILayout.Label(status);
        }
        GUILayout.Label("CSV: " + MetricsLog.FilePath);
        GUILayout.Label("Лог (" + markKey + " — метка): " + (GameLog.FilePath ?? "не пишется"));
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Called only when player and its Parameters are non-null.
    /// </summary>
    private void DrawPlayer()
    {
        float energy = player.Energy;
        GUILayout.Label(FormattableString.Invariant(
            $"Скорость: гориз. {horizontalSpeed:0.00} м/с, верт. {verticalSpeed:0.00} м/с"));
        GUILayout.Label(
            (player.IsGrounded ? "На земле" : "В воздухе")
            + " (" + player.MovementState + ")"
            + ", местность ×" + FormattableString.Invariant($"{player.TerrainSpeedMultiplier:0.00}"));
        GUILayout.Label(FormattableString.Invariant(
            $"Энергия: {energy:0.0} с ({player.Energy01 * 100f:0}%)"));
        GUILayout.Space(4f);
        DrawMetric("walk_speed", walkSpeed, "m/s", "0.00");
        DrawMetric("run_speed", runSpeed, "m/s", "0.00");
        DrawMetric("jump_apex", jumpApex, "m", "0.000");
        DrawMetric("stamina_drain", drainTime, "s", "0.0");
        DrawMetric("stamina_regen", regenTime, "s", "0.0");
        // CurrentFps converts to a non-null float?, so the frame_rate log button is always
        // enabled.
        DrawMetric("frame_rate", CurrentFps, "fps", "0.0");
    }

    private void DrawMetric(string metric, float? value, string unit, string format)
    {
        GUILayout.BeginHorizontal();
        string note = value != null
            ? value.Value.ToString(format, CultureInfo.InvariantCulture) + " " + unit
            : "—";
        GUILayout.Label(metric + ": " + note, GUILayout.Width(310f));
        // Disables the log button while the metric has no value; GUI.enabled is set back to true
        // right after so later controls stay usable.
        GUI.enabled = value != null;
        if (GUILayout.Button("Лог", GUILayout.Width(50f)))
        {
            Log(metric, value, unit);
        }
        GUI.enabled = true;
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Номер, возраст и размер последнего снимка и подсказка по клавишам
    /// сохранения и загрузки.
    /// </summary>
    private void DrawSnapshots()
    {
        GUILayout.Space(4f);
        GameNetworkManager manager = Manager;
        var record = manager != null ? manager.Snapshots.Latest : null;
        if (record == null)
        {
            GUILayout.Label("Снимок: нет   (" + saveSnapshotKey + " — сохранить, "
                + loadSnapshotKey + " — загрузить на хосте)");
            return;
        }
        // Age is the current realtime clock minus record.ReceivedAt.
        double age = UnityEngine.Time.realtimeSinceStartupAsDouble - record.ReceivedAt;
        GUILayout.Label(FormattableString.Invariant(
            $"Снимок #{record.Snapshot.sequence}: {age:0.0} с назад, {record.Bytes.Length} Б, преемников {record.Snapshot.successors.Count}"));
        GUILayout.Label("Причина: " + record.Reason
            + $"   хранится {manager.Snapshots.Records.Count}/{manager.Snapshots.Capacity}");
        GUILayout.Label(saveSnapshotKey + " — сохранить в файл, "
            + loadSnapshotKey + " — загрузить последний файл (хост)");
    }

    private void DrawPlayers()
    {
        // Хост показывает состояние сессии, клиент — игроков из последнего
        // полученного снимка.
        GUILayout.Space(4f);
        GameNetworkManager manager = Manager;
        GameState state = null;
        string source = null;
        // The host's live session takes precedence; Session?.State tolerates a missing session
        // before falling back to the latest snapshot.
        if (manager != null && NetworkServer.active && manager.Session?.State != null)
        {
            state = manager.Session.State;
            source = "хост";
        }
        else if (manager != null && manager.Snapshots.Latest != null)
        {
            state = manager.Snapshots.Latest.Snapshot.state;
            source = "из снимка";
        }
        if (state == null)
        {
            GUILayout.Label("Игроки: нет данных");
            return;
        }
        // The header shows where the list comes from and the first eight characters of the local
        // player id.
        GUILayout.Label("Игроки (" + source + ")"
            + ", ID: " + LocalPlayerIdentity.PlayerId.Substring(0, 8)
            + (LocalPlayerIdentity.Slot != null
                ? ", слот " + LocalPlayerIdentity.Slot : string.Empty));
        // Inside this loop, player is the listed PlayerState and hides the tracked
        // PlayerController field of the same name.
        foreach (PlayerState player in state.players)
        {
            string link = player.isConnected ? "в игре" : "не в сети";
            string life = player.isAlive
                ? FormattableString.Invariant($"{player.health:0} HP") : "мёртв";
            // The local entry is found by comparing player ids.
            string me = player.playerId == LocalPlayerIdentity.PlayerId
                ? " (вы)" : string.Empty;
            GUILayout.Label(
                $"  #{player.joinOrder} {player.name}{me} — {link}, {life}, {player.color}");
        }
    }

    private void DrawGems()
    {
        GUILayout.Space(4f);
        GemBagController bag = GemBagController.Local;
        if (bag == null)
        {
            GUILayout.Label("Гемы: нет GemBagController у локального игрока");
            return;
        }
        GUILayout.Label("Мой цвет (отладка): " + GemColors.Name(bag.PlayerColor)
            + ", хижина " + (bag.HutIndex >= 0 ? "#" + bag.HutIndex : "нет")
            + ", счёт " + bag.Score);
        GUILayout.Label(bag.HasBag
            ? "Сумка: " + GemColors.Describe(bag.Bag) + " (" + bag.Bag.Count + "/" + bag.Capacity + ")"
            : "Сумка: нет — займите хижину");
        InventoryController inventory = bag.GetComponent<InventoryController>();
        if (inventory != null)
        {
            GUILayout.Label("Карманы: " + inventory.Slots.Count + "/" + inventory.SlotCount);
        }

        Vector3 position = bag.transform.position;
        float hutDistance;
        // The distance comes back through the out parameter; a null hut means there are no huts in
        // the scene.
        Hut hut = SafeZones.FindNearestHut(position, out hutDistance);
        if (hut == null)
        {
            GUILayout.Label("Хижин в сцене нет");
            return;
        }
        // Sleeping takes priority over occupied, and occupied over free.
        string hutState = hut.IsSleeping ? "спит" : hut.IsOccupied ? "занята" : "свободна";
        string inside = hut.ContainsPoint(position) ? ", вы внутри" : string.Empty;
        GUILayout.Label(FormattableString.Invariant(
            $"Ближайшая хижина: #{hut.Index} {GemColors.Name(hut.HutColor)}, {hutDistance:0.0} м, {hutState}{inside}"));
        string safe = SafeZones.IsInSafeZone(position) ? "да" : "нет";
        GUILayout.Label(FormattableString.Invariant(
            $"Безопасная зона ({SafeZones.Radius:0} м): {safe}"));
    }

    private void DrawVoice()
    {
        GUILayout.Space(4f);
        VoiceChat chat = VoiceChat.Instance;
        if (chat == null || chat.Settings == null)
        {
            GUILayout.Label("Голос: не инициализирован");
            return;
        }
        var settings = chat.Settings;
        string mode = settings.Mode == VoiceActivationMode.PushToTalk
            ? "по кнопке (" + chat.TalkKey + ")"
            : FormattableString.Invariant(
                $"голосом (чувств. {settings.VoiceActivationSensitivity:0.00}, речь {(chat.VoiceDetected ? "есть" : "нет")})");
        float level = chat.MicrophoneLevel;
        // The normalized level is scaled to a bar of up to 20 characters. Example: 0.5 gives 10
        // '|' characters, padded with '.' to a width of 20.
        int bar = Mathf.RoundToInt(VoiceLevel.ToNormalized(level) * 20f);
        GUILayout.Label("Голос: " + mode + ", передача: "
            + (chat.IsTransmitting ? "ДА" : "нет"));
        GUILayout.Label(FormattableString.Invariant(
            $"Микрофон: {chat.MicrophoneName ?? "нет"}  [{new string('|', bar).PadRight(20, '.')}] {VoiceLevel.ToDb(level):0} dB"));
        GUILayout.Label($"Отправлено кадров: {chat.Client.SentFrames}, "
            + $"последний {chat.Client.LastSentBytes} Б, клиент {(chat.Client.IsRunning ? "работает" : "остановлен")}");

        PlayerVoice local = PlayerVoice.FindLocal();
        foreach (PlayerVoice voice in PlayerVoice.All)
        {
            // Skips the local voice and voices that have no player id yet.
            if (voice == local || string.IsNullOrEmpty(voice.PlayerId))
            {
                continue;
            }
            string id = voice.PlayerId.Substring(0, 8);
            // Without a local voice there is no distance, and the displayed gain falls back to 0.
            float? distance = local != null
                ? Vector3.Distance(local.Mouth.position, voice.Mouth.position)
                : (float?)null;
            string distanceText = distance.HasValue
                ? FormattableString.Invariant($"{distance.Value:0.0} м")
                : "—";
            string audio = "нет";
            VoiceClient.PeerStats stats;
            if (chat.Client.TryGetPeerStats(voice.PlayerId, out stats))
            {
                double since = UnityEngine.Time.realtimeSinceStartupAsDouble - stats.lastFrameAt;
                // A last frame younger than 0.3 s is shown as ongoing with its frame count;
                // otherwise its age is shown.
                audio = since < 0.3
                    ? FormattableString.Invariant($"идёт ({stats.frames} кадр.)")
                    : FormattableString.Invariant($"{since:0.0} с назад");
            }
            // Gain is the distance curve times the others-volume setting. Example: 0.8 × 0.5 is
            // shown as 40%.
            float gain = distance.HasValue
                ? chat.Parameters.EvaluateVolume(distance.Value) * settings.OthersVolume
                : 0f;
            GUILayout.Label(FormattableString.Invariant(
                $"  {id}: {distanceText}, голос: {audio}, громкость {gain * 100f:0}%, уровень {VoiceLevel.ToDb(voice.Level):0} dB"));
        }

        // Forwarding statistics exist only where the voice server runs.
        if (chat.Server.IsRunning)
        {
            GUILayout.Label(FormattableString.Invariant(
                $"Пересылка на хосте (предел {chat.Parameters.ForwardDistance:0} м), отклонено кадров: {chat.Server.RejectedFrames}"));
            foreach (VoiceServer.PairStats pair in chat.Server.Pairs)
            {
                GUILayout.Label(FormattableString.Invariant(
                    $"  {pair.speakerId.Substring(0, 8)} → {pair.listenerId.Substring(0, 8)}: {(pair.forwarding ? "пересылается" : "НЕТ")}, {pair.distance:0.0} м, переслано {pair.forwarded}, отброшено {pair.dropped}"));
            }
        }
    }

    private void DrawSound()
    {
        GUILayout.Space(4f);
        SoundSystem sound = SoundSystem.Instance;
        if (sound == null || sound.Library == null)
        {
            GUILayout.Label("Звуки: не инициализированы");
            return;
        }
        // Круги слышимости; флаг хранится в SoundDebugCircles.
        SoundDebugCircles.Enabled = GUILayout.Toggle(
            SoundDebugCircles.Enabled, "Круги слышимости (2 с)");
        // Uses the tracked local player, so with no player the footstep lines are skipped.
        PlayerFootsteps footsteps = player != null
            ? player.GetComponent<PlayerFootsteps>() : null;
        if (footsteps != null)
        {
            SurfaceType surface = footsteps.CurrentSurface;
            string surfaceText = surface != null
                ? FormattableString.Invariant(
                    $"{surface.DisplayName} (слышимость ×{surface.HearingRangeMultiplier:0.0}, громкость ×{surface.VolumeMultiplier:0.0}, скорость ×{surface.SpeedMultiplier:0.0})")
                : "нет";
            string gait = footsteps.IsAirborne
                ? "в воздухе"
                : footsteps.Mode == FootstepMode.Run ? "бег" : "ходьба";
            GUILayout.Label("Поверхность: " + surfaceText);
            GUILayout.Label(FormattableString.Invariant(
                $"Шаги: {gait}, слышно до {footsteps.CurrentHearingRange:0.0} м"));
        }
        SoundDefinition test = sound.Library.TestEvent;
        GUILayout.Label(test != null
            ? FormattableString.Invariant(
                $"H — тестовый звук-событие «{test.name}» (тишина {test.SilenceDistance:0} м), голосов {sound.Player.ActiveVoices}")
            : "Тестовый звук-событие не задан в библиотеке");
        // Host-side counters of sound events sent, filtered and rejected.
        if (sound.Server.IsRunning)
        {
            GUILayout.Label($"События на хосте: отправлено {sound.Server.Sent}, "
                + $"отфильтровано {sound.Server.Filtered}, отклонено {sound.Server.Rejected}");
        }
    }

    private void DrawTrack()
    {
        // Ход текущего замера на дорожке или результаты последних прогонов.
        GUILayout.Space(4f);
        MetricsTrack active = MetricsTrack.Active;
        GUILayout.Label(active != null
            ? FormattableString.Invariant($"Дорожка {active.Length:0} м: идёт замер {active.Elapsed:0.00} с")
            : "Дорожка: последние результаты");
        // Each stored run gets its own log button, which logs the run time in seconds.
        IReadOnlyList<MetricsTrack.Result> results = MetricsTrack.Results;
        for (int i = 0; i < results.Count; i++)
        {
            MetricsTrack.Result result = results[i];
            GUILayout.BeginHorizontal();
            GUILayout.Label(FormattableString.Invariant(
                $"{i + 1}. {result.MetricName}: {result.Time:0.00} с ({result.AverageSpeed:0.00} м/с)"),
                GUILayout.Width(310f));
            if (GUILayout.Button("Лог", GUILayout.Width(50f)))
            {
                Log(result.MetricName, result.Time, "s");
            }
            GUILayout.EndHorizontal();
        }
    }

    private void DrawFrameRate()
    {
        GUILayout.Space(4f);
        // FrameRateCaps is indexed only after frameRateOverridden is checked, because
        // frameRateIndex is -1 otherwise.
        string state = !frameRateOverridden
                ? "по умолчанию (vSync " + UnityEngine.QualitySettings.vSyncCount
                  + ", target " + UnityEngine.Application.targetFrameRate + ")"
                : (FrameRateCaps[frameRateIndex] > 0
                    ? FrameRateCaps[frameRateIndex].ToString()
                    : "без ограничения") + ", vSync выкл.";
        GUILayout.Label("Лимит FPS: " + state);
        GUILayout.BeginHorizontal();
        for (int i = 0; i < FrameRateCaps.Length; i++)
        {
            // The -1 entry appears as "∞".
            string caption = FrameRateCaps[i] > 0 ? FrameRateCaps[i].ToString() : "∞";
            if (GUILayout.Button(caption))
            {
                // The same cap can be clicked again; the originals stay as first captured.
                SetFrameRateCap(i);
            }
        }
        if (GUILayout.Button("Сброс"))
        {
            RestoreFrameRate();
        }
        GUILayout.EndHorizontal();
    }

    private static string RoleText()
    {
        // Host is checked first because a host has both server and client active.
        if (NetworkServer.active && NetworkClient.active)
        {
            return "Хост";
        }
        if (NetworkClient.active)
        {
            return "Клиент";
        }
        return NetworkServer.active ? "Сервер" : "Офлайн";
    }

    private static string PingText()
    {
        // NetworkTime.rtt is in seconds, so it is multiplied by 1000 to show milliseconds.
        return NetworkClient.active
            ? FormattableString.Invariant($"{NetworkTime.rtt * 1000.0:0} мс")
            : "—";
    }
}
