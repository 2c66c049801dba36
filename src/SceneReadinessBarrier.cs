using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Барьер смены сцены на сервере: рассылает всем клиентам запрос загрузить сцену и ждёт, пока
/// <b>все</b> подключённые подтвердят готовность (или истечёт <c>timeoutSeconds</c>).
/// </summary>
public class SceneReadinessBarrier : MonoBehaviour
{
    public static SceneReadinessBarrier Instance { get; private set; }

    /// <summary>Все подключённые готовы (или истёк таймаут и опоздавшие отключены).</summary>
    public event Action OnAllClientsReady;

    [SerializeField] private float timeoutSeconds = 15f;

    /// <summary>
    /// Множество <c>connection.connectionId</c>, которые подтвердили готовность на текущую сцену.
    /// Очищается в <see cref="ServerRequestSceneLoad"/> при начале новой сцены.
    /// </summary>
    private readonly HashSet<int> readyConnections = new HashSet<int>();

    /// <summary>Сцена, на которую мы сейчас ждём подтверждений готовности.</summary>
    private string expectedSceneName;

    private Coroutine waitRoutine;

    private void Awake()
    {
        // Unlike the other singletons there is no duplicate check, so the last instance to wake
        // becomes Instance and both keep the handler registration.
        Instance = this;
        DontDestroyOnLoad(gameObject);

        // The false argument lets the message be handled from connections that are not yet
        // authenticated.
        NetworkServer.RegisterHandler<SceneReadyMessage>(OnClientSceneReady, false);
    }

    /// <summary>
    /// Вызывается на сервере: рассылает <b>всем</b> подключённым запрос загрузить сцену
    /// и начинает ждать их подтверждений.
    /// </summary>
    public void ServerRequestSceneLoad(string sceneName)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Scene] ServerRequestSceneLoad вызван не на сервере.");
            return;
        }

        // Новая загрузка сцены сбрасывает все подтверждения готовности прежней,
        // иначе старые ответы засчитались бы новой сцене.
        readyConnections.Clear();
        // This name is used as the filter for every incoming ready message until the next request.
        expectedSceneName = sceneName;

        NetworkServer.SendToAll(new LoadSceneRequestMessage { sceneName = sceneName });
        Debug.Log($"[Scene] Разослан запрос на загрузку '{sceneName}' всем ({NetworkServer.connections.Count} подключений).");

        // A previous wait still running would otherwise time out later and disconnect clients for
        // the new scene.
        if (waitRoutine != null) StopCoroutine(waitRoutine);
        waitRoutine = StartCoroutine(WaitForReadyOrTimeout());
    }

    private void OnClientSceneReady(NetworkConnectionToClient conn, SceneReadyMessage msg)
    {
        // Ответ на сцену, которую мы сейчас не ждём, игнорируется.
        if (msg.sceneName != expectedSceneName)
        {
            Debug.LogWarning($"[Scene] connectionId={conn.connectionId} подтвердил '{msg.sceneName}', " +
                             $"ждали '{expectedSceneName}' — игнорирую.");
            return;
        }

        // A repeated confirmation is not counted again.
        if (!readyConnections.Add(conn.connectionId)) return;
        Debug.Log($"[Scene] Готов: connectionId={conn.connectionId} ({readyConnections.Count}/{NetworkServer.connections.Count})");
        CheckCompletion();
    }

    private void CheckCompletion()
    {
        // A client that confirmed and then left no longer counts.
        readyConnections.RemoveWhere(id => !NetworkServer.connections.ContainsKey(id));
        // Готово, когда подтверждений не меньше, чем подключений.
        if (readyConnections.Count < NetworkServer.connections.Count) return;

        // Stopping the wait keeps the timeout from firing OnAllClientsReady a second time.
        if (waitRoutine != null)
        {
            StopCoroutine(waitRoutine);
            waitRoutine = null;
        }

        Debug.Log($"[Scene] Все клиенты готовы к '{expectedSceneName}'.");
        OnAllClientsReady?.Invoke();
    }

    private IEnumerator WaitForReadyOrTimeout()
    {
        float elapsed = 0f;
        while (elapsed < timeoutSeconds)
        {
            // Ending here without invoking the event relies on CheckCompletion having already
            // raised it.
            if (readyConnections.Count >= NetworkServer.connections.Count) yield break;
            // Time.deltaTime is scaled, so a timeScale of 0 stops the timeout from ever expiring.
            elapsed += Time.deltaTime;
            yield return null;
            // A client that leaves unready completes the set without a new confirmation.
            CheckCompletion();
            if (waitRoutine == null) yield break;
        }

        // Таймаут: кто не успел — явно разрываем соединение, а не оставляем "подвешенным".
        Debug.LogWarning($"[Scene] Таймаут ожидания готовности ({timeoutSeconds}с) для '{expectedSceneName}'.");

        // The connections are copied because Disconnect can remove entries from the dictionary
        // while it is being iterated.
        foreach (var conn in new List<NetworkConnectionToClient>(NetworkServer.connections.Values))
        {
            if (!readyConnections.Contains(conn.connectionId))
            {
                Debug.LogWarning($"[Scene] connectionId={conn.connectionId} не успел загрузиться за таймаут — исключаю из сессии.");
                conn.Disconnect();
            }
        }

        waitRoutine = null;
        // Опоздавшие отключены — оставшиеся участники могут переходить к сцене.
        OnAllClientsReady?.Invoke();
    }
}
