/*
 * Exercises PoolManager by repeatedly taking a batch of prefab instances from the pool and
 * returning them. Start checks that a PoolManager and a prefab exist, prewarms one batch, and
 * starts a coroutine that alternates spawning and releasing with a fixed pause. activeInstances
 * holds the current batch between the two steps.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Самодостаточный smoke-тест PoolManager.
/// Циклически берёт пачку объектов из пула и возвращает её обратно.
/// Не зависит ни от PlayerController, ни от Mirror — подходит для проверки в любой момент разработки.
/// </summary>
public class PoolSmokeTest : MonoBehaviour
{
    [SerializeField] private GameObject cubePrefab;
    [SerializeField] private int batchSize = 100;
    [SerializeField] private float cycleInterval = 1f;
    [SerializeField] private float spawnRadius = 10f;

    private readonly List<GameObject> activeInstances = new List<GameObject>();
    private WaitForSeconds cachedWait;

    private void Start()
    {
        if (PoolManager.Instance == null)
        {
            Debug.LogError("PoolSmokeTest: PoolManager не найден в сцене.");
            enabled = false;
            return;
        }

        if (cubePrefab == null)
        {
            Debug.LogError("PoolSmokeTest: Cube Prefab не назначен в инспекторе.");
            enabled = false;
            return;
        }

        // One WaitForSeconds is reused for both pauses. Because cycleInterval is read only here,
        // later inspector changes do not alter the timing.
        cachedWait = new WaitForSeconds(cycleInterval);

        PoolManager.Instance.Prewarm(cubePrefab, batchSize);
        StartCoroutine(CycleRoutine());
    }

    private IEnumerator CycleRoutine()
    {
        while (true)
        {
            SpawnBatch();
            yield return cachedWait;
            ReleaseBatch();
            yield return cachedWait;
        }
    }

    private void SpawnBatch()
    {
        for (int i = 0; i < batchSize; i++)
        {
            // Positions fall in a square centred on the origin at height 1. With the default
            // radius of 10, x and z range from -10 to 10.
            Vector3 position = new Vector3(
                Random.Range(-spawnRadius, spawnRadius),
                1f,
                Random.Range(-spawnRadius, spawnRadius));
            GameObject instance = PoolManager.Instance.Get(cubePrefab, position, Quaternion.identity);
            activeInstances.Add(instance);
        }
    }

    private void ReleaseBatch()
    {
        foreach (GameObject instance in activeInstances)
        {
            PoolManager.Instance.Release(instance);
        }
        // Clearing after release stops the next cycle from releasing the same instances again.
        activeInstances.Clear();
    }
}
