using System.Collections;
using Mirror;
using UnityEngine;

/// <summary>Рукопожатие клиента: кто он и с какой сборкой и данными пришёл.</summary>
public struct SessionAuthRequestMessage : NetworkMessage
{
    public string playerId;
    public string playerName;
    public string buildVersion;
    public ulong soundLibraryHash;
    public ulong gemParametersHash;
}

/// <summary>Ответ сервера на рукопожатие; при отказе — причина и её текст.</summary>
public struct SessionAuthResponseMessage : NetworkMessage
{
    public bool accepted;
    public RejectReason reason;
    public string text;
}

/// <summary>
/// Проверка подключения: клиент присылает свой идентификатор, имя, версию
/// сборки и хэши библиотеки звуков и параметров гемов. Сервер отказывает при расхождении или по
/// <see cref="JoinRules.Evaluate"/>, сообщая клиенту причину, иначе принимает с <see cref="SessionAuthData"/>.
/// </summary>
public class SessionAuthenticator : NetworkAuthenticator
{
    /// <summary>PlayerPrefs key of the name the player goes by; empty lets the host pick one.</summary>
    const string PlayerNamePrefsKey = "PlayerName";
    /// <summary>Time for the refusal to reach the client before the connection is closed.</summary>
    const float RejectDisconnectDelay = 1f;

    /// <summary>Cheat: the version the client names instead of its own; null — the real one.</summary>
    public static string BuildVersionOverride;
    /// <summary>Cheat: the client sends a wrong sound library hash.</summary>
    public static bool FakeSoundLibraryHash;
    /// <summary>Cheat: the client sends a wrong gem parameters hash.</summary>
    public static bool FakeGemParametersHash;

    static GameNetworkManager Manager => NetworkManager.singleton as GameNetworkManager;

    public override void OnStartServer()
    {
        NetworkServer.RegisterHandler<SessionAuthRequestMessage>(OnAuthRequest, false);
    }

    public override void OnStopServer()
    {
        NetworkServer.UnregisterHandler<SessionAuthRequestMessage>();
    }

    public override void OnStartClient()
    {
        NetworkClient.RegisterHandler<SessionAuthResponseMessage>(OnAuthResponse, false);
    }

    public override void OnStopClient()
    {
        NetworkClient.UnregisterHandler<SessionAuthResponseMessage>();
    }

    /// <summary>The server waits for the client's request.</summary>
    public override void OnServerAuthenticate(NetworkConnectionToClient conn) { }

    public override void OnClientAuthenticate()
    {
        ulong soundHash = SoundLibrary.Active != null ? SoundLibrary.Active.ComputeHash() : 0UL;
        ulong gemHash = Manager != null ? Manager.GemParameters.ComputeHash() : 0UL;
        NetworkClient.Send(new SessionAuthRequestMessage
        {
            playerId = LocalPlayerIdentity.PlayerId,
            playerName = PlayerPrefs.GetString(PlayerNamePrefsKey, string.Empty),
            buildVersion = BuildVersionOverride ?? Application.version,
            soundLibraryHash = FakeSoundLibraryHash ? ~soundHash : soundHash,
            gemParametersHash = FakeGemParametersHash ? ~gemHash : gemHash,
        });
    }

    void OnAuthRequest(NetworkConnectionToClient conn, SessionAuthRequestMessage request)
    {
        GameSession session = Manager?.Session;
        RejectReason reason = RejectReason.None;
        string details = null;
        if (request.buildVersion != Application.version)
        {
            reason = RejectReason.VersionMismatch;
            details = $"клиент {request.buildVersion}, хост {Application.version}";
        }
        else if (request.soundLibraryHash != (SoundLibrary.Active != null ? SoundLibrary.Active.ComputeHash() : 0UL))
        {
            reason = RejectReason.SoundLibraryMismatch;
        }
        else if (Manager != null && request.gemParametersHash != Manager.GemParameters.ComputeHash())
        {
            reason = RejectReason.GemParametersMismatch;
        }
        else if (session?.State != null)
        {
            // Without a running match the connection is let in, and adding the player refuses it.
            reason = JoinRules.Evaluate(session.State, request.playerId).reason;
        }

        if (reason != RejectReason.None)
        {
            string text = JoinRules.Describe(reason) + (details != null ? $" ({details})" : string.Empty);
            Debug.LogWarning($"[Auth] connectionId={conn.connectionId} ({request.playerId}) отклонён: {text}");
            if (session?.State != null)
                session.Log.Record(MatchEventType.PlayerRejected, session.State, null, $"{reason}: {text}", request.playerId);
            Reject(conn, reason, text);
            return;
        }

        conn.authenticationData = new SessionAuthData { playerId = request.playerId, playerName = request.playerName };
        conn.Send(new SessionAuthResponseMessage { accepted = true });
        ServerAccept(conn);
    }

    /// <summary>Отказ с причиной: клиент получает её текст, соединение закрывается чуть позже.</summary>
    public void Reject(NetworkConnectionToClient conn, RejectReason reason, string text)
    {
        conn.Send(new SessionAuthResponseMessage { accepted = false, reason = reason, text = text });
        conn.isAuthenticated = false;
        StartCoroutine(DisconnectLater(conn));
    }

    IEnumerator DisconnectLater(NetworkConnectionToClient conn)
    {
        yield return new WaitForSeconds(RejectDisconnectDelay);
        ServerReject(conn);
    }

    void OnAuthResponse(SessionAuthResponseMessage response)
    {
        if (response.accepted)
        {
            ClientAccept();
            return;
        }
        Debug.LogError($"[Auth] Хост отказал в подключении: {response.text}");
        ClientReject();
    }
}
