using UnityEngine;

/// <summary>
/// Тип поверхности на объекте; коллайдеры без него считаются вариантом по
/// умолчанию из библиотеки. На террейне тег не нужен — поверхность берётся
/// из TerrainLayer, привязанного к доминирующему splat-слою в точке опоры.
/// </summary>
public class SurfaceTag : MonoBehaviour
{
    /// <summary>
    /// The tag applies to every collider below this object, because the probe looks it up through
    /// parents.
    /// </summary>
    [Tooltip("Тип поверхности этого объекта и его дочерних коллайдеров.")]
    [SerializeField] private SurfaceType surface;

    public SurfaceType Surface => surface;
}
