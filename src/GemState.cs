using System;
using UnityEngine;

/// <summary>Гем на поле: цвет, позиция и гнездо, из которого он появился.</summary>
[Serializable]
public class GemState
{
    public EntityId id;
    public GameColor color;
    public Vector3 position;
    public EntityId slotId;
    /// <summary>
    /// -1 means no layout point; only gems with a valid slot count toward point occupancy.
    /// </summary>
    public int pointIndex = -1;
}
