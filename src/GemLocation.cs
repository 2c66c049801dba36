/*
 * Marks a scene object whose child transforms are spawn points for one gem color. Static helpers
 * gather every location in a stable order and format a spawn slot's state as debug text.
 */
using System.Collections.Generic;
using UnityEngine;

public class GemLocation : MonoBehaviour
{
    [Tooltip("Цвет локации: здесь появляются гемы этого цвета, пока хижина этого цвета не спит.")]
    [SerializeField] private GameColor color = GameColor.Red;

    public GameColor LocationColor => color;

    public List<Vector3> Points
    {
        get
        {
            // A new list of world positions of direct children is built on every access.
            List<Vector3> points = new List<Vector3>(transform.childCount);
            foreach (Transform point in transform)
                points.Add(point.position);

            return points;
        }
    }

    public static List<GemLocation> CollectAll()
    {
        // Includes inactive objects and sorts by color value, so the result order does not depend
        // on how Unity finds them.
        List<GemLocation> found = new List<GemLocation>(UnityEngine.Object.FindObjectsByType<GemLocation>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        found.Sort((a, b) => a.color.CompareTo(b.color));
        return found;
    }

    public static string DescribeSlot(GameState state, SpawnZoneState slot)
    {
        if (!slot.isActive)
            return $"слот {slot.slotIndex}: спит";

        if (slot.gemId.IsValid)
        {
            GemState gem = state.FindGem(slot.gemId);
            // If the gem id no longer resolves, the point is shown as -1.
            return $"слот {slot.slotIndex}: гем {slot.gemId} в точке {gem?.pointIndex ?? -1}";
        }

        // Negative timers are shown as 0, with one decimal place.
        return $"слот {slot.slotIndex}: пусто, восстановление через {Mathf.Max(0f, slot.respawnTimer):0.0} с, пустых подряд {slot.consecutiveEmptyRolls}";
    }
}
