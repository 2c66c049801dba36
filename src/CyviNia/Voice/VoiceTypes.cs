using Mirror;

namespace CyviNia.Voice
{
    /// <summary>Канал голоса: рядом (по дистанции) или по телефону.</summary>
    public enum VoiceChannel { Proximity, Phone }

    /// <summary>Когда идёт передача: по кнопке или по голосу.</summary>
    public enum VoiceActivationMode { PushToTalk, VoiceActivity }

    /// <summary>Решает, доходит ли кадр говорящего до слушателя.</summary>
    public interface IVoiceRoute
    {
        bool ShouldForward(PlayerState speaker, PlayerState listener, out float distance);
    }

    /// <summary>Кадр голоса (Opus) от клиента на сервер; отправителя сервер берёт из подключения.</summary>
    public struct VoiceUpMessage : NetworkMessage
    {
        public VoiceChannel channel;
        public long timestamp;
        public int frequency;
        public byte channelCount;
        public byte[] samples;
    }

    /// <summary>Кадр голоса от сервера слушателю, с ID говорящего.</summary>
    public struct VoiceDownMessage : NetworkMessage
    {
        public string playerId;
        public VoiceChannel channel;
        public long timestamp;
        public int frequency;
        public byte channelCount;
        public byte[] samples;
    }
}
