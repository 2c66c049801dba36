/*
 * Validates sound-event requests from clients on the server and relays accepted ones to nearby
 * players. Start registers OnRequest as the authenticated handler and resets the counters and the
 * per-connection rate table; Stop removes the handler. A request is checked in this order:
 * session, sender identity, sound id, numbers, rate and distance. It is then rebuilt with a
 * resolved origin and a clamped multiplier and passed to Broadcast. Broadcast sends it to each
 * connected, authenticated player other than the initiator who is within the sound's scaled
 * silence distance.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Серверная сторона игровых звуков-событий.
/// </summary>
public sealed class SoundEventServer
{
    private const string Category = "Sound";

    /// <summary>
    /// Session and library are read through these delegates on every call, so a replaced or missing
    /// session is picked up at once; a null result makes Broadcast return false and OnRequest count
    /// a rejection.
    /// </summary>
    private readonly Func<GameSession> session;
    private readonly Func<SoundLibrary> library;
    /// <summary>
    /// Fixed one-second window per connection id: when the window opened, and how many events were
    /// counted in it.
    /// </summary>
    private readonly Dictionary<int, (double windowStart, int count)> rates = new Dictionary<int, (double, int)>();

    public SoundEventServer(Func<GameSession> session, Func<SoundLibrary> library)
    {
        this.session = session;
        this.library = library;
    }

    public bool IsRunning { get; private set; }

    /// <summary>
    /// Counts deliveries per recipient, not events, so one event heard by three players adds 3.
    /// </summary>
    public int Sent { get; private set; }

    public int Filtered { get; private set; }

    public int Rejected { get; private set; }

    public void Start()
    {
        // ReplaceHandler overwrites any handler already registered for this message, so calling
        // Start again does not stack handlers.
        NetworkServer.ReplaceHandler<SoundEventRequestMessage>(OnRequest, requireAuthentication: true);
        rates.Clear();
        Sent = Filtered = Rejected = 0;
        IsRunning = true;
        GameLog.Info(Category, "сервер звуков-событий запущен.");
    }

    public void Stop()
    {
        // Stopping a stopped server does nothing, so the handler is never unregistered twice.
        if (!IsRunning)
        {
            return;
        }

        NetworkServer.UnregisterHandler<SoundEventRequestMessage>();
        rates.Clear();
        IsRunning = false;
        GameLog.Info(Category, "сервер звуков-событий остановлен.");
    }

    /// <summary>Рассылает событие всем взрослым, кроме инициатора, учитывая их слышимость.</summary>
    public bool Broadcast(SoundEventMessage message, PlayerState initiator = null)
    {
        GameState state = session()?.State;
        SoundLibrary sounds = library();
        // False only when there is no state, no library or an unknown sound; an event that nobody
        // hears still returns true.
        if (state == null || sounds == null || !sounds.TryGet(message.soundId, out SoundDefinition definition))
        {
            return false;
        }

        GameSession current = session();
        // Example: SilenceDistance 30 and multiplier 1.5 give 45 m, so a player 44 m away receives
        // the event and one 46 m away is counted in Filtered.
        float audibleDistance = definition.SilenceDistance * message.multiplier;

        foreach (PlayerState player in state.players)
        {
            // With a null initiator, as for server-side events, no player is skipped by this
            // check.
            if (ReferenceEquals(player, initiator) || !player.isConnected)
            {
                continue;
            }

            NetworkConnectionToClient connection = current.FindConnection(player.playerId);
            if (connection == null || !connection.isAuthenticated)
            {
                continue;
            }

            // Решение о слышимости только здесь, на инициаторе не перепроверяется.
            if (Vector3.Distance(message.position, player.position) <= audibleDistance)
            {
                Sent++;
                connection.Send(message);
            }
            else
            {
                Filtered++;
            }
        }

        return true;
    }

    private void OnRequest(NetworkConnectionToClient conn, SoundEventRequestMessage request)
    {
        GameSession current = session();
        GameState state = current?.State;
        SoundLibrary sounds = library();
        // Without SessionAuthData there is no player to name, so the request is only counted and
        // not logged.
        if (state == null || sounds == null || !(conn.authenticationData is SessionAuthData auth))
        {
            Rejected++;
            return;
        }

        PlayerState player = state.FindPlayer(auth.playerId);
        // The connection registered for this player must be this very connection, so another
        // connection that claims the same player id is refused.
        if (player == null || !player.isConnected || current.FindConnection(player.playerId) != conn)
        {
            Rejected++;
            return;
        }

        // Only sounds with Event delivery may be requested; a registered sound of any other kind
        // is refused like an unknown id.
        if (!sounds.TryGet(request.soundId, out SoundDefinition definition) || definition.Delivery != SoundDelivery.Event)
        {
            Reject(player, $"неизвестный звук-событие {request.soundId}");
            return;
        }

        // A NaN position would make every distance NaN, and the later offset comparison would be
        // false, so non-finite numbers are refused first.
        if (float.IsNaN(request.multiplier) || float.IsInfinity(request.multiplier) || !IsFinite(request.position))
        {
            Reject(player, "некорректные числа в запросе");
            return;
        }

        // The rate budget is spent only by requests that passed the checks above.
        if (!TakeRate(conn.connectionId, sounds.MaxEventsPerSecond))
        {
            Reject(player, "слишком много событий в секунду");
            return;
        }

        Vector3 origin = request.position;
        uint netId = request.netId;

        // Движущийся источник выигрывает у присланной точки.
        if (netId != 0 && NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity source) && source != null)
        {
            origin = source.transform.position;
        }
        else
        {
            netId = 0; // чужой или уже уничтоженный identity — игнорируем
        }

        // The check uses the resolved origin. Example: with MaxEventOffset 10, a tracked source 12
        // m from the initiator is refused even if the sent point was close.
        if (Vector3.Distance(origin, player.position) > sounds.MaxEventOffset)
        {
            Reject(player, $"звук {definition.name} слишком далеко от персонажа");
            return;
        }

        // Passing the player as initiator keeps the sender from receiving its own event. Example:
        // with a range of 0.25–4, a requested multiplier of 10 goes out as 4.
        Broadcast(new SoundEventMessage
        {
            soundId = request.soundId,
            position = origin,
            netId = netId,
            multiplier = Mathf.Clamp(request.multiplier, sounds.MinEventMultiplier, sounds.MaxEventMultiplier),
            seed = request.seed,
        }, player);
    }

    private void Reject(PlayerState initiator, string reason)
    {
        Rejected++;
        GameLog.Warning(Category, $"событие от {initiator.name} отклонено: {reason}.");
    }

    /// <summary>
    /// The window opens with the first event and restarts once a full second has passed since then.
    /// Example: with a limit of 20, the 21st event within 0.5 s returns false, and an event at 1.0
    /// s opens a new window with a count of 1.
    /// </summary>
    private bool TakeRate(int connectionId, int limit)
    {
        // Real time since startup does not depend on Time.timeScale, so pausing or slowing the
        // game does not change the limit.
        double now = Time.realtimeSinceStartupAsDouble;
        if (!rates.TryGetValue(connectionId, out (double windowStart, int count) window) || now - window.windowStart >= 1.0)
        {
            window = (now, 0);
        }

        window.count++;
        rates[connectionId] = window;
        return window.count <= limit;
    }

    private static bool IsFinite(Vector3 v)
    {
        return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
            && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }
}
