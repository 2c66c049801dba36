using System;
using Mirror;
using UnityEngine;

/// <summary>
/// Сетевые объекты состояния через Mirror: объект матча, персонажи (у подключённых — во владении
/// их соединения) и гемы. Персонажи и гемы привязываются к своим записям состояния.
/// </summary>
public class MirrorWorldSpawner : IWorldSpawner
{
    readonly GameObject matchPrefab;
    readonly GameObject playerPrefab;
    readonly GameObject gemPrefab;
    readonly Func<string, NetworkConnectionToClient> findConnection;

    public MirrorWorldSpawner(GameObject matchPrefab, GameObject playerPrefab, GameObject gemPrefab,
                              Func<string, NetworkConnectionToClient> findConnection)
    {
        this.matchPrefab = matchPrefab;
        this.playerPrefab = playerPrefab;
        this.gemPrefab = gemPrefab;
        this.findConnection = findConnection;
    }

    public NetworkIdentity SpawnMatch(MatchState match)
    {
        if (matchPrefab == null) return null;
        GameObject instance = UnityEngine.Object.Instantiate(matchPrefab);
        NetworkServer.Spawn(instance);
        return instance.GetComponent<NetworkIdentity>();
    }

    public NetworkIdentity SpawnPlayer(PlayerState player)
    {
        if (playerPrefab == null) return null;
        GameObject instance = UnityEngine.Object.Instantiate(playerPrefab, player.position, player.rotation);
        instance.name = $"Player {player.name}";
        NetworkIdentity identity = instance.GetComponent<NetworkIdentity>();
        // Bound before spawning, so the first spawn message already carries the player's values.
        Bind(identity, player);
        NetworkConnectionToClient conn = player.isConnected ? findConnection(player.playerId) : null;
        if (conn != null) GiveTo(conn, identity);
        else NetworkServer.Spawn(instance);
        return identity;
    }

    public NetworkIdentity SpawnGem(GemState gem)
    {
        if (gemPrefab == null) return null;
        GameObject instance = UnityEngine.Object.Instantiate(gemPrefab, gem.position, Quaternion.identity);
        NetworkGem networkGem = instance.GetComponent<NetworkGem>();
        if (networkGem != null) networkGem.ServerBind(gem);
        NetworkServer.Spawn(instance);
        return instance.GetComponent<NetworkIdentity>();
    }

    /// <summary>A player who came back gets their character, left in the world, again.</summary>
    public void UpdateOwner(NetworkIdentity identity, PlayerState player)
    {
        Bind(identity, player);
        NetworkConnectionToClient conn = player.isConnected ? findConnection(player.playerId) : null;
        if (conn != null && identity.connectionToClient != conn) GiveTo(conn, identity);
    }

    public bool IsSpawned(NetworkIdentity identity) =>
        identity != null && identity.netId != 0
        && NetworkServer.spawned.TryGetValue(identity.netId, out NetworkIdentity spawned) && spawned == identity;

    public void Despawn(NetworkIdentity identity)
    {
        NetworkServer.Destroy(identity.gameObject);
    }

    static void GiveTo(NetworkConnectionToClient conn, NetworkIdentity identity)
    {
        // A destroyed previous character compares equal to null: the connection has none then.
        if (conn.identity == null) NetworkServer.AddPlayerForConnection(conn, identity.gameObject);
        else NetworkServer.ReplacePlayerForConnection(conn, identity.gameObject);
    }

    static void Bind(NetworkIdentity identity, PlayerState player)
    {
        GemBagController bag = identity.GetComponent<GemBagController>();
        if (bag != null) bag.ServerBind(player);
    }
}
