/*
 * Displays one gem placed on the field by the server and forwards pick-up requests for it. The
 * server calls ServerBind with the gem's state, which stores the id and sets the colour SyncVar.
 * Clients pick the matching shared material through the colour hook and again on client start.
 * Spin and bobbing are computed each frame from Time.time plus a per-gem phase, so nothing
 * accumulates. Interacting passes the interactor and the stored id to the running match's
 * gameplay, or logs a warning when no match is running.
 */
using Mirror;
using UnityEngine;

/// <summary>
/// Гем на поле: серверный объект, общий для всех клиентов. Сам ничего не
/// решает — идентификатор и цвет выбирает сервер (<see cref="ServerBind"/>),
/// клиенты только рисуют им выданное.
/// </summary>
[RequireComponent(typeof(NetworkIdentity))]
public class NetworkGem : NetworkBehaviour, IInteractable
{
    /// <summary>
    /// Indexed by colour value minus one, so the first element serves colour value 1 and a value of
    /// 0 selects no material.
    /// </summary>
    [Tooltip("Материалы по цветам в порядке: красный, тёмно-синий, жёлтый, пурпурный.")]
    [SerializeField] private Material[] colorMaterials = new Material[4];
    [SerializeField] private Renderer gemRenderer;

    [Tooltip("Визуал гема: вращается и покачивается.")]
    [SerializeField] private Transform visual;
    [Tooltip("Скорость вращения, градусы в секунду.")]
    [SerializeField] private float spinSpeed = 60f;
    [Tooltip("Амплитуда покачивания, м.")]
    [SerializeField] private float bobHeight = 0.04f;
    [Tooltip("Частота покачивания, Гц.")]
    [SerializeField] private float bobFrequency = 0.6f;

    [SyncVar(hook = nameof(OnColorChanged))]
    private GameColor color;

    public GameColor GemColor => color;
    /// <summary>
    /// Set only in ServerBind; it is not a SyncVar.
    /// </summary>
    private EntityId gemId;

    /// <summary>
    /// Rest position of the visual, captured in Awake; bobbing is added to this position, not to
    /// the current one.
    /// </summary>
    private Vector3 visualBase;
    /// <summary>
    /// Time offset added to Time.time; ServerBind derives it from the id, e.g. an id value of 100
    /// gives 100 % 97 = 3 and 3 × 0.37 = 1.11 s.
    /// </summary>
    private float phase;

    private void Awake()
    {
        if (visual != null)
        {
            visualBase = visual.localPosition;
        }
    }

    /// <summary>
    /// Серверная привязка: выбранные сервером цвет и идентификатор.
    /// </summary>
    [Server]
    public void ServerBind(GemState gem)
    {
        gemId = gem.id;
        color = gem.color;
        // Фаза покачивания детерминирована идентификатором.
        phase = (gem.id.value % 97) * 0.37f;
        ApplyColor();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        ApplyColor();
    }

    /// <summary>
    /// Вращение и покачивание по времени: нет ни таймеров, ни
    /// накопления ошибки.
    /// </summary>
    private void Update()
    {
        if (visual == null)
        {
            return;
        }

        float t = Time.time + phase;
        visual.localRotation = Quaternion.Euler(0f, t * spinSpeed, 0f);
        // The sine of t × frequency × 2π moves the visual up to bobHeight above and below its rest
        // point; at 0.6 Hz one cycle takes about 1.67 s.
        visual.localPosition = visualBase + Vector3.up * (Mathf.Sin(t * bobFrequency * Mathf.PI * 2f) * bobHeight);
    }

    private void OnColorChanged(GameColor oldValue, GameColor newValue)
    {
        ApplyColor();
    }

    private void ApplyColor()
    {
        // Colour values outside 1 to the array length leave the current material unchanged.
        int index = (int)color - 1;
        if (gemRenderer != null && index >= 0 && index < colorMaterials.Length
            && colorMaterials[index] != null)
        {
            // Assigning sharedMaterial uses the asset itself rather than creating a per-renderer
            // copy.
            gemRenderer.sharedMaterial = colorMaterials[index];
        }
    }

    public void OnFocus()
    {
    }

    public void OnLoseFocus()
    {
    }

    public void OnInteract(NetworkIdentity interactor)
    {
        // In this null-conditional chain, a network manager that is not a GameNetworkManager, a
        // missing session or missing gameplay all end in the warning below.
        MatchGameplay gameplay = (NetworkManager.singleton as GameNetworkManager)?.Session?.Gameplay;
        if (gameplay == null)
        {
            Debug.LogWarning($"[Gems] Подбор гема {gemId}: партия не запущена.");
            return;
        }

        // The outcome is left to TryPickupGem, and its result is not used here.
        gameplay.TryPickupGem(interactor, gemId);
    }

    public string GetPrompt() => "Подобрать гем: " + GemColors.Name(color);
}
