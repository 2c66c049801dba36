/*
 * Builds and holds the sound library, voice player, server-side event broadcaster and debug
 * circles, and routes short sound events between network peers. Initialize wires these together
 * once. The server and client lifecycle hooks start and stop the broadcaster and register the
 * message handler. PlayEvent checks the definition and builds a message with a clamped multiplier
 * and a random seed. A host broadcasts it, or plays it itself if nobody received it. A client
 * plays it at once and then forwards a request to the server. Incoming messages and local plays
 * both go through PlayLocal, and LateUpdate advances the player and circles each frame.
 */
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Система звуков: библиотека, плеер, серверная рассылка звуков-событий и
/// отладочные круги.
/// </summary>
[DisallowMultipleComponent]
public class SoundSystem : MonoBehaviour
{
    /// <summary>
    /// Set by Initialize and cleared by OnDestroy only while it still points at this component.
    /// </summary>
    public static SoundSystem Instance { get; private set; }

    public SoundLibrary Library => library;
    public SoundPlayer Player => player;
    public SoundEventServer Server => server;
    public SoundDebugCircles Circles => circles;

    private SoundLibrary library;
    private SoundPlayer player;
    private SoundEventServer server;
    private SoundDebugCircles circles;
    private const string Category = "Sound";

    /// <summary>Создать, если ещё нет.</summary>
    public void Initialize(SoundLibrary soundLibrary)
    {
        // A non-null player marks the system as already built, so later calls keep the first
        // library and create no second voices object.
        if (player != null) return;
        Instance = this;
        library = soundLibrary;
        Transform voices = new GameObject("SoundVoices").transform;
        voices.SetParent(transform, false);
        player = new SoundPlayer(voices);
        // Delegates instead of values, so the session and library are read when the server needs
        // them; the session is null when the network manager is not a GameNetworkManager.
        server = new SoundEventServer(
            () => (NetworkManager.singleton as GameNetworkManager)?.Session,
            () => library);
        circles = new SoundDebugCircles(transform);
        // Every sound the player starts also gets a debug circle.
        player.Played += circles.Add;
    }

    /// <summary>Сервер запущен.</summary>
    public void OnServerStarted()
    {
        // Null-conditional because these hooks can run before Initialize.
        server?.Start();
    }

    /// <summary>Сервер остановлен.</summary>
    public void OnServerStopped()
    {
        server?.Stop();
    }

    /// <summary>Клиент запущен.</summary>
    public void OnClientStarted()
    {
        // ReplaceHandler tolerates a repeated client start; false lets messages through before
        // authentication.
        NetworkClient.ReplaceHandler<SoundEventMessage>(OnSoundEvent, false);
    }

    /// <summary>Клиент отключился.</summary>
    public void OnClientStopped()
    {
        NetworkClient.UnregisterHandler<SoundEventMessage>();
    }

    /// <summary>
    /// Проиграть короткий звук-событие: отправить на сервер всем поблизости
    /// (и самому отправившему — уже в PlayLocal) — или, без сети, здесь же.
    /// С target звук идёт от его точки, иначе — из position.
    /// </summary>
    public void PlayEvent(SoundDefinition definition, Vector3 position, NetworkIdentity target, float multiplier)
    {
        // Without an id there is nothing to put in the message.
        if (library == null || !library.TryGetId(definition, out ushort id))
        {
            GameLog.Warning(Category, $"звука {(definition != null ? definition.name : "null")} нет в библиотеке — не проигрывается.");
            return;
        }
        // Only sounds with Event delivery may travel as messages.
        if (definition.Delivery != SoundDelivery.Event)
        {
            GameLog.Warning(Category, $"{definition.name} — выводимый звук, его нельзя отправить как событие.");
            return;
        }
        // A target overrides position and supplies its netId, while 0 means none. Random.Range
        // with an int upper bound excludes it, so the seed is 1 to 65535 and never 0.
        SoundEventMessage message = new SoundEventMessage
        {
            soundId = id,
            position = target != null ? target.transform.position : position,
            netId = target != null ? target.netId : 0,
            multiplier = Mathf.Clamp(multiplier, library.MinEventMultiplier, library.MaxEventMultiplier),
            seed = (ushort)Random.Range(1, ushort.MaxValue + 1),
        };
        // Если сервер никому не разослал звук, он играет его на месте.
        if (NetworkServer.active)
        {
            // False means no recipient, so the host plays the sound itself.
            if (!server.Broadcast(message))
            {
                PlayLocal(message);
            }
            return;
        }
        // The client hears its own sound without waiting for the server; the request carries the
        // same seed so the variant matches.
        PlayLocal(message);
        // Without an authenticated connection the sound stays local only.
        if (NetworkClient.isConnected && NetworkClient.connection != null && NetworkClient.connection.isAuthenticated)
        {
            NetworkClient.Send(
                new SoundEventRequestMessage
                {
                    soundId = message.soundId,
                    position = message.position,
                    netId = message.netId,
                    multiplier = message.multiplier,
                    seed = message.seed,
                });
        }
    }

    private void OnSoundEvent(SoundEventMessage message)
    {
        PlayLocal(message);
    }

    private void PlayLocal(SoundEventMessage message)
    {
        // Unknown ids are dropped silently.
        if (library == null || !library.TryGet(message.soundId, out SoundDefinition definition)) return;
        Transform follow = null;
        // If the netId is not spawned on this client, the sound stays at message.position and
        // follows nothing.
        if (message.netId != 0 && NetworkClient.spawned.TryGetValue(message.netId, out NetworkIdentity identity)
            && identity != null)
        {
            follow = identity.transform;
        }
        SoundRequest request = SoundRequest.At(definition, message.position, message.multiplier);
        request.follow = follow;
        // Общий seed — все слушатели слышат один и тот же вариант.
        request.seed = message.seed;
        player.Play(in request);
    }

    private void LateUpdate()
    {
        // Both are null before Initialize.
        player?.Tick();
        circles?.Tick();
        HandleTestKey();
    }

    /// <summary>
    /// H — тестовый звук-событие от локального игрока.
    /// </summary>
    private void HandleTestKey()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null || !keyboard.hKey.wasPressedThisFrame) return;
        // Ignored while the cheat console is open, so typing H there does not fire the test sound.
        if (CheatConsole.Instance != null && CheatConsole.Instance.IsOpen) return;
        NetworkIdentity local = NetworkClient.localPlayer;
        if (local == null || library == null || library.TestEvent == null)
        {
            GameLog.Warning(Category, "тестовый звук: нет локального игрока или тестового звука в библиотеке.");
            return;
        }
        GameLog.Info(Category, $"тестовый звук-событие {library.TestEvent.name} (тишина {library.TestEvent.SilenceDistance:0} м).");
        SoundEvents.Play(library.TestEvent, local, 1f);
    }

    private void OnDestroy()
    {
        // Stops broadcasting and all voices, so nothing keeps playing after the component is gone.
        server?.Stop();
        player?.StopAll();
        if (Instance == this) Instance = null;
    }
}
