/*
 * Client side of voice over Mirror. Start registers the handler for VoiceDownMessage and takes the
 * local player's id as ID. Each frame from another player is counted per sender, raising
 * OnPeerJoined on its first frame, and is passed on through OnReceivedPeerAudioFrame. Tick must be
 * called every frame: it drops senders silent longer than peerTimeout and raises OnPeerLeft.
 * SendAudioFrame sends already-encoded frames over the unreliable channel. Stop unregisters the
 * handler and raises OnPeerLeft for every known peer before OnLeft.
 */
using Adrenak.UniVoice;
using Mirror;
using System;
using System.Collections.Generic;

namespace CyviNia.Voice
{
    /// <summary>
    /// Сторона подключения к серверу голоса. Сам звук пересылает сервер.
    /// </summary>
    public sealed class VoiceClient : IAudioClient<string>, IDisposable
    {
        const string Category = "Voice";

        /// <summary>С запасом под оболочку сообщения.</summary>
        const int MessageOverhead = 64;

        readonly Func<string> localPlayerId;
        readonly double peerTimeout;
        /// <summary>
        /// Set after the first oversized frame is logged and never cleared here, so that warning
        /// appears at most once per instance.
        /// </summary>
        bool oversizeReported;

        public VoiceClient(Func<string> localPlayerId, double peerTimeout)
        {
            this.localPlayerId = localPlayerId;
            this.peerTimeout = peerTimeout;
            PeerIDs = new List<string>();
            YourVoiceSettings = new VoiceSettings();
        }

        /// <summary>
        /// Running means ID is set. If localPlayerId returns null, Start still registers the
        /// handler, but receiving and sending ignore everything.
        /// </summary>
        public bool IsRunning => ID != null;

        /// <summary>По какому каналу отправлять кадры.</summary>
        public VoiceChannel Channel { get; set; } = VoiceChannel.Proximity;

        public string ID { get; private set; }
        public List<string> PeerIDs { get; }
        public VoiceSettings YourVoiceSettings { get; private set; }

        /// <summary>Кадров отправлено с запуска, для хода связи.</summary>
        public int SentFrames { get; private set; }

        /// <summary>Размер последнего полезного содержимого, байт.</summary>
        public int LastSentBytes { get; private set; }

        /// <summary>Состояние каждого игрока, который сейчас говорит.</summary>
        public sealed class PeerStats
        {
            public double lastFrameAt;
            public int frames;
            public VoiceChannel channel;
        }

        /// <summary>
        /// Keys always match PeerIDs: both are filled together in OnVoiceDown and emptied together
        /// in Tick and Stop.
        /// </summary>
        readonly Dictionary<string, PeerStats> peerStats = new Dictionary<string, PeerStats>();

        /// <summary>Состояние игрока, или false, если тот сейчас молчит.</summary>
        public bool TryGetPeerStats(string playerId, out PeerStats stats)
        {
            return peerStats.TryGetValue(playerId, out stats);
        }

        public event Action<string, List<string>> OnJoined;
        public event Action OnLeft;
        public event Action<string> OnPeerJoined;
        public event Action<string> OnPeerLeft;
        public event Action<string, AudioFrame> OnReceivedPeerAudioFrame;

        public void Start()
        {
            if (IsRunning)
            {
                // Restarting goes through Stop, so peers from the previous run receive OnPeerLeft
                // before OnJoined fires again.
                Stop();
            }

            // ReplaceHandler lets Start run repeatedly without a duplicate-registration error.
            // Messages are handled only on an authenticated connection.
            NetworkClient.ReplaceHandler<VoiceDownMessage>(OnVoiceDown, requireAuthentication: true);

            ID = localPlayerId();
            SentFrames = 0;
            GameLog.Info(Category, $"клиент голоса запущен, ID {ID}.");
            OnJoined?.Invoke(ID, PeerIDs);
        }

        public void Stop()
        {
            if (!IsRunning) return;

            NetworkClient.UnregisterHandler<VoiceDownMessage>();
            ID = null;

            YourVoiceSettings = new VoiceSettings();

            // Copied before clearing, so OnPeerLeft handlers already see empty lists and can
            // safely change PeerIDs.
            List<string> peers = new List<string>(PeerIDs);
            PeerIDs.Clear();
            peerStats.Clear();

            foreach (string peer in peers) OnPeerLeft?.Invoke(peer);

            GameLog.Info(Category, "клиент голоса остановлен.");
            OnLeft?.Invoke();
        }

