using System;
using UnityEngine;

/// <summary>
/// Хижина партии: владелец, цвет, сданные гемы и позиция.
/// </summary>
[Serializable]
public class HutState
{
    public EntityId id;
    public GameColor color;
    public EntityId ownerId;
    public int depositedUnits;
    /// <summary>
    /// A sleeping hut cannot be claimed, but its existing owner keeps access.
    /// </summary>
    public bool isSleeping;
    /// <summary>
    /// Index of the layout hut place; FindHutByPlace uses it to look huts up.
    /// </summary>
    public int placeIndex;
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
}
