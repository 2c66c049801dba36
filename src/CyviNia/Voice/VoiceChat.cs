using Adrenak.UniMic;
using Adrenak.UniVoice;
using Adrenak.UniVoice.Filters;
using Adrenak.UniVoice.Inputs;
using Mirror;
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using static Adrenak.UniMic.Mic;

namespace CyviNia.Voice
{
    /// <summary>
    /// Голосовой чат. Один такой объект живёт рядом с сетью и сопровождает её
    /// на всю жизнь приложения, чтобы микрофон не перезапускался при каждом
    /// подключении.
    ///
    /// Конвейер одной стороны:
    ///   микрофон → гейт → кодирование Opus → сервер → декодирование → динамик.
    /// </summary>
    [DisallowMultipleComponent]
    public class VoiceChat : MonoBehaviour
    {
        const string Category = "Voice";

        /// <summary>Длительность кадра микрофона и его порция в пакете, мс.</summary>
        public const int FrameDurationMs = 20;

        /// <summary>Сколько без кадров считать игрока вышедшим.</summary>
        const double PeerTimeout = 3d;

        public static VoiceChat Instance { get; private set; }

        VoiceParameters parameters;
        VoiceLocalSettings settings;

        VoiceServer server;
        VoiceClient client;
        ClientSession<string> session;
        UniMicInput input;
        VoiceGateFilter gate;
        Device device;

        /// <summary>
        /// Действие, открывающее передачу при нажатой тангенте: общее из менеджера
        /// перепривязки, когда он есть, иначе собственное, созданное по клавише из настроек.
        /// </summary>
        InputAction talkAction;
        bool ownsTalkAction;

        public VoiceParameters Parameters => parameters;
        public VoiceLocalSettings Settings => settings;
        public VoiceServer Server => server;
        public VoiceClient Client => client;
        public string MicrophoneName => device?.Name;

        /// <summary>Громкость, RMS. Для настройки VAD и полоски у микрофона.</summary>
        public float MicrophoneLevel => gate != null ? gate.Level : 0f;

        public bool VoiceDetected => gate != null && gate.VoiceDetected;

        /// <summary>Идёт ли сейчас передача.</summary>
        public bool IsTransmitting => gate != null && gate.IsTransmitting;

        /// <summary>Вызывается при начале и конце передачи.</summary>
        public event Action<bool> TransmittingChanged;

        public string TalkKey => talkAction?.bindings.Count > 0
            ? talkAction.GetBindingDisplayString(0)
            : settings?.TalkBinding;

        // ---------------------------------------------------------------------
        // Жизненный цикл
        // ---------------------------------------------------------------------

        public void Initialize(VoiceParameters voiceParameters, VoiceLocalSettings localSettings)
        {
            // Голос живёт дольше сцен и не должен пересоздаваться.
            if (session != null) return;

            // Runs once per lifetime: a second call returns early at the session check above, so
            // routes, filters and subscriptions are never doubled.
            Instance = this;
            parameters = voiceParameters;
            settings = localSettings;

            VoiceRouter router = new VoiceRouter();
            // The lambda reads parameters every time, so the proximity route follows the forward
            // distance of whatever asset is currently assigned.
            router.Register(VoiceChannel.Proximity, new ProximityVoiceRoute(() => parameters.ForwardDistance));
            router.Register(VoiceChannel.Phone, new PhoneVoiceRoute());

            // The session is looked up lazily because the network manager may not be a
            // GameNetworkManager, or may have no session yet, when voice starts.
            server = new VoiceServer(() => (NetworkManager.singleton as GameNetworkManager)?.Session, router);
            client = new VoiceClient(() => LocalPlayerIdentity.PlayerId, PeerTimeout);

            // The gate takes the mode and the key state as functions, so changes to settings and
            // bindings apply on the very next frame without rebuilding it.
            gate = new VoiceGateFilter(CanTransmit, () => settings.Mode, IsTalkHeld);

            input = new UniMicInput(null);

            session = new ClientSession<string>(
                client,
                input,
                () => new VoicePeerOutput());

            // Входной фильтр выполняется по порядку добавления: сначала гейт,
            // потом сжатие. Так из микрофона в Opus не уходит ни один лишний кадр.
            session.InputFilters.Add(gate);
            // Order matters: the gate must come before the encoder, otherwise silent frames would
            // be encoded and sent.
            session.InputFilters.Add(new ConcentusEncodeFilter(
                ConcentusFrequencies.Hz16000,
                2,
                3,
                parameters.OpusBitrate,
                46080));

            // One decoder is made per peer by the factory, so Opus state is never shared between
            // speakers.
            session.AddOutputFilter<ConcentusDecodeFilter>(() => new ConcentusDecodeFilter(11520));

            // A new peer output does not know its player until it is given an id here; before that
            // it cannot find a PlayerVoice to play through.
            client.OnPeerJoined += BindPeerOutput;
            client.OnPeerLeft += peer => GameLog.Info(Category, $"голос {Short(peer)} пропал.");

            settings.Changed += ApplySettings;
            ApplySettings();
        }

