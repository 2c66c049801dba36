// Stand-in for Mirror's NetworkTime and NetworkLoop: the round trip time from pings every two seconds, and
// the player loop hooks that receive (EarlyUpdate) and send (PostLateUpdate).
using UnityEngine;

namespace Mirror
{
    public static class NetworkTime
    {
        internal static double Now => Time.realtimeSinceStartupAsDouble;
        public static double rtt { get; internal set; }
    }

    static class NetworkLoop
    {
        internal static void Hook()
        {
            PlayerLoop.EarlyUpdate -= EarlyUpdate;
            PlayerLoop.EarlyUpdate += EarlyUpdate;
            PlayerLoop.PostLateUpdate -= LateUpdate;
            PlayerLoop.PostLateUpdate += LateUpdate;
        }

        static void EarlyUpdate()
        {
            Transport.active?.Poll();
            // The host's in-process messages, until both sides have nothing left (a handshake takes a few rounds).
            for (int round = 0; round < 16 && (NetworkServer.localIncoming.Count > 0 || NetworkClient.localIncoming.Count > 0); round++)
            {
                NetworkServer.ProcessLocal();
                NetworkClient.ProcessLocal();
            }
        }

        static void LateUpdate()
        {
            NetworkServer.NetworkLateUpdate();
            NetworkClient.NetworkLateUpdate();
        }
    }
}