        // ---------------------------------------------------------------------
        // Приём
        // ---------------------------------------------------------------------

        /// <summary>
        /// Вызывать раз в кадр. UniVoice считает отсутствие кадров тишиной
        /// и не сообщает, что игрок вышел, поэтому таймаут считаем сами.
        /// </summary>
        public void Tick(double now)
        {
            if (!IsRunning) return;

            // A reused buffer. Expired ids are collected first because removing from peerStats
            // while enumerating it would throw.
            expired.Clear();

            foreach (KeyValuePair<string, PeerStats> pair in peerStats)
            {
                // With peerTimeout 3 and the last frame at 10.0, a Tick at 13.1 gives 3.1 > 3 and
                // removes the peer. At exactly 13.0 the peer stays.
                if (now - pair.Value.lastFrameAt > peerTimeout) expired.Add(pair.Key);
            }

            foreach (string peer in expired)
            {
                peerStats.Remove(peer);
                PeerIDs.Remove(peer);
                OnPeerLeft?.Invoke(peer);
            }
        }

        readonly List<string> expired = new List<string>();

        void OnVoiceDown(VoiceDownMessage message)
        {
            // Frames without a sender id, and the server echoing our own id, are dropped.
            if (!IsRunning || string.IsNullOrEmpty(message.playerId) || message.playerId == ID) return;
            if (message.samples == null) return;

            // A first frame, or the first frame after a timeout removed the peer, registers it
            // again with fresh stats.
            if (!peerStats.TryGetValue(message.playerId, out PeerStats stats))
            {
                stats = new PeerStats();
                peerStats.Add(message.playerId, stats);
                PeerIDs.Add(message.playerId);
                OnPeerJoined?.Invoke(message.playerId);
            }

            // Stamped with realtimeSinceStartupAsDouble, so Tick's now must come from the same
            // clock.
            stats.lastFrameAt = UnityEngine.Time.realtimeSinceStartupAsDouble;
            stats.frames++;
            stats.channel = message.channel;

            OnReceivedPeerAudioFrame?.Invoke(message.playerId, new AudioFrame
            {
                timestamp = message.timestamp,
                frequency = message.frequency,
                channelCount = message.channelCount,
                samples = message.samples,
            });
        }

        // ---------------------------------------------------------------------
        // Отправка
        // ---------------------------------------------------------------------

        /// <summary>
        /// Отправляет кадр, сжатый Opus, на сервер. Отправителя сервер указывает сам.
        /// </summary>
        public void SendAudioFrame(AudioFrame frame)
        {
            if (!IsRunning || !NetworkClient.isConnected) return;
            if (frame.samples == null || frame.samples.Length == 0) return;

            // Голос идёт по ненадёжному каналу: кадр должен влезать в один пакет.
            int limit = NetworkMessages.MaxContentSize(Channels.Unreliable) - MessageOverhead;
            if (frame.samples.Length > limit)
            {
                if (!oversizeReported)
                {
                    oversizeReported = true;
                    GameLog.Warning(Category, $"кадр {frame.samples.Length} Б больше предела ненадёжного канала ({limit} Б) — отброшен.");
                }

                return;
            }

            // The sender id is not sent; the server adds it. channelCount is narrowed to a byte.
            NetworkClient.Send(new VoiceUpMessage
            {
                channel = Channel,
                timestamp = frame.timestamp,
                frequency = frame.frequency,
                channelCount = (byte)frame.channelCount,
                samples = frame.samples,
            }, Channels.Unreliable);

            // Counted only after a send. Start resets SentFrames, but LastSentBytes keeps its last
            // value.
            SentFrames++;
            LastSentBytes = frame.samples.Length;
        }

        /// <summary>Локального уровня управления звуком пока нет.</summary>
        public void SubmitVoiceSettings()
        {
        }

        public void UpdateVoiceSettings(Action<VoiceSettings> modification)
        {
            // The change is applied to the current YourVoiceSettings object in place; a null
            // action changes nothing.
            modification?.Invoke(YourVoiceSettings);
            SubmitVoiceSettings();
        }

        public void Dispose()
        {
            // Disposal is just Stop, so it does nothing if the client is not running.
            Stop();
        }
    }
}