        public void OnServerStarted() => server?.Start();
        public void OnServerStopped() => server?.Stop();
        public void OnClientStarted() => client?.Start();
        public void OnClientStopped() => client?.Stop();

        // ---------------------------------------------------------------------
        // Передача
        // ---------------------------------------------------------------------

        bool CanTransmit()
        {
            // Кадр до подтверждения входа исчезнет на сервере без следа,
            // поэтому ждём подтверждения.
            return client.IsRunning
                && NetworkClient.isConnected
                && NetworkClient.connection != null
                && NetworkClient.connection.isAuthenticated;
        }

        bool IsTalkHeld()
        {
            // Push-to-talk stays closed when there is no action.
            return talkAction != null && talkAction.IsPressed();
        }

        /// <summary>
        /// Берёт общее действие «Поговорить», когда оно есть. Иначе создаётся
        /// собственное с клавишей из настроек.
        /// </summary>
        void ApplyTalkBinding()
        {
            // The shared action takes priority. An owned action is disposed only when a shared one
            // appears, so a shared action is never disposed here.
            InputAction shared = InputRebindingManager.Instance != null
                ? InputRebindingManager.Instance.Controls.Player.Talk
                : null;

            if (shared != null && ownsTalkAction)
            {
                talkAction.Dispose();
                ownsTalkAction = false;
            }

            if (shared != null)
            {
                talkAction = shared;
            }
            else if (!ownsTalkAction)
            {
                // Fallback action built from the key in settings. It has to be enabled here
                // because no action map enables it.
                talkAction = new InputAction("Talk", InputActionType.Button);
                talkAction.AddBinding(settings.TalkBinding);
                talkAction.Enable();
                ownsTalkAction = true;
            }

            // Клавишу из настроек переносим в действие, если она отличается.
            if (talkAction.bindings.Count > 0
                && talkAction.bindings[0].effectivePath != settings.TalkBinding)
            {
                // The key from settings overrides binding 0 even on the shared action, so both
                // sources end up with the same key.
                talkAction.ApplyBindingOverride(0, settings.TalkBinding);
            }
        }

        void BindPeerOutput(string peer)
        {
            if (session.PeerOutputs.TryGetValue(peer, out IAudioOutput output) && output is VoicePeerOutput voiceOutput)
            {
                voiceOutput.PlayerId = peer;
            }

            GameLog.Info(Category, $"голос {Short(peer)} появился, персонаж " +
                $"{(PlayerVoice.Find(peer) != null ? "найден" : "не найден")}.");
        }

        void ApplySettings()
        {
            // Before Initialize there is no gate or input to configure.
            if (gate == null) return;

            gate.SetSensitivity(settings.VoiceActivationSensitivity);
            ApplyMicrophone();
            ApplyTalkBinding();
        }

