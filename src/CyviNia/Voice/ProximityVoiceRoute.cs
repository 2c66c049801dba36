using System;
using UnityEngine;

namespace CyviNia.Voice
{
    /// <summary>
    /// Позиционный голос: кадр доходит слушателю, только если тот не дальше
    /// лимита пересылки.
    /// </summary>
    public sealed class ProximityVoiceRoute : IVoiceRoute
    {
        /// <summary>
        /// This is read on every frame, so a change to the limit takes effect without rebuilding
        /// the route.
        /// </summary>
        private readonly Func<float> forwardDistance;

        public ProximityVoiceRoute(Func<float> forwardDistance)
        {
            this.forwardDistance = forwardDistance;
        }

        /// <summary>Кадр пересылается, если дистанция между говорящим и слушателем
        /// не больше текущего лимита пересылки.</summary>
        public bool ShouldForward(PlayerState speaker, PlayerState listener, out float distance)
        {
            distance = Vector3.Distance(speaker.position, listener.position);
            // The limit is inclusive: with a limit of 20, a listener exactly 20 m away still
            // receives the frame.
            return distance <= forwardDistance();
        }
    }
}
