using System.Collections;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Загрузчик сцен с индикатором прогресса.
/// На клиенте по запросу сервера загружает сцену и сообщает серверу о готовности.
/// </summary>
public class SceneLoader : MonoBehaviour
{
    public static SceneLoader Instance { get; private set; }

    /// <summary>true, пока идёт загрузка.</summary>
    private bool isLoading;
    private float progress;
    private string loadingSceneName;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);

        // Only this client handler is registered; the server answer comes from
        // SceneReadinessBarrier, which listens for SceneReadyMessage.
        NetworkClient.RegisterHandler<LoadSceneRequestMessage>(OnServerRequestedLoad);
    }

    /// <summary>
    /// Клиент получил от сервера запрос загрузить сцену: грузим её локально,
    /// а по завершении отправляем серверу подтверждение готовности.
    /// </summary>
    private void OnServerRequestedLoad(LoadSceneRequestMessage msg)
    {
        // The acknowledgement carries the requested name, which the barrier compares against the
        // scene it expects.
        LoadScene(msg.sceneName, () =>
        {
            // Если клиент уже отключён, подтверждение не отправляем.
            if (NetworkClient.active)
            {
                NetworkClient.Send(new SceneReadyMessage { sceneName = msg.sceneName });
                Debug.Log($"[Scene] Отправлено подтверждение готовности: {msg.sceneName}");
            }
        });
    }

    /// <summary>Загружает сцену и сообщает о прогрессе. onComplete вызывается по готовности.</summary>
    public void LoadScene(string sceneName, System.Action onComplete = null)
    {
        // Only one load runs at a time; a request made meanwhile waits for it, so a server request
        // arriving now still gets its ready reply.
        if (isLoading)
        {
            Debug.LogWarning($"[Scene] Уже идёт загрузка {loadingSceneName} — {sceneName} загрузится после неё.");
        }

        StartCoroutine(LoadRoutine(sceneName, onComplete));
    }

    private IEnumerator LoadRoutine(string sceneName, System.Action onComplete)
    {
        while (isLoading) yield return null;
        isLoading = true;
        loadingSceneName = sceneName;
        progress = 0f;
        Debug.Log($"[Scene] Начата загрузка: {sceneName}");

        // LoadSceneAsync returns null for an unknown scene name; the loop below then ends at once
        // and onComplete still runs as if loading had finished.
        AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName);

        while (operation != null && !operation.isDone)
        {
            // Unity reports progress up to about 0.9 until activation, so the overlay may sit near
            // 90% before it disappears.
            progress = operation.progress;
            yield return null;
        }

        Debug.Log($"[Scene] Загрузка завершена: {sceneName}");
        // isLoading is cleared before the callback, so onComplete may start another load itself.
        isLoading = false;
        onComplete?.Invoke();
    }

    // ------------------------------------------------------------------ //
    // Простой индикатор прогресса                                        //
    // ------------------------------------------------------------------ //

    private void OnGUI()
    {
        // OnGUI runs several times per frame; the early exit keeps the overlay off when nothing is
        // loading.
        if (!isLoading) return;

        // Полноэкранный оверлей поверх всего в течение перехода.
        GUI.Box(new Rect(0f, 0f, Screen.width, Screen.height), "");

        var style = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 24,
        };

        GUI.Label(
            new Rect(0f, Screen.height / 2f - 20f, Screen.width, 40f),
            $"Загрузка {loadingSceneName}... {(progress * 100f):F0}%",
            style);
    }
}
