// Stand-in for UniVoice's ClientSession: input -> input filters -> client; per peer: filters -> output.
using System;
using System.Collections.Generic;

namespace Adrenak.UniVoice
{
    public class ClientSession<T> : IDisposable
    {
        readonly IAudioClient<T> client;
        readonly IAudioInput input;
        readonly Func<IAudioOutput> outputFactory;
        readonly List<Func<IAudioFilter>> outputFilterFactories = new List<Func<IAudioFilter>>();
        readonly Dictionary<T, List<IAudioFilter>> peerFilters = new Dictionary<T, List<IAudioFilter>>();

        public List<IAudioFilter> InputFilters { get; } = new List<IAudioFilter>();
        public Dictionary<T, IAudioOutput> PeerOutputs { get; } = new Dictionary<T, IAudioOutput>();

        public ClientSession(IAudioClient<T> client, IAudioInput input, Func<IAudioOutput> outputFactory)
        {
            this.client = client;
            this.input = input;
            this.outputFactory = outputFactory;
            input.OnFrameReady += OnInputFrame;
            client.OnPeerJoined += OnPeerJoined;
            client.OnPeerLeft += OnPeerLeft;
            client.OnReceivedPeerAudioFrame += OnPeerFrame;
        }

        // Each peer gets its own filter made by the factory (codec state is per speaker).
        public void AddOutputFilter<TFilter>(Func<TFilter> factory) where TFilter : IAudioFilter
        {
            outputFilterFactories.Add(() => factory());
        }

        static bool RunFilters(List<IAudioFilter> filters, ref AudioFrame frame)
        {
            foreach (IAudioFilter filter in filters)
            {
                frame = filter.Run(frame);
                // A filter that returns null samples ends the chain, so nothing is sent or fed;
                // the encode filter does this until a 20 ms packet is buffered.
                if (frame.samples == null) return false;
            }
            return true;
        }

        void OnInputFrame(AudioFrame frame)
        {
            if (RunFilters(InputFilters, ref frame)) client.SendAudioFrame(frame);
        }

        void OnPeerJoined(T peer)
        {
            // A repeated join disposes the peer's old output and drops its filters before new ones
            // are made.
            OnPeerLeft(peer);
            PeerOutputs[peer] = outputFactory();
            peerFilters[peer] = outputFilterFactories.ConvertAll(make => make());
        }

        void OnPeerLeft(T peer)
        {
            if (PeerOutputs.Remove(peer, out IAudioOutput output)) (output as IDisposable)?.Dispose();
            peerFilters.Remove(peer);
        }

        void OnPeerFrame(T peer, AudioFrame frame)
        {
            if (!PeerOutputs.TryGetValue(peer, out IAudioOutput output)) return;
            if (RunFilters(peerFilters[peer], ref frame)) output.Feed(frame);
        }

        public void Dispose()
        {
            input.OnFrameReady -= OnInputFrame;
            client.OnPeerJoined -= OnPeerJoined;
            client.OnPeerLeft -= OnPeerLeft;
            client.OnReceivedPeerAudioFrame -= OnPeerFrame;
            foreach (T peer in new List<T>(PeerOutputs.Keys)) OnPeerLeft(peer);
        }
    }
}
