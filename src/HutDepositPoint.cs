using UnityEngine;

/// <summary>
/// Область сдачи гемов у хижины: box с центром в позиции объекта,
/// задаётся размером.
/// </summary>
public class HutDepositPoint : MonoBehaviour
{
    [Tooltip("Размер области сдачи, м. Центр — позиция этого объекта. " +
             "Игрок, вошедший в область своей хижины, сдаёт все гемы.")]
    [SerializeField] private Vector3 size = new Vector3(6f, 3f, 8f);

    public Vector3 Size => size;

    /// <summary>Лежит ли точка внутри области.</summary>
    public bool Contains(Vector3 world)
    {
        // Centre is the object's own position and the box follows its rotation and scale; bounds
        // are inclusive.
        Vector3 d = transform.InverseTransformPoint(world);
        Vector3 half = size * 0.5f;
        return Mathf.Abs(d.x) <= half.x && Mathf.Abs(d.y) <= half.y && Mathf.Abs(d.z) <= half.z;
    }

    private void OnDrawGizmos()
    {
        Gizmos.matrix = transform.localToWorldMatrix;
        Gizmos.color = new Color(1f, 0.85f, 0.2f, 0.6f);
        // Drawn slightly smaller, at 98%, so the outline stays visible where it coincides with
        // other hut geometry.
        Gizmos.DrawWireCube(Vector3.zero, size * 0.98f);
        Gizmos.matrix = Matrix4x4.identity;
    }
}
