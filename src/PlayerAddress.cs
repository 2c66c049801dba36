/*
 * Holds a player address as either a host and port or a Steam ID, tagged by kind; each factory
 * sets only its own kind's fields and leaves the rest at defaults, so equality, hashing and text
 * form can treat all fields alike.
 */
using System;

/// <summary>
/// Platform-neutral address representation: either a host/port pair or a
/// Steam ID.
/// </summary>
[Serializable]
public struct PlayerAddress : IEquatable<PlayerAddress>
{
    public PlayerAddressKind kind;
    public string host;     // populated for IpPort kind (without port)
    public ushort port;      // populated for IpPort kind
    public ulong steamId;    // populated for Steam kind

    public static PlayerAddress IpPort(string host, ushort port)
    {
        return new PlayerAddress { kind = PlayerAddressKind.IpPort, host = host, port = port };
    }

    public static PlayerAddress Steam(ulong steamId)
    {
        return new PlayerAddress { kind = PlayerAddressKind.Steam, steamId = steamId };
    }

    /// <summary>
    /// Two addresses match only if the kind and all three payload fields agree; host is compared
    /// ordinally and case-sensitively.
    /// </summary>
    public bool Equals(PlayerAddress other)
    {
        return kind == other.kind
            && host == other.host
            && port == other.port
            && steamId == other.steamId;
    }

    public override bool Equals(object obj)
    {
        return obj is PlayerAddress other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Hashes the same fields Equals compares, so equal addresses get equal hashes.
        return HashCode.Combine(kind, host, port, steamId);
    }

    public override string ToString()
    {
        switch (kind)
        {
            case PlayerAddressKind.IpPort:
                return string.Format("{0}:{1}", host, port);
            case PlayerAddressKind.Steam:
                return string.Format("steam:{0}", steamId);
            default:
                // Used for any kind other than the two handled.
                return "—";
        }
    }
}
