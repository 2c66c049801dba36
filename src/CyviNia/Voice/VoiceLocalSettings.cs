using System;
using UnityEngine;

namespace CyviNia.Voice
{
    /// <summary>
    /// Локальные настройки голосового чата: как ведётся разговор и громкости.
    /// Создаётся через меню «Game → Voice Local Settings».
    /// </summary>
    [CreateAssetMenu(fileName = "VoiceLocalSettings", menuName = "Game/Voice Local Settings")]
    public class VoiceLocalSettings : ScriptableObject
    {
        public const string DefaultTalkBinding = "<Keyboard>/v";

        [Tooltip("По кнопке или активация голосом.")]
        [SerializeField] private VoiceActivationMode mode = VoiceActivationMode.PushToTalk;

        [Tooltip("Путь привязки Input System для клавиши разговора.")]
        [SerializeField] private string talkBinding = DefaultTalkBinding;

        [Tooltip("Имя микрофона. Пусто — системный по умолчанию.")]
        [SerializeField] private string microphone = string.Empty;

        [Tooltip("Чувствительность активации голосом: 0 — нужен громкий голос, 1 — срабатывает на тихий.")]
        [SerializeField, Range(0f, 1f)] private float voiceActivationSensitivity = 0.5f;

        [Tooltip("Громкость голосов других игроков.")]
        [SerializeField, Range(0f, 1f)] private float othersVolume = 1f;

        /// <summary>Срабатывает при изменении значения или правке asset-а в редакторе.</summary>
        public event Action Changed;

        public VoiceActivationMode Mode { get => mode; set => Set(ref mode, value); }

        /// <summary>
        /// The setter stores the raw value, so assigning null or an empty string reads back as the
        /// default binding.
        /// </summary>
        public string TalkBinding { get => string.IsNullOrEmpty(talkBinding) ? DefaultTalkBinding : talkBinding; set => Set(ref talkBinding, value); }
        /// <summary>
        /// Null is stored as empty, which the tooltip treats as the system default microphone.
        /// </summary>
        public string Microphone { get => microphone ?? string.Empty; set => Set(ref microphone, value ?? string.Empty); }
        /// <summary>
        /// Clamping happens before the comparison, so setting 1.7 when the value is already 1
        /// stores 1 and raises nothing.
        /// </summary>
        public float VoiceActivationSensitivity { get => voiceActivationSensitivity; set => Set(ref voiceActivationSensitivity, Mathf.Clamp01(value)); }
        public float OthersVolume { get => othersVolume; set => Set(ref othersVolume, Mathf.Clamp01(value)); }

        void Set<T>(ref T field, T value)
        {
            // Assigning the current value raises no Changed. Floats are compared exactly, so any
            // tiny difference still notifies.
            if (Equals(field, value)) return;
            field = value;
            Changed?.Invoke();
        }

        void OnValidate()
        {
            // При правке в инспекторе — явный сигнал (значения могли и не
            // измениться через Set, но подписчики обновят состояние).
            Changed?.Invoke();
        }
    }
}
