using System.Collections.Generic;
using UnityEngine;

/// <summary>Точки появления игроков, если в сцене нет <see cref="MatchLayout"/>.</summary>
public class PlayerSpawnPoints : MonoBehaviour
{
    [SerializeField] private List<Transform> points = new List<Transform>();

    public IReadOnlyList<Transform> Points => points;
}
