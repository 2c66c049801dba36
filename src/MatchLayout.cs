/*
 * Holds the match scene's hut places, hut colours and landing points as serialized references, and
 * turns them into a MatchLayoutData of world poses. ToData reads each transform's current position
 * and rotation at the moment it is called.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Раскладка сцены матча: места хижин и их цвета, точки высадки игроков.
/// </summary>
public class MatchLayout : MonoBehaviour
{
    [Tooltip("Места хижин по порядку номеров.")]
    [SerializeField] private List<Transform> hutPlaces = new List<Transform>();
    [Tooltip("Цвета хижин в том же порядке; недостающие берутся по умолчанию.")]
    [SerializeField] private List<GameColor> hutColors = new List<GameColor>();
    [Tooltip("Точки высадки игроков по порядку входа; пусто — высадка у мест хижин.")]
    [SerializeField] private List<Transform> landingPoints = new List<Transform>();

    public MatchLayoutData ToData()
    {
        var data = new MatchLayoutData();
        foreach (Transform place in hutPlaces)
            if (place != null) data.hutPlaces.Add(new Pose(place.position, place.rotation));
        data.hutColors.AddRange(hutColors);
        foreach (Transform point in landingPoints)
            if (point != null) data.landingPoints.Add(new Pose(point.position, point.rotation));
        return data;
    }
}
