namespace CyviNia.Voice
{
    /// <summary>
    /// Маршрутизатор реплик по каналам: для каждого канала хранит маршрут,
    /// решающий, каким слушателям пересылать кадры.
    /// </summary>
    public sealed class VoiceRouter
    {
        /// <summary>
        /// Channels without an entry have no route, and the server rejects their frames.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<VoiceChannel, IVoiceRoute> routes =
            new System.Collections.Generic.Dictionary<VoiceChannel, IVoiceRoute>();

        /// <summary>Заменяет маршрут канала.</summary>
        public void Register(VoiceChannel channel, IVoiceRoute route)
        {
            // A later registration for the same channel replaces the earlier route; there is one
            // route per channel.
            routes[channel] = route;
        }

        /// <summary>Маршрут канала или false, если маршрута нет.</summary>
        public bool TryGet(VoiceChannel channel, out IVoiceRoute route)
        {
            return routes.TryGetValue(channel, out route);
        }
    }
}
