using UnityEngine;

/// <summary>
/// Узнать, какой поверхностью покрыта точка опоры под ногами: луч вниз
/// от стопы, ближайшее попадание — тег поверхности на объекте или его
/// родителях, для террейна — поверхность доминирующего splat-слоя, иначе
/// поверхность по умолчанию из библиотеки.
/// </summary>
public static class SurfaceProbe
{
    /// <summary>
    /// The ray starts 0.3 above the feet and runs 1.3, so it reaches 1.0 below them: a foot
    /// slightly sunk into the ground still hits it.
    /// </summary>
    private const float RayStartHeight = 0.3f;
    private const float RayLength = 1.3f;
    /// <summary>
    /// Shared hit buffer: no allocation per step, but not safe for parallel calls, and hits beyond
    /// 8 are dropped.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[8];

    /// <summary>Тип поверхности под точкой опоры: стопа — feet.</summary>
    /// <param name="ignoreRoot">Корень собственного тела — его коллайдеры не считаются опорой.</param>
    public static SurfaceType Find(Vector3 feet, Transform ignoreRoot, SoundLibrary library)
    {
        SurfaceType surface = library != null ? library.DefaultSurface : null;
        int count = Physics.RaycastNonAlloc(
            feet + Vector3.up * RayStartHeight,
            Vector3.down,
            hits,
            RayLength,
            Physics.AllLayers,
            QueryTriggerInteraction.Ignore);
        int nearest = -1;
        // RaycastNonAlloc does not sort its hits, so the nearest one is found by hand, skipping
        // the character's own colliders.
        for (int i = 0; i < count; i++)
        {
            if (ignoreRoot != null && hits[i].collider.transform.IsChildOf(ignoreRoot)) continue;
            if (nearest < 0 || hits[i].distance < hits[nearest].distance) nearest = i;
        }
        if (nearest < 0) return surface;
        RaycastHit hit = hits[nearest];
        SurfaceTag tag = hit.collider.GetComponentInParent<SurfaceTag>();
        if (tag != null && tag.Surface != null) return tag.Surface;
        // A tag on the terrain takes priority over its layers; an unmapped layer falls back to the
        // default.
        if (hit.collider is TerrainCollider && library != null)
        {
            Terrain hitTerrain = hit.collider.GetComponent<Terrain>();
            TerrainLayer layer = GetDominantLayer(hitTerrain, hit.point);
            SurfaceType fromLayer = library.FindSurface(layer);
            if (fromLayer != null) return fromLayer;
        }
        return surface;
    }

    /// <summary>Доминирующий splat-слой террейна в точке мира; null — не террейн или нет слоёв.</summary>
    public static TerrainLayer GetDominantLayer(Terrain terrain, Vector3 worldPoint)
    {
        TerrainData terrainData = terrain != null ? terrain.terrainData : null;
        if (terrainData == null || terrainData.alphamapLayers == 0) return null;
        Vector3 local = worldPoint - terrain.GetPosition();
        // Normalise to 0..1 across the terrain size, then scale to the last alphamap index. E.g. x
        // 50 on a 100 wide terrain with a 513 map gives 256. Clamping keeps points off the edge
        // inside the map.
        int mapX = Mathf.Clamp(Mathf.RoundToInt(local.x / terrainData.size.x * (terrainData.alphamapWidth - 1)),
            0, terrainData.alphamapWidth - 1);
        int mapZ = Mathf.Clamp(Mathf.RoundToInt(local.z / terrainData.size.z * (terrainData.alphamapHeight - 1)),
            0, terrainData.alphamapHeight - 1);
        float[,,] weights = terrainData.GetAlphamaps(mapX, mapZ, 1, 1);
        int dominant = 0;
        // On equal weights the lower layer index wins.
        for (int i = 1; i < terrainData.alphamapLayers; i++)
        {
            if (weights[0, 0, i] > weights[0, 0, dominant]) dominant = i;
        }
        TerrainLayer[] layers = terrainData.terrainLayers;
        // The alphamap can report more layers than the layer array holds; an out-of-range index
        // gives null.
        return dominant < layers.Length ? layers[dominant] : null;
    }
}
