// Stand-in for Unity's Terrain, TerrainData and TerrainLayer: a flat terrain whose splat alphamaps are set from code.
using System;

namespace UnityEngine
{
    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public Vector3 GetPosition() => transform.position;
    }

    public class TerrainLayer : Object
    {
    }

    public class TerrainData : Object
    {
        TerrainLayer[] layers = new TerrainLayer[0];
        float[,,] maps;

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public int alphamapResolution { get; set; } = 512;
        public int alphamapWidth => alphamapResolution;
        public int alphamapHeight => alphamapResolution;
        public int alphamapLayers => layers.Length;
        public TerrainLayer[] terrainLayers { get => layers; set => layers = value ?? new TerrainLayer[0]; }

        // [y, x, layer] like Unity; a fresh map is all first layer.
        float[,,] Maps()
        {
            int r = alphamapResolution, n = alphamapLayers;
            if (maps != null && maps.GetLength(0) == r && maps.GetLength(2) == n) return maps;
            maps = new float[r, r, n];
            if (n > 0)
                for (int y = 0; y < r; y++)
                    for (int x = 0; x < r; x++) maps[y, x, 0] = 1f;
            return maps;
        }

        /// <summary>
        /// Negative arguments fail here on the array index with IndexOutOfRangeException, while
        /// Unity checks them first and throws ArgumentException.
        /// </summary>
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            float[,,] m = Maps(), result = new float[height, width, m.GetLength(2)];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int l = 0; l < m.GetLength(2); l++) result[j, i, l] = m[y + j, x + i, l];
            return result;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            float[,,] m = Maps();
            // Unity throws a plain Exception for this mismatch, not ArgumentException.
            if (map.GetLength(2) != m.GetLength(2)) throw new ArgumentException("alphamap layer count differs from terrainLayers");
            for (int j = 0; j < map.GetLength(0); j++)
                for (int i = 0; i < map.GetLength(1); i++)
                    for (int l = 0; l < map.GetLength(2); l++) m[y + j, x + i, l] = map[j, i, l];
        }
    }
}
