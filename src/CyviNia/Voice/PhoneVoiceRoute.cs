using UnityEngine;

namespace CyviNia.Voice
{
    /// <summary>
    /// Маршрут телефонного канала: кадры никому не пересылаются; дистанция
    /// вычисляется только для статистики.
    /// </summary>
    public sealed class PhoneVoiceRoute : IVoiceRoute
    {
        public bool ShouldForward(PlayerState speaker, PlayerState listener, out float distance)
        {
            // The distance is filled in only so pair statistics and logs show it; it never affects
            // delivery.
            distance = Vector3.Distance(speaker.position, listener.position);
            // Every listener is counted as dropped for this channel.
            return false;
        }
    }
}
