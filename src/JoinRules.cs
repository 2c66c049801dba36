using UnityEngine;

/// <summary>
/// Правила входа в партию: новый игрок, вернувшийся или отказ; место высадки и возрождения.
/// </summary>
public static class JoinRules
{
    public static JoinDecision Evaluate(GameState state, string playerId)
    {
        PlayerState known = state.FindPlayer(playerId);
        if (known != null)
        {
            // The same id twice at once is a second copy of the game, not a reconnect.
            return known.isConnected
                ? new JoinDecision(JoinVerdict.Rejected, RejectReason.AlreadyConnected)
                : new JoinDecision(JoinVerdict.Returning);
        }
        // Every player ever admitted keeps a place, so the limit counts all of them.
        return state.players.Count >= GameNetworkManager.MaxPlayers
            ? new JoinDecision(JoinVerdict.Rejected, RejectReason.MatchFull)
            : new JoinDecision(JoinVerdict.NewPlayer);
    }

    /// <summary>Новый игрок без хижины и цвета на точке высадки по порядку входа; null — мест нет.</summary>
    public static PlayerState AdmitNewPlayer(GameState state, string playerId, string name,
                                             MatchLayoutData layout, float health, float energy)
    {
        if (state.players.Count >= GameNetworkManager.MaxPlayers) return null;
        Pose pose = LandingPoint(layout, state.players.Count);
        return state.AddPlayer(playerId, name, pose.position, pose.rotation, health, energy);
    }

    public static string Describe(RejectReason reason) => reason switch
    {
        RejectReason.None => "принят",
        RejectReason.NoMatch => "на сервере не идёт партия",
        RejectReason.MatchFull => $"партия заполнена (не больше {GameNetworkManager.MaxPlayers} игроков)",
        RejectReason.AlreadyConnected => "игрок с этим идентификатором уже в партии",
        RejectReason.VersionMismatch => "версия игры не совпадает с версией хоста",
        RejectReason.SoundLibraryMismatch => "библиотека звуков отличается от библиотеки хоста",
        RejectReason.GemParametersMismatch => "параметры гемов отличаются от параметров хоста",
        _ => reason.ToString(),
    };

    /// <summary>Возрождение у своей хижины, без неё — на точке высадки.</summary>
    public static Pose GetRespawnPose(GameState state, PlayerState player, MatchLayoutData layout)
    {
        HutState hut = player.hutId.IsValid ? state.FindHut(player.hutId) : null;
        if (hut != null && layout != null && hut.placeIndex >= 0 && hut.placeIndex < layout.hutPlaces.Count)
            return layout.hutPlaces[hut.placeIndex];
        return LandingPoint(layout, player.joinOrder);
    }

    public static void Respawn(PlayerState player, Pose pose, float health)
    {
        player.isAlive = true;
        player.health = health;
        player.position = pose.position;
        player.rotation = pose.rotation;
    }

    static Pose LandingPoint(MatchLayoutData layout, int joinOrder)
    {
        if (layout == null || layout.landingPoints.Count == 0) return new Pose(Vector3.zero, Quaternion.identity);
        return layout.landingPoints[joinOrder % layout.landingPoints.Count];
    }
}
