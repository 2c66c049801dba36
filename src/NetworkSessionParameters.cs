/*
 * Asset of tuning values for the network session, each exposed read-only through a property. The
 * Min attributes constrain values only when they are edited in the inspector; code reading the
 * properties gets whatever the asset holds.
 */
using UnityEngine;

/// <summary>
/// Параметры сетевой сессии: снимки состояния, тайм-ауты и пауза при смене хоста.
/// Значения по умолчанию позволяют перенести партию меньше чем за минуту.
/// </summary>
[CreateAssetMenu(fileName = "NetworkSessionParameters", menuName = "Game/Network Session Parameters")]
public class NetworkSessionParameters : ScriptableObject
{
    [Header("Снимки")]
    [Tooltip("Сколько последних снимков хранится в кольце.")]
    [SerializeField, Min(1)] private int storedSnapshotCount = 8;
    [Tooltip("Период плановой рассылки снимков, с.")]
    [SerializeField, Min(0.1f)] private float snapshotInterval = 2f;
    [Tooltip("Не чаще одного внеочередного снимка за столько секунд.")]
    [SerializeField, Min(0f)] private float snapshotRequestFloor = 0.25f;

    [Header("Соединение")]
    [Tooltip("Тайм-аут транспорта: молчание хоста дольше — обрыв связи, с.")]
    [SerializeField, Min(1f)] private float clientTimeout = 5f;
    [Tooltip("Сколько секунд пытаться подключиться к одному кандидату в хосты.")]
    [SerializeField, Min(1f)] private float successorConnectTimeout = 5f;

    [Header("Смена хоста")]
    [Tooltip("Сколько секунд новый хост ждёт возвращения игроков.")]
    [SerializeField, Min(0f)] private float hostMigrationPause = 20f;
    [Tooltip("Обратный отсчёт перед продолжением игры, с.")]
    [SerializeField, Min(0f)] private float resumeCountdown = 3f;

    public int StoredSnapshotCount => storedSnapshotCount;
    public float SnapshotInterval => snapshotInterval;
    public float SnapshotRequestFloor => snapshotRequestFloor;
    public float ClientTimeout => clientTimeout;
    public float SuccessorConnectTimeout => successorConnectTimeout;
    public float HostMigrationPause => hostMigrationPause;
    public float ResumeCountdown => resumeCountdown;
}