        void ApplyMicrophone()
        {
            Device chosen = null;

            // An empty microphone setting means "first device found".
            foreach (Device candidate in Mic.AvailableDevices)
            {
                if (string.IsNullOrEmpty(settings.Microphone) || candidate.Name == settings.Microphone)
                {
                    chosen = candidate;
                    break;
                }
            }

            // Нужного микрофона нет, но микрофоны есть — берём первый,
            // иначе голос не проснулся бы.
            if (chosen == null && Mic.AvailableDevices.Count > 0)
            {
                chosen = Mic.AvailableDevices[0];
                GameLog.Warning(Category, $"микрофон «{settings.Microphone}» не найден — использую «{chosen.Name}».");
            }

            // Recording restarts only when the device actually changes, so repeated settings
            // events do not interrupt capture.
            if (chosen != null && chosen == device) return;

            device?.StopRecording();
            device = chosen;
            // Input gets the device even when it is null, so capture stops while playback carries
            // on.
            input.Device = device;

            if (device == null)
            {
                GameLog.Warning(Category, "микрофонов нет — можно только слушать.");
                return;
            }

            device.StartRecording(FrameDurationMs);
            GameLog.Info(Category, $"микрофон «{device.Name}»: {device.SamplingFrequency} Гц, кадр {device.FrameDurationMS} мс.");
        }

        void Update()
        {
            if (session == null) return;

            // Собственное действие заменяется общим, как только появится
            // менеджер перепривязки.
            if (ownsTalkAction && InputRebindingManager.Instance != null)
            {
                // Checked every frame because the rebinding manager may appear after Initialize.
                ApplyTalkBinding();
            }

            // Uses real time, so peer timeouts still run while time is scaled or paused.
            client.Tick(Time.realtimeSinceStartupAsDouble);

            // CanTransmit is checked again because the gate's state is only refreshed when a frame
            // arrives; without this the mark could stay on after a disconnect.
            bool transmitting = gate.IsTransmitting && CanTransmit();
            if (transmitting != wasTransmitting)
            {
                wasTransmitting = transmitting;
                GameLog.Trace(Category, transmitting ? "передача началась." : "передача закончилась.");
                TransmittingChanged?.Invoke(transmitting);
            }

            // Уровень микрофона — у собственного персонажа, чтобы его индикатор
            // шевелился вместе с речью и замирал на тишине, как у остальных.
            PlayerVoice localVoice = PlayerVoice.FindLocal();
            if (localVoice != null)
            {
                // Called every frame so that the local hold timer is refreshed only while
                // transmitting.
                localVoice.ReportLocal(transmitting, gate.Level);
            }

            // Громкость голоса меняется живьём.
            foreach (PlayerVoice peer in PlayerVoice.All)
            {
                // Cheap to call every frame: Configure reapplies parameters only when they change,
                // while volume is always written.
                peer.Configure(parameters, settings.OthersVolume);
            }
        }

        GUIStyle onAirStyle;

        /// <summary>
        /// Отметка, что идёт передача: над собственным персонажем индикатор
        /// не рисуется.
        /// </summary>
        void OnGUI()
        {
            // Uses the state from the last Update, so the mark matches the event that was just
            // raised.
            if (!wasTransmitting) return;

            if (onAirStyle == null)
            {
                onAirStyle = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    fontSize = 16,
                };
            }

            Color old = GUI.color;
            GUI.color = new Color(1f, 0.35f, 0.3f);
            GUI.Label(new Rect(20f, Screen.height - 60f, 150f, 36f), "● В ЭФИРЕ", onAirStyle);
            GUI.color = old;
        }

        /// <summary>Состояние передачи на прошлом кадре, чтобы сообщать только о переходе.</summary>
        bool wasTransmitting;

        void OnDestroy()
        {
            if (settings != null) settings.Changed -= ApplySettings;
            server?.Stop();
            session?.Dispose();
            device?.StopRecording();

            // Only an action this object created is disposed; a shared one belongs to the
            // rebinding manager.
            if (ownsTalkAction) talkAction.Dispose();

            if (Instance == this) Instance = null;
        }

        static string Short(string playerId)
        {
            // Ids are shortened to 8 characters for logs only.
            return playerId != null && playerId.Length > 8 ? playerId.Substring(0, 8) : playerId;
        }
    }
}
