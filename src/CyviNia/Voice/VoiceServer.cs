using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace CyviNia.Voice
{
    /// <summary>
    /// Серверный маршрутизатор голоса: принимает кадры клиентов и рассылает их
    /// слушателям по маршруту канала через <see cref="VoiceRouter"/>, ведя
    /// статистику по парам «кто говорит → кому».
    /// </summary>
    public sealed class VoiceServer
    {
        /// <summary>Состояние одной пары «кто говорит → кому» — для наблюдения.</summary>
        public sealed class PairStats
        {
            public string speakerId;
            public string listenerId;
            public bool forwarding;
            public float distance;
            /// <summary>Кадры, разосланные этой паре.</summary>
            public int forwarded;
            /// <summary>Кадры, не пересланные по решению маршрута.</summary>
            public int dropped;
            /// <summary>Когда от говорящего в последний раз пришёл кадр.</summary>
            public double lastFrameAt;
        }

        private const string Category = "Voice";

        private readonly System.Func<GameSession> session;
        private readonly VoiceRouter router;
        private readonly Dictionary<(string speaker, string listener), PairStats> pairs =
            new Dictionary<(string speaker, string listener), PairStats>();
        private readonly HashSet<VoiceChannel> missingRoutes = new HashSet<VoiceChannel>();

        /// <summary>Зарегистрированные пары «кто → кому» — только для наблюдения.</summary>
        public System.Collections.Generic.IReadOnlyCollection<PairStats> Pairs => pairs.Values;

        /// <summary>Кадры, отброшенные сервером ещё на входе: нет сеанса или
        /// авторизации подключения, говорящий не найден, отключён или прислал кадр
        /// не со своего подключения, либо у канала нет маршрута.</summary>
        public int RejectedFrames { get; private set; }

        /// <summary>Маршрутизатор запущен, кадры разбираются и рассылаются.</summary>
        public bool IsRunning { get; private set; }

        public event System.Action OnServerStart;
        public event System.Action OnServerStop;

        public VoiceServer(System.Func<GameSession> session, VoiceRouter router)
        {
            this.session = session;
            this.router = router;
        }

        /// <summary>Начинает маршрутизацию — только на сервере.</summary>
        public void Start()
        {
            // The true flag lets Mirror require an authenticated connection for this message.
            NetworkServer.ReplaceHandler<VoiceUpMessage>(OnVoiceUp, true);
            // Restarting resets all statistics. Stop clears only the pairs, so rejected counts and
            // warned channels survive until the next Start.
            pairs.Clear();
            missingRoutes.Clear();
            RejectedFrames = 0;
            IsRunning = true;
            GameLog.Info(Category, "сервер голоса запущен.");
            OnServerStart?.Invoke();
        }

        /// <summary>Снимает обработчик и чистит статистику пар. Если сервер
        /// не запущен, ничего не делает.</summary>
        public void Stop()
        {
            // A second Stop does nothing, so OnServerStop fires once per run.
            if (!IsRunning) return;

            NetworkServer.UnregisterHandler<VoiceUpMessage>();
            pairs.Clear();
            IsRunning = false;
            GameLog.Info(Category, "сервер голоса остановлен.");
            OnServerStop?.Invoke();
        }

        /// <summary>Принимает кадр и рассылает его по маршруту канала.</summary>
        private void OnVoiceUp(NetworkConnectionToClient conn, VoiceUpMessage message)
        {
            var current = session();
            var state = current?.State;
            var auth = conn.authenticationData as SessionAuthData;
            // Either a missing session state or an unauthenticated connection rejects the frame
            // before any lookup.
            if (state == null || auth == null)
            {
                RejectedFrames++;
                return;
            }

            var speaker = state.FindPlayer(auth.playerId);
            // Comparing against the session's connection for this player rejects frames sent from
            // any other connection that carries the same player id.
            if (speaker == null || !speaker.isConnected || current.FindConnection(speaker.playerId) != conn)
            {
                RejectedFrames++;
                return;
            }

            if (!router.TryGet(message.channel, out var route))
            {
                // Предупреждение о канале без маршрута пишется один раз на канал.
                if (missingRoutes.Add(message.channel))
                    GameLog.Warning(Category, $"нет маршрута для канала {message.channel} — кадры отбрасываются.");
                RejectedFrames++;
                return;
            }

            // One message instance is built per frame and sent to every forwarded listener.
            var downstream = new VoiceDownMessage
            {
                playerId = speaker.playerId,
                channel = message.channel,
                timestamp = message.timestamp,
                frequency = message.frequency,
                channelCount = message.channelCount,
                samples = message.samples,
            };

            // Время прихода кадра, общее для всех слушателей.
            double frameRealtime = Time.realtimeSinceStartupAsDouble;
            foreach (var listener in state.players)
            {
                // The speaker never hears itself, and disconnected players get no statistics
                // entry.
                if (listener == speaker || !listener.isConnected) continue;

                var connection = current.FindConnection(listener.playerId);
                // Listeners without an authenticated connection are skipped before the route runs,
                // so they are counted neither as forwarded nor as dropped.
                if (connection == null || !connection.isAuthenticated) continue;

                bool forward = route.ShouldForward(speaker, listener, out float distance);
                var stats = Track(speaker, listener, forward, distance, message.channel);
                stats.lastFrameAt = frameRealtime;
                if (forward)
                {
                    stats.forwarded++;
                    // Voice goes on the unreliable channel, so lost frames are not resent.
                    connection.Send(downstream, Channels.Unreliable);
                }
                else
                {
                    stats.dropped++;
                }
            }
        }

        /// <summary>Возвращает запись пары, заводит её при первом кадре и
        /// фиксирует смену режима пересылки в логе.</summary>
        private PairStats Track(PlayerState speaker, PlayerState listener, bool forward,
                                float distance, VoiceChannel channel)
        {
            var key = (speaker.playerId, listener.playerId);
            if (!pairs.TryGetValue(key, out var stats))
            {
                stats = new PairStats
                {
                    speakerId = speaker.playerId,
                    listenerId = listener.playerId,
                    // Обратное начальное значение, чтобы первый режим пары попал в лог.
                    forwarding = !forward,
                };
                pairs.Add(key, stats);
            }

            stats.distance = distance;
            // Logging happens only when the mode flips, not for every frame.
            if (stats.forwarding != forward)
            {
                stats.forwarding = forward;
                GameLog.Info(Category, forward
                    ? $"{speaker.name} → {listener.name}: пересылка ({channel}), дистанция {distance:0.0} м."
                    : $"{speaker.name} → {listener.name}: НЕ пересылается ({channel}), дистанция {distance:0.0} м.");
            }
            return stats;
        }
    }
}
