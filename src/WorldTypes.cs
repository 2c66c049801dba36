using System;
using Mirror;
using UnityEngine;

/// <summary>Фаза матча; по порядку: лобби, вылазка, итоги.</summary>
public enum MatchPhase { Lobby, Extraction, Result }

/// <summary>Лут на точке сцены: что лежит и где.</summary>
[Serializable]
public class LootState
{
    public EntityId id;
    public string itemId;
    /// <summary>Index of the LootSpawnManager's point; one entry per point.</summary>
    public int pointIndex;
    public Vector3 position;
}

/// <summary>Сервер просит клиента загрузить сцену.</summary>
public struct LoadSceneRequestMessage : NetworkMessage
{
    public string sceneName;
}

/// <summary>Клиент загрузил сцену и готов.</summary>
public struct SceneReadyMessage : NetworkMessage
{
    public string sceneName;
}
