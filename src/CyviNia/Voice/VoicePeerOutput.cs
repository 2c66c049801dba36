using Adrenak.UniVoice;
using System;

namespace CyviNia.Voice
{
    /// <summary>
    /// Голосовой выход одного удалённого игрока. Создаётся сессией UniVoice.
    ///
    /// Персонаж находится не в момент появления голоса, а при каждом кадре:
    /// кадры приходят без учёта того, уже загрузился ли персонаж у получателя.
    /// </summary>
    public sealed class VoicePeerOutput : IAudioOutput, IDisposable
    {
        PlayerVoice voice;

        public string PlayerId { get; set; }

        public PlayerVoice Voice
        {
            get
            {
                // Looked up again if the cached voice was destroyed or belongs to someone else,
                // which covers a character spawning after its voice arrives.
                if (voice == null || voice.PlayerId != PlayerId)
                {
                    voice = PlayerVoice.Find(PlayerId);
                }

                return voice;
            }
        }

        public void Feed(AudioFrame frame)
        {
            PlayerVoice target = Voice;
            // Frames are dropped until a character exists, and are never played through the local
            // player.
            if (target != null && !target.IsLocal) target.Feed(frame);
        }

        public void Dispose()
        {
            voice = null;
        }
    }
}
