using UnityEngine;

/// <summary>
/// Зоны безопасности — общий геометрический инвариант сервера и клиента.
///
/// Зона — это радиус в плоскости матча вокруг ЛЮБОЙ хижины сцены (каждая хижина —
/// зона). Стрелять из зоны нельзя; неуязвимость внутри зоны получают
/// либо все, либо только владелец хижины (это задают параметры режима).
/// </summary>
public static class SafeZones
{
    /// <summary>Радиус зоны вокруг хижины, м — из параметров прямо сейчас.</summary>
    public static float Radius => MatchGemParameters.Current.SafeZoneRadius;

    /// <summary>
    /// Зона, которой принадлежит точка: хижина (пустая — тоже), ближайшая по плоскости
    /// матча, в пределах радиуса. Не своя зона — всё равно зона.
    /// </summary>
    public static Hut FindZone(Vector3 point)
    {
        // The radius is read once per call, so every hut is measured against the same value.
        float radius = Radius;
        Hut best = null;
        float bestDistance = float.PositiveInfinity;
        foreach (Hut hut in Hut.All)
        {
            if (hut == null) continue;

            float distance = hut.HorizontalDistance(point);
            // The boundary counts as inside. On a tie, the earlier hut in Hut.All is kept. Returns
            // null outside every radius.
            if (distance <= radius && distance < bestDistance)
            {
                best = hut;
                bestDistance = distance;
            }
        }

        return best;
    }

    public static bool IsInSafeZone(Vector3 point)
    {
        return FindZone(point) != null;
    }

    public static bool IsInSafeZone(PlayerState player)
    {
        // A null player is never in a zone.
        return player != null && IsInSafeZone(player.position);
    }

    /// <summary>
    /// Неуязвимость в точке <paramref name="position"/>: при защите для всех — в любой зоне,
    /// иначе — только в зоне собственной хижины игрока.
    /// <paramref name="player"/> может быть null — защиты нет.
    /// </summary>
    public static bool IsInvulnerable(GameState state, PlayerState player, Vector3 position)
    {
        if (player == null) return false;

        float radius = Radius;
        bool protectsAllPlayers = MatchGemParameters.Current.SafeZoneProtection == SafeZoneProtection.AllPlayers;
        // The player's own hut is looked up once. Without state or a valid hut id, only
        // all-players protection can apply.
        HutState ownHut = state != null && player.hutId.IsValid ? state.FindHut(player.hutId) : null;

        foreach (Hut hut in Hut.All)
        {
            if (hut == null || hut.HorizontalDistance(position) > radius)
            {
                continue;
            }

            // The scene index is compared with the state's place index, and the two must agree for
            // owner-only protection to work.
            if (protectsAllPlayers || (ownHut != null && ownHut.placeIndex == hut.Index))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Тот же вопрос для текущей позиции игрока.</summary>
    public static bool IsInvulnerable(GameState state, PlayerState player)
    {
        return player != null && IsInvulnerable(state, player, player.position);
    }

    /// <summary>Из этой точки можно стрелять: не из зоны (см. <see cref="FindZone"/>).</summary>
    public static bool CanShootFrom(Vector3 point)
    {
        return !IsInSafeZone(point);
    }

    /// <summary>Ближайшая хижина к точке — для компоновки карты и отладки.</summary>
    public static Hut FindNearestHut(Vector3 point, out float distance)
    {
        // Unlike FindZone, there is no radius limit. The result is null only when no huts exist,
        // and the distance then stays infinite.
        Hut best = null;
        distance = float.PositiveInfinity;
        foreach (Hut hut in Hut.All)
        {
            if (hut == null) continue;

            float d = hut.HorizontalDistance(point);
            if (d < distance)
            {
                best = hut;
                distance = d;
            }
        }

        return best;
    }
}
