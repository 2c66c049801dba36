/*
 * Drives voice chat end to end on separate start processes over loopback, and checks its rules in
 * process on the shared test scene. For a process test, Wav writes the microphone's sound and
 * Start launches a start with it. HostAndClient pairs a host with a client, and Screen reads each
 * side's panel so Sent and regexes can parse its counters. WaitUntil and PlayProcess.WaitFor bound
 * every wait. The in-process tests use TestScene, VoiceChat.Instance and Mirror's local
 * connection. Each puts back what it changed (authentication, session players, the handler's
 * server, peers), so the scene stays usable for the next test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Adrenak.UniVoice;
using Adrenak.UniVoice.Filters;
using Adrenak.UniVoice.Utils;
using CyviNia.Voice;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Issue 8's jobs with start processes on loopback (ports 7851-7854), each microphone playing a WAV the test writes;
// then the rules: the gate, the routes, the server's refusals and the client's peer timeout and oversize drop, in
// process through the start's scene.
public class VoiceTests
{
    /// <summary>
    /// Screen counts how often this text appears in the output to tell when a new dump has reached
    /// it.
    /// </summary>
    const string ScreenEnd = "Лог (F8 — метка)";

    /// <summary>A 16-bit PCM WAV of a 440 Hz tone followed by silence; the microphone plays it in a loop.</summary>
    static string Wav(double tone, double silence)
    {
        // The WAV is 16 kHz mono with 2 bytes a sample. Wav(0.3, 0.7) gives 4800 tone samples and
        // 16000 in all, a one-second loop of 32000 data bytes.
        const int rate = 16000;
        int toneSamples = (int)(tone * rate), count = toneSamples + (int)(silence * rate);
        // Each call gets its own temporary folder, so two processes never share one file.
        string path = Path.Combine(Directory.CreateTempSubdirectory("voice-wav-").FullName, "mic.wav");
        using var writer = new BinaryWriter(File.Create(path));
        // The header fields in order are: the RIFF size (36 header bytes plus the data, 32036 for
        // the example), a 16-byte fmt chunk, PCM format 1, one channel, the rate, byte rate
        // rate*2, block align 2, 16 bits, and then the data size.
        writer.Write("RIFF"u8); writer.Write(36 + count * 2); writer.Write("WAVEfmt "u8); writer.Write(16);
        writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2);
        writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(count * 2);
        // A peak of 10000 out of 32767 gives an RMS of about 7071, roughly -13 dB of full scale;
        // that is why the host's level check below expects more than -40 dB.
        for (int i = 0; i < count; i++) writer.Write((short)(i < toneSamples ? 10000 * Math.Sin(2 * Math.PI * 440 * i / rate) : 0));
        return path;
    }

    /// <summary>A start process with its microphone (MIC_WAV, or MIC_NONE) and voice settings in its data folder.</summary>
    static PlayProcess Start(int port, int? slot, string wav, string settings = null, bool noMic = false)
    {
        string dataDir = Directory.CreateTempSubdirectory("voice-play-").FullName;
        // Without settings no file is written, and the start keeps whatever it reads when the file
        // is absent.
        if (settings != null) File.WriteAllText(Path.Combine(dataDir, "VoiceLocalSettings.json"), settings);
        // MIC_WAV is empty when no WAV is given, and MIC_NONE is 1 only for a start that should
        // have no microphone at all.
        var process = new PlayProcess(port, slot, dataDir, ("MIC_WAV", wav ?? ""), ("MIC_NONE", noMic ? "1" : ""));
        // A host (no slot) is ready once its match starts. A slotted start also tries to host on
        // the same port, so its failed listen marks it ready to be told to connect.
        process.WaitFor(slot == null ? "[Match] MatchStarted" : "Server could not listen");
        process.Send("!press F3");
        return process;
    }

    static (PlayProcess host, PlayProcess client) HostAndClient(int port, string hostWav, string clientWav,
        string hostSettings = null, string clientSettings = null, bool clientNoMic = false)
    {
        // The host must be listening before the client starts, or the client's own listen would
        // take the port.
        PlayProcess host = Start(port, null, hostWav, hostSettings);
        PlayProcess client = Start(port, 2, clientWav, clientSettings, clientNoMic);
        // Until this command the client runs on its own. The method returns only after the host
        // has admitted it as Player 2.
        client.Send("net.forceclient localhost");
        host.WaitFor("[Match] PlayerJoined: Player 2");
        return (host, client);
    }

    /// <summary>
    /// Polls every 50 ms for up to 15 seconds and puts the process's whole output into the timeout
    /// message. done runs once per poll, so a callback with side effects repeats them each time.
    /// </summary>
    static void WaitUntil(Func<bool> done, PlayProcess process, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > 15) throw new TimeoutException($"{what}. Output:\n{process.Output}");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// The part is escaped so it matches literally. Matches do not overlap.
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    /// <summary>The text on the process's screen (its panel open), with what it logged since the last call.</summary>
    static string Screen(PlayProcess process)
    {
        // The output only grows, so whatever follows this snapshot is what the process printed
        // from now on.
        string before = process.Output;
        process.Send("!screen");
        // Counts are compared rather than just searching for the end text, because earlier dumps
        // already contain it.
        WaitUntil(() => Count(process.Output, ScreenEnd) > Count(before, ScreenEnd), process, "no screen");
        return process.Output.Substring(before.Length);
    }

    /// <summary>
    /// Reads the first sent-frames counter in the text. If there is none, the group is empty and
    /// int.Parse throws, which fails the test.
    /// </summary>
    static int Sent(string screen) => int.Parse(Regex.Match(screen, @"Отправлено кадров: (\d+)").Groups[1].Value);

    /// <summary>
    /// WaitFor returns the matching line. The eight word characters after "ID" are how the other
    /// side names this peer on its screen.
    /// </summary>
    static string ShortId(PlayProcess process) =>
        Regex.Match(process.WaitFor("[Voice] клиент голоса запущен, ID "), @"ID (\w{8})").Groups[1].Value;

    [Fact]
    public void Push_to_talk_on_the_client_sends_opus_frames_while_V_is_held_and_the_host_forwards_and_plays_them()
    {
        string tone = Wav(0.5, 0);
        // Both sides play a 0.5-second tone with no silence, so the microphone signal never drops
        // while V is held.
        var (host, client) = HostAndClient(7851, tone, tone);
        using (host)
        using (client)
        {
            Thread.Sleep(300);
            // Nothing has been held yet, so the client must not have sent a single frame.
            Assert.Equal(0, Sent(Screen(client)));

            // Holds V for three seconds. The screen read 1.2 seconds later falls inside that
            // window.
            client.Send("!hold V 3");
            Thread.Sleep(1200);
            string onAir = Screen(client);
            Assert.Contains("● В ЭФИРЕ", onAir);
            Assert.Contains("Голос: по кнопке (V), передача: ДА", onAir);
            // At 20 ms a frame, 1.2 seconds is about 60 frames; the range leaves room for start-up
            // and timing.
            Assert.InRange(Sent(onAir), 10, 200);

            string heard = Screen(host);
            // 7.1 m is the distance between the two players where they stand after joining, inside
            // the forwarding limit.
            Assert.Contains("[Voice] Player 2 → Player 1: пересылка (Proximity), дистанция 7.1 м.", host.Output);
            Assert.Contains($"[Voice] голос {ShortId(client)} появился, персонаж найден.", host.Output);
            // Group 2 is the level, in dB, at which the host hears the client.
            Match peer = Regex.Match(heard, @"  \w{8}: 7\.1 м, голос: идёт \((\d+) кадр\.\), громкость 100%, уровень (-?\d+) dB");
            Assert.True(peer.Success, heard);
            Assert.True(int.Parse(peer.Groups[2].Value) > -40, heard);
            // The host's forwarding pair for the client must show some frames forwarded and none
            // dropped.
            Assert.Matches(@"→ \w{8}: пересылается, 7\.1 м, переслано [1-9]\d*, отброшено 0", heard);

            // Once V is up nothing more is sent.
            Thread.Sleep(2300);
            // By now 300 + 1200 + 2300 ms have passed, plus the screen reads, so the three-second
            // hold is over. Two reads 500 ms apart must then show the same count.
            string released = Screen(client);
            Thread.Sleep(500);
            string later = Screen(client);
            Assert.DoesNotContain("В ЭФИРЕ", later);
            Assert.Equal(Sent(released), Sent(later));
            Assert.Contains("Голос: по кнопке (V), передача: нет", later);
        }
    }

    [Fact]
    public void Voice_activity_set_in_the_data_folder_opens_the_gate_on_speech_and_not_on_silence()
    {
        const string activity = "{\"mode\": 1}";
        // Both starts get the same settings. Only the first has a tone, 0.3 s of it in each
        // one-second loop; the second gets no WAV.
        var (speaking, silent) = HostAndClient(7852, Wav(0.3, 0.7), null, activity, activity);
        using (speaking)
        using (silent)
        {
            Thread.Sleep(300);
            // first is read after start-up, so only frames from the next two seconds are counted.
            int first = Sent(Screen(speaking));
            Thread.Sleep(2000);
            string screen = Screen(speaking);
            Assert.Contains("Голос: голосом (чувств. 0.50, речь ", screen);
            // The tone is on for 30% of the time: about 30 of the 100 frames in two seconds pass the gate.
            Assert.InRange(Sent(screen) - first, 10, 70);

            string quiet = Screen(silent);
            // The start without a WAV detects no speech and sends nothing.
            Assert.Contains("Голос: голосом (чувств. 0.50, речь нет), передача: нет", quiet);
            Assert.Equal(0, Sent(quiet));
        }
    }

    [Fact]
    public void Beyond_the_forward_distance_the_host_drops_the_frames_and_its_pair_says_NET()
    {
        var (host, client) = HostAndClient(7853, Wav(0.5, 0), Wav(0.5, 0));
        using (host)
        using (client)
        {
            // Until the host has placed the new player at its landing point the move may be undone.
            WaitUntil(() =>
            {
                // The command is sent again on every poll, because the host may put the player
                // back until it has placed it. 60 m along x becomes 60.2 m from the host.
                client.Send("player.teleport 60 1 0");
                Thread.Sleep(300);
                return Screen(host).Contains(": 60.2 м, голос: нет");
            }, host, "no teleport");
            // V is pressed only after the move has held, so every frame is judged at 60.2 m.
            client.Send("!hold V 1.5");
            host.WaitFor("[Voice] Player 2 → Player 1: НЕ пересылается (Proximity), дистанция 60.2 м.");
            Thread.Sleep(1000);
            string screen = Screen(host);
            // The frames are dropped by the route, not refused: the refused counter stays 0 while
            // the pair's dropped count grows.
            Assert.Contains("Пересылка на хосте (предел 40 м), отклонено кадров: 0", screen);
            Assert.Matches(@"→ \w{8}: НЕТ, 60\.2 м, переслано 0, отброшено [1-9]\d*", screen);
            Assert.Matches(@"  \w{8}: 60\.2 м, голос: нет, громкость 0%", screen);
            // Because no frame got through, the host's listener never saw the client's voice
            // appear.
            Assert.DoesNotContain("появился", host.Output);
        }
    }

    [Fact]
    public void A_peer_silent_for_three_seconds_is_gone_on_the_listener_and_its_next_frame_brings_it_back()
    {
        var (host, client) = HostAndClient(7854, Wav(0.5, 0), Wav(0.5, 0));
        using (host)
        using (client)
        {
            // The ID is read before V is pressed, so the waits below can name this peer.
            string id = ShortId(client);
            client.Send("!hold V 0.5");
            host.WaitFor($"[Voice] голос {id} появился");
            // A 0.5 s hold plus 2 s of silence is still under the three-second limit, so the peer
            // must still be present. It then has five more seconds to be reported gone.
            Thread.Sleep(2000);
            Assert.DoesNotContain($"[Voice] голос {id} пропал.", host.Output);
            host.WaitFor($"[Voice] голос {id} пропал.", 5);

            // A new frame after the removal makes the peer appear again, so the join line is
            // counted twice.
            client.Send("!hold V 0.3");
            WaitUntil(() => Count(host.Output, $"[Voice] голос {id} появился") == 2, host, "no second join");
        }
    }

    [Fact]
    public void A_missing_named_microphone_falls_back_to_the_first_and_with_none_voice_only_listens()
    {
        // Port 7851 is used again because xUnit runs one class's tests one at a time. The host
        // names a microphone that is not there, and the client has no microphone at all.
        var (host, client) = HostAndClient(7851, Wav(0.5, 0), null, "{\"microphone\": \"USB Headset\"}", clientNoMic: true);
        using (host)
        using (client)
        {
            Assert.Contains("Warning: [Voice] микрофон «USB Headset» не найден — использую «Stand-in Microphone».", host.Output);
            Assert.Contains("[Voice] микрофон «Stand-in Microphone»: 48000 Гц, кадр 20 мс.", host.Output);
            Assert.Contains("Warning: [Voice] микрофонов нет — можно только слушать.", client.Output);

            // Both hold V, but only the host has a microphone. The client should hear the host
            // while sending nothing itself.
            host.Send("!hold V 1.5");
            client.Send("!hold V 1.5");
            client.WaitFor($"[Voice] голос {ShortId(host)} появился, персонаж найден.");
            Thread.Sleep(300);
            string screen = Screen(client);
            Assert.Contains("Микрофон: нет", screen);
            Assert.Equal(0, Sent(screen));
            Assert.Matches(@"  \w{8}: [^,]+, голос: идёт \(\d+ кадр\.\)", screen);
        }
    }

    // ---- rules ----

    static AudioFrame Frame(float amplitude)
    {
        // 960 samples at 48000 Hz is one 20 ms mono frame. 0.0576 rad a sample is 0.0576 × 48000 /
        // 2π ≈ 440 Hz.
        var samples = new float[960];
        for (int i = 0; i < samples.Length; i++) samples[i] = amplitude * MathF.Sin(i * 0.0576f);
        return new AudioFrame { frequency = 48000, channelCount = 1, samples = Bytes.FloatsToBytes(samples, samples.Length) };
    }

    /// <summary>
    /// A closed gate returns a frame whose samples are null.
    /// </summary>
    static bool Passes(VoiceGateFilter gate, float amplitude) => gate.Run(Frame(amplitude)).samples != null;

    [Fact]
    public void Gate_passes_push_to_talk_frames_only_while_held_and_voice_activity_by_the_sensitivity_threshold()
    {
        bool held = false, allowed = true;
        var mode = VoiceActivationMode.PushToTalk;
        // The gate reads the three lambdas on every frame, so changing the locals below changes
        // its decisions.
        var gate = new VoiceGateFilter(() => allowed, () => mode, () => held);
        Assert.False(Passes(gate, 0.3f));
        // The level is measured even while the gate stays shut. A sine with a peak of 0.3 has an
        // RMS of 0.3/√2 ≈ 0.21.
        Assert.True(gate.Level > 0.2f);
        held = true;
        // While V is held even a silent frame passes, because push-to-talk ignores the level.
        Assert.True(Passes(gate, 0f));
        Assert.True(gate.IsTransmitting);
        allowed = false;
        // Not being allowed shuts the gate even with V held.
        Assert.False(Passes(gate, 0.3f));

        // Voice activity: about 10 dB over a steady noise floor opens at sensitivity 1 (3 dB), not at 0 (16 dB).
        allowed = true;
        held = false;
        mode = VoiceActivationMode.VoiceActivity;
        foreach (float sensitivity in new[] { 0f, 1f })
        {
            gate.SetSensitivity(sensitivity);
            // Twenty frames at 0.01 settle a steady floor before the frame at 0.032 is tested
            // against it.
            for (int i = 0; i < 20; i++) Assert.False(Passes(gate, 0.01f));
            Assert.Equal(sensitivity == 1f, Passes(gate, 0.032f));
            Assert.Equal(sensitivity == 1f, gate.VoiceDetected);
        }
        // The loop ends at sensitivity 1, so these checks run at that setting: loud passes,
        // silence shuts the gate, and loud opens it again.
        Assert.True(Passes(gate, 0.3f));
        Assert.False(Passes(gate, 0f));
        Assert.True(Passes(gate, 0.3f));
        allowed = false;
        // Permission and detection are separate: the frame is blocked, yet voice is still reported
        // as detected.
        Assert.False(Passes(gate, 0.3f));
        Assert.True(gate.VoiceDetected);
    }

    [Fact]
    public void Before_the_client_is_authenticated_V_sends_nothing_from_the_scenes_microphone()
    {
        // Runs on the shared scene, whose client and server share this process. The starting
        // counters make every check relative.
        TestScene.Ensure();
        VoiceChat chat = VoiceChat.Instance;
        int sent = chat.Client.SentFrames, rejected = chat.Server.RejectedFrames;
        Keyboard.current.SetKeyDown(Key.V, true);
        try
        {
            // With the connection marked unauthenticated, a held V must neither transmit nor send.
            // The finally block restores the flag so later tests run authenticated.
            NetworkClient.connection.isAuthenticated = false;
            TestScene.Run(0.3f);
            Assert.False(chat.IsTransmitting);
            Assert.Equal(sent, chat.Client.SentFrames);
        }
        finally
        {
            NetworkClient.connection.isAuthenticated = true;
        }
        // V is still held, and once authenticated the same scene sends.
        TestScene.Run(0.3f);
        Keyboard.current.SetKeyDown(Key.V, false);
        Assert.True(chat.Client.SentFrames > sent);
        TestScene.Run(0.1f);
        Assert.False(chat.IsTransmitting);
        // Every frame sent after authentication was accepted by the server.
        Assert.Equal(rejected, chat.Server.RejectedFrames);
    }

    [Fact]
    public void Proximity_forwards_up_to_its_limit_inclusive_and_the_phone_route_to_nobody()
    {
        float limit = 40f;
        var speaker = new PlayerState { position = Vector3.zero };
        var listener = new PlayerState { position = new Vector3(40f, 0, 0) };
        // The limit is read through the lambda on each call, so raising it to 41 m takes effect at
        // once.
        IVoiceRoute proximity = new ProximityVoiceRoute(() => limit);
        Assert.True(proximity.ShouldForward(speaker, listener, out float distance));
        // A distance exactly at the limit counts as inside.
        Assert.Equal(40f, distance);
        listener.position = new Vector3(40.01f, 0, 0);
        Assert.False(proximity.ShouldForward(speaker, listener, out _));
        limit = 41f;
        Assert.True(proximity.ShouldForward(speaker, listener, out _));

        listener.position = new Vector3(0, 0, 3f);
        // The phone route forwards to nobody, yet it still reports the distance, 3 m here.
        Assert.False(new PhoneVoiceRoute().ShouldForward(speaker, listener, out distance));
        Assert.Equal(3f, distance);
    }

    [Fact]
    public void Server_refuses_frames_without_a_session_from_an_unknown_speaker_from_anothers_connection_and_without_a_route()
    {
        TestScene.Ensure();
        // One byte of samples is enough, because these checks are about who sends, not what.
        var frame = new VoiceUpMessage { channel = VoiceChannel.Proximity, frequency = 16000, channelCount = 2, samples = new byte[] { 1 } };
        // Sends from the local client over the unreliable channel, then runs the scene for 50 ms
        // so the server handles the frame.
        void Send() { NetworkClient.Send(frame, Channels.Unreliable); TestScene.Run(0.05f); }

        VoiceServer server = VoiceChat.Instance.Server;
        GameSession session = TestScene.Manager.Session;
        NetworkConnectionToClient local = NetworkServer.localConnection;
        object auth = local.authenticationData;
        var other = new PlayerState { playerId = "voice-other", name = "Other", isConnected = true };
        int rejected = server.RejectedFrames;
        try
        {
            // With the real authentication the frame is accepted.
            Send();
            Assert.Equal(rejected, server.RejectedFrames);
            // A player id that the session does not know is refused.
            local.authenticationData = new SessionAuthData { playerId = "voice-nobody", playerName = "Nobody" };
            Send();
            session.State.players.Add(other);
            // A player who is in the session but is not this connection's own is refused too,
            // making two refusals.
            local.authenticationData = new SessionAuthData { playerId = other.playerId, playerName = other.name };
            Send();
            Assert.Equal(rejected + 2, server.RejectedFrames);
        }
        finally
        {
            // Puts back the scene's authentication and players even if an assertion failed.
            local.authenticationData = auth;
            session.State.players.Remove(other);
        }

        // Servers of the test's own take the handler: one without a session, one without a phone route.
        var router = new VoiceRouter();
        router.Register(VoiceChannel.Proximity, new ProximityVoiceRoute(() => 40f));
        // The session lambda returns null, so every frame is refused for lacking a session.
        var noSession = new VoiceServer(() => null, router);
        // The router has only a Proximity route, so Phone frames find none.
        var noPhone = new VoiceServer(() => session, router);
        try
        {
            noSession.Start();
            Send();
            Assert.Equal(1, noSession.RejectedFrames);
            noPhone.Start();
            frame.channel = VoiceChannel.Phone;
            // Two Phone frames give two refusals, but the missing-route warning is logged only
            // once.
            string log = TestSetup.Output(() => { Send(); Send(); });
            Assert.Equal(2, noPhone.RejectedFrames);
            Assert.Single(Regex.Matches(log, "Warning: \\[Voice\\] нет маршрута для канала Phone — кадры отбрасываются."));
        }
        finally
        {
            noPhone.Stop();
            // Puts the scene's own server back on the handler for later tests.
            server.Start();
        }
    }

    [Fact]
    public void Client_reports_a_peer_gone_after_three_silent_seconds_and_drops_frames_over_the_unreliable_limit()
    {
        TestScene.Ensure();
        VoiceClient client = VoiceChat.Instance.Client;
        // Encodes one frame with Opus, so the down messages carry real encoded audio.
        var encoder = new ConcentusEncodeFilter(ConcentusFrequencies.Hz16000, 2, 3, 64000, 46080);
        AudioFrame opus = encoder.Run(Frame(0.3f));
        // Sends from the server's local connection to the local client as if the frame were
        // forwarded from playerId, then runs the scene for 50 ms to deliver it.
        void Down(string playerId)
        {
            NetworkServer.localConnection.Send(new VoiceDownMessage
            {
                playerId = playerId, frequency = opus.frequency, channelCount = (byte)opus.channelCount, samples = opus.samples,
            }, Channels.Unreliable);
            TestScene.Run(0.05f);
        }

        const string peer = "voice-peer-1";
        // A frame that carries the client's own ID is not taken as a peer.
        Down(client.ID);
        Assert.DoesNotContain(client.ID, client.PeerIDs);
        string joined = TestSetup.Output(() => Down(peer));
        // The log shows the first eight characters of the ID, voice-pe here, and finds no
        // character for it.
        Assert.Contains("[Voice] голос voice-pe появился, персонаж не найден.", joined);
        Assert.True(client.TryGetPeerStats(peer, out VoiceClient.PeerStats stats));
        double last = stats.lastFrameAt;
        // Tick takes the time directly, so the three-second limit is tested at 2.99 s (kept) and
        // 3.01 s (gone).
        client.Tick(last + 2.99);
        Assert.Contains(peer, client.PeerIDs);
        Assert.Contains("[Voice] голос voice-pe пропал.", TestSetup.Output(() => client.Tick(last + 3.01)));
        Assert.DoesNotContain(peer, client.PeerIDs);
        // Removing the peer drops its stats too, so the next frame starts a fresh entry with one
        // frame.
        Assert.False(client.TryGetPeerStats(peer, out _));
        Down(peer);
        Assert.True(client.TryGetPeerStats(peer, out stats));
        Assert.Equal(1, stats.frames);
        // Ticking 4 s past the last frame removes the peer again, leaving the shared scene without
        // it.
        client.Tick(stats.lastFrameAt + 4);

        // The unreliable channel holds 1200 bytes, 64 of them kept for the message.
        int sent = client.SentFrames;
        // 1200 − 64 = 1136 bytes is the largest frame that is sent. Two oversize frames are both
        // dropped, and the warning appears once.
        string log = TestSetup.Output(() =>
        {
            client.SendAudioFrame(new AudioFrame { frequency = 16000, channelCount = 2, samples = new byte[1137] });
            client.SendAudioFrame(new AudioFrame { frequency = 16000, channelCount = 2, samples = new byte[1137] });
        });
        Assert.Equal(sent, client.SentFrames);
        Assert.Single(Regex.Matches(log, "Warning: \\[Voice\\] кадр 1137 Б больше предела ненадёжного канала \\(1136 Б\\) — отброшен."));
        // 1136 bytes is exactly at the limit, so this frame is sent.
        client.SendAudioFrame(new AudioFrame { frequency = 16000, channelCount = 2, samples = new byte[1136] });
        Assert.Equal(sent + 1, client.SentFrames);
        // Runs the scene so the sent frame is handled before the next test.
        TestScene.Run(0.05f);
    }
}
