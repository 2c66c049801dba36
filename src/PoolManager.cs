/*
 * Reuses GameObjects per prefab. Get pops an inactive instance from that prefab's stack and
 * reactivates it, or instantiates a new one. Release deactivates an instance and pushes it back.
 * prefabOf records which prefab made each instance, so only instances made here can return to a
 * pool. The networked variants wrap the same calls with NetworkServer.Spawn and UnSpawn.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Пул объектов: неактивные экземпляры хранятся по префабам и выдаются вместо
/// новых. Сетевые экземпляры при выдаче спаунятся, при возврате снимаются с сети.
/// </summary>
public class PoolManager : MonoBehaviour
{
    public static PoolManager Instance { get; private set; }

    readonly Dictionary<GameObject, Stack<GameObject>> pools = new Dictionary<GameObject, Stack<GameObject>>();
    readonly Dictionary<GameObject, GameObject> prefabOf = new Dictionary<GameObject, GameObject>();

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Debug.LogWarning("[Pool] Второй PoolManager в сцене — удаляю.");
            // Destroys only this component and leaves its GameObject, unlike CheatConsole's
            // single-instance check.
            Destroy(this);
            return;
        }
        // Instance is not kept across scene loads, so a later scene needs its own PoolManager.
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void Prewarm(GameObject prefab, int count)
    {
        Stack<GameObject> pool = PoolOf(prefab);
        for (int i = 0; i < count; i++)
        {
            // Prewarmed copies are instantiated at the origin and then deactivated, so each has
            // been instantiated once before any Get hands it out.
            GameObject instance = Create(prefab, Vector3.zero, Quaternion.identity);
            instance.SetActive(false);
            pool.Push(instance);
        }
    }

    public GameObject Get(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        Stack<GameObject> pool = PoolOf(prefab);
        // Pooled objects destroyed meanwhile (a scene change) compare equal to null and are skipped.
        GameObject instance = null;
        while (instance == null && pool.Count > 0) instance = pool.Pop();
        if (instance == null) return Create(prefab, position, rotation);
        instance.transform.position = position;
        instance.transform.rotation = rotation;
        instance.SetActive(true);
        return instance;
    }

    /// <summary>Back to the pool; an object the pool did not make is destroyed.</summary>
    public void Release(GameObject instance)
    {
        if (instance == null) return;
        if (!prefabOf.TryGetValue(instance, out GameObject prefab))
        {
            Destroy(instance);
            return;
        }
        instance.SetActive(false);
        PoolOf(prefab).Push(instance);
    }

    public GameObject GetNetworked(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        GameObject instance = Get(prefab, position, rotation);
        // Spawn runs after Get has placed and activated the instance, so clients receive it at the
        // requested pose.
        NetworkServer.Spawn(instance);
        return instance;
    }

    public void ReleaseNetworked(GameObject instance)
    {
        if (instance == null) return;
        // The object is unspawned before it is deactivated and pushed back, so clients drop it
        // while the server keeps the object for reuse.
        NetworkServer.UnSpawn(instance);
        Release(instance);
    }

    Stack<GameObject> PoolOf(GameObject prefab)
    {
        // Stacks are keyed by the prefab object itself, so each distinct prefab reference gets its
        // own pool on first use.
        if (!pools.TryGetValue(prefab, out Stack<GameObject> pool)) pools[prefab] = pool = new Stack<GameObject>();
        return pool;
    }

    GameObject Create(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        GameObject instance = Instantiate(prefab, position, rotation);
        prefabOf[instance] = prefab;
        return instance;
    }
}
