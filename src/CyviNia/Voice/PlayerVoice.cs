using Adrenak.UniMic;
using Adrenak.UniVoice;
using Adrenak.UniVoice.Utils;
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyviNia.Voice
{
    /// <summary>
    /// Голос игрока внутри мира. Вешается на тот же корневой объект, что и
    /// PlayerController, рядом с его NetworkIdentity.
    ///
    /// Одна точка, одно место озвучки: AudioSource с трёхмерным звуком
    /// и StreamedAudioSource, который проигрывает присланный звук.
    /// </summary>
    [RequireComponent(typeof(PlayerController))]
    public class PlayerVoice : MonoBehaviour
    {
        [Tooltip("Точка на уровне рта с AudioSource и StreamedAudioSource.")]
        [SerializeField] Transform mouth;

        /// <summary>Сколько после последнего кадра считать, что игрок ещё говорит.</summary>
        const float SpeakingHold = 0.25f;

        /// <summary>Скорость, с которой индикатор возвращается из пика обратно к потоку.</summary>
        const float LevelSmoothing = 12f;

        // ---------------------------------------------------------------------
        // Реестр голосов игроков.
        // ---------------------------------------------------------------------

        static readonly List<PlayerVoice> all = new List<PlayerVoice>();
        /// <summary>
        /// Registry of enabled voices: a voice is added in OnEnable and removed in OnDisable, so a
        /// disabled player is never found by Find or visited by the volume loop.
        /// </summary>
        public static IReadOnlyList<PlayerVoice> All => all;

        /// <summary>
        /// Срабатывает у любого игрока — в том числе у локального.
        /// </summary>
        public static event Action<PlayerVoice, bool, float> AnySpeakingChanged;

        // ---------------------------------------------------------------------
        // Состояние
        // ---------------------------------------------------------------------

        PlayerController controller;
        AudioSource source;
        StreamedAudioSource stream;

        /// <summary>Какие параметры уже записаны в источник — чтобы не делать это на каждый кадр.</summary>
        VoiceParameters appliedParameters;

        /// <summary>Момент последнего кадра; от него считается говорение.</summary>
        float lastVoiceAt = float.NegativeInfinity;

        /// <summary>Уровень, к которому индикатор стремится после плавного затухания.</summary>
        float targetLevel;

        public string PlayerId => controller != null ? controller.PlayerId : null;
        public bool IsLocal => controller != null && controller.isLocalPlayer;

        /// <summary>Говорит ли игрок прямо сейчас.</summary>
        public bool IsSpeaking { get; private set; }

        /// <summary>Громкость голоса, RMS.</summary>
        public float Level { get; private set; }

        /// <summary>Точка на уровне рта.</summary>
        public Transform Mouth => mouth != null ? mouth : transform;

        /// <summary>Источник, через который звучит голос.</summary>
        public AudioSource Source => source;

        public event Action<bool, float> SpeakingChanged;

        /// <summary>
        /// Linear search over enabled voices. Null or empty ids return null at once, so a player
        /// whose controller has no id yet is never matched.
        /// </summary>
        public static PlayerVoice Find(string playerId)
        {
            if (string.IsNullOrEmpty(playerId)) return null;

            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].PlayerId == playerId) return all[i];
            }

            return null;
        }

        /// <summary>Голос локального игрока, или null.</summary>
        public static PlayerVoice FindLocal()
        {
            // Only the local player's identity is looked at; returns null before the client has
            // spawned its player or when it lacks a PlayerVoice.
            NetworkIdentity local = NetworkClient.localPlayer;
            return local != null ? local.GetComponent<PlayerVoice>() : null;
        }

        /// <summary>
        /// The mouth's AudioSource and StreamedAudioSource are reused when present and added
        /// otherwise, so both always sit on the same object. Without a mouth they go on the root.
        /// </summary>
        void Awake()
        {
            controller = GetComponent<PlayerController>();

            GameObject go = Mouth.gameObject;
            source = go.GetComponent<AudioSource>();
            if (source == null) source = go.AddComponent<AudioSource>();

            stream = go.GetComponent<StreamedAudioSource>();
            if (stream == null) stream = go.AddComponent<StreamedAudioSource>();

            // Voice plays only from streamed frames, never by itself at load.
            source.playOnAwake = false;
        }

        void OnEnable()
        {
            all.Add(this);
        }

        void OnDisable()
        {
            all.Remove(this);
            // Dropping the speaking state on disable makes listeners always get a closing false,
            // so no indicator is left stuck on.
            SetSpeaking(false);
        }

        // ---------------------------------------------------------------------
        // Настройка источника
        // ---------------------------------------------------------------------

        /// <summary>
        /// Применяет параметры голоса и громкость чата. Дешёво, зовётся каждый кадр:
        /// параметры переписываются только при смене самого объекта.
        /// </summary>
        public void Configure(VoiceParameters parameters, float volume)
        {
            // Compared by reference: ApplyTo runs once per parameters asset. Edits to the same
            // asset at runtime are not reapplied until another asset is passed.
            if (parameters != null && parameters != appliedParameters)
            {
                parameters.ApplyTo(source);
                appliedParameters = parameters;
            }

            // The mixer group is assigned only while none is set, so a group set in the inspector
            // is kept and this fills in once a sound library exists.
            if (source.outputAudioMixerGroup == null && SoundLibrary.Active != null)
            {
                source.outputAudioMixerGroup = SoundLibrary.Active.VoiceGroup;
            }

            source.volume = volume;
        }

        // ---------------------------------------------------------------------
        // Голос
        // ---------------------------------------------------------------------

        /// <summary>Проигрывает присланный кадр.</summary>
        public void Feed(AudioFrame frame)
        {
            // Frames arrive as bytes after decoding; the level is measured on the same samples
            // that are played, so remote indicators follow what is heard.
            float[] samples = Bytes.BytesToFloats(frame.samples);
            stream.Feed(frame.frequency, frame.channelCount, samples);

            ReportLevel(VoiceLevel.Rms(samples));
        }

        /// <summary>
        /// Уровень локального микрофона, чтобы индикатор игрока замирал на тишине
        /// и вёл себя так же, как у остальных. Учитывает гейт: когда передачи нет,
        /// голос не говорит.
        /// </summary>
        public void ReportLocal(bool transmitting, float level)
        {
            // While the gate is closed nothing is reported, so the hold expires and the local
            // indicator goes quiet just like a remote one.
            if (transmitting) ReportLevel(level);
        }

        void ReportLevel(float level)
        {
            lastVoiceAt = Time.unscaledTime;
            targetLevel = level;
        }

        void Update()
        {
            // A player counts as speaking for 0.25 s after the last frame. With 20 ms frames, a
            // few lost packets do not make the indicator flicker.
            bool speaking = Time.unscaledTime - lastVoiceAt <= SpeakingHold;
            float target = speaking ? targetLevel : 0f;

            // Не дёргаем индикатор за каждым кадром и не позволяем ему
            // схлопываться до нуля между двумя пакетами.
            Level = Mathf.Lerp(Level, target, 1f - Mathf.Exp(-LevelSmoothing * Time.unscaledDeltaTime));

            // Exponential smoothing that does not depend on frame rate: at 60 fps, 1 - e^(-12/60)
            // ≈ 0.18 of the gap is closed each frame.
            SetSpeaking(speaking);
        }

        void SetSpeaking(bool speaking)
        {
            // Events fire only on a change, not every frame.
            if (IsSpeaking == speaking) return;

            IsSpeaking = speaking;
            SpeakingChanged?.Invoke(speaking, Level);
            AnySpeakingChanged?.Invoke(this, speaking, Level);
        }

        /// <summary>
        /// Индикатор над головой говорящего у других игроков. Над локальным
        /// игроком не рисуется.
        /// </summary>
        static GUIStyle indicatorStyle;

        void OnGUI()
        {
            // Nothing is drawn above your own head; the on-air mark in VoiceChat covers that case.
            if (!IsSpeaking || IsLocal) return;

            Camera cam = Camera.main;
            if (cam == null) return;

            Vector3 screen = cam.WorldToScreenPoint(Mouth.position + Vector3.up * 0.5f);
            // A point behind the camera has z <= 0 and would be mirrored onto the screen, so it is
            // skipped.
            if (screen.z <= 0f) return;

            if (indicatorStyle == null)
            {
                indicatorStyle = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                };
            }

            // Always at least one bar while speaking. For example, a level of -30 dB normalizes to
            // 0.5, giving ceil(2.5) = 3 bars.
            int bars = Mathf.Clamp(Mathf.CeilToInt(VoiceLevel.ToNormalized(Level) * 5f), 1, 5);
            string bar = "))) " + new string('|', bars);
            // GUI y runs downward and screen y runs upward, hence the flip. The 80x24 box is
            // centred half a metre above the mouth.
            Rect rect = new Rect(screen.x - 40f, Screen.height - screen.y - 12f, 80f, 24f);

            Color old = GUI.color;
            GUI.color = Color.green;
            GUI.Label(rect, bar, indicatorStyle);
            GUI.color = old;
        }
    }
}
