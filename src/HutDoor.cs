/*
 * Animates a hut door leaf on each client from the local player's point of view. Every frame it
 * rates whether that player may enter the linked hut. It swings the leaf toward the open angle
 * when entry is allowed and the player is within openDistance, and otherwise swings it shut. When
 * entry is refused and the player stands within messageDistance, it shows the reason through the
 * local gem bag, at most once per messageCooldown.
 */
using Mirror;
using UnityEngine;

/// <summary>
/// Створка двери хижины: открывается, когда локальному игроку можно войти
/// и он подошёл достаточно близко, и закрывается, когда войти нельзя.
/// Если войти нельзя, локальный игрок у двери видит сообщение о причине.
/// </summary>
public class HutDoor : MonoBehaviour
{
    [SerializeField] private Hut hut;
    [Tooltip("Створка двери с коллайдером. Поворачивается вокруг своей оси Y.")]
    [SerializeField] private Transform leaf;
    [Tooltip("Угол открытой створки, градусы.")]
    [SerializeField] private float openAngle = -100f;
    [Tooltip("Скорость открывания, градусы в секунду.")]
    [SerializeField][Min(1f)] private float openSpeed = 240f;
    [Tooltip("С какого расстояния дверь открывается перед тем, кому можно войти, м.")]
    [SerializeField][Min(0f)] private float openDistance = 4f;
    [Tooltip("С какого расстояния показывается сообщение, что войти нельзя, м.")]
    [SerializeField][Min(0f)] private float messageDistance = 1.6f;
    [Tooltip("Как часто можно повторять сообщение, с.")]
    [SerializeField][Min(0f)] private float messageCooldown = 3f;

    /// <summary>
    /// Captured in Awake; the open angle is applied on top of it, so the leaf can be placed at any
    /// rotation in the scene.
    /// </summary>
    private Quaternion closedRotation;
    /// <summary>
    /// Current swing in degrees about the leaf's Y axis; 0 means closed.
    /// </summary>
    private float currentAngle;
    /// <summary>
    /// Earliest Time.time at which the next refusal message may appear.
    /// </summary>
    private float nextMessageTime;

    /// <summary>
    /// Правило входа локального игрока в эту хижину, как его видит клиент.
    /// До первой оценки — «спит».
    /// </summary>
    public HutAccess LocalAccess { get; private set; } = HutAccess.Sleeping;

    private void Awake()
    {
        if (leaf != null)
        {
            closedRotation = leaf.localRotation;
        }
    }

    private void Update()
    {
        if (hut == null || leaf == null)
        {
            return;
        }

        NetworkIdentity player = NetworkClient.localPlayer;
        GemBagController bag = GemBagController.Local;
        if (player == null)
        {
            // With no local player, the door eases shut.
            Rotate(0f);
            return;
        }

        LocalAccess = Evaluate(bag);
        // Distance is measured horizontally from the door object, not from the hut centre, so
        // height differences are ignored.
        Vector3 d = player.transform.position - transform.position;
        d.y = 0f;
        float horizontal = d.magnitude;
        bool allowed = LocalAccess == HutAccess.Allowed;

        Rotate(allowed && horizontal <= openDistance ? openAngle : 0f);

        // A message needs a bag because it is shown through it; with the defaults, a refused
        // player closer than 1.6 m sees it at most once every 3 s.
        if (!allowed && horizontal <= messageDistance && Time.time >= nextMessageTime && bag != null)
        {
            nextMessageTime = Time.time + messageCooldown;
            // Foreign, and any other value that is not Allowed, falls through to the last text.
            bag.ShowMessage(LocalAccess switch
            {
                HutAccess.Sleeping => "Хижина спит — внутрь не попасть",
                HutAccess.AlreadyHasHut => "У вас уже есть своя хижина",
                _ => "Чужая хижина — двери не пускают",
            });
        }
    }

    private HutAccess Evaluate(GemBagController bag)
    {
        int myHut = bag != null ? bag.HutIndex : -1;
        // The player's own hut is checked first, so its owner gets in even when the hut is marked
        // sleeping or occupied. Without a bag the index is -1, which never matches a hut index,
        // since those start at 0.
        if (myHut == hut.Index)
        {
            return HutAccess.Allowed;
        }

        if (hut.IsSleeping)
        {
            return HutAccess.Sleeping;
        }

        if (hut.IsOccupied)
        {
            return HutAccess.Foreign;
        }

        // For a free, awake hut, a player who already has another hut is refused and a player with
        // none is let in.
        return myHut >= 0 ? HutAccess.AlreadyHasHut : HutAccess.Allowed;
    }

    private void Rotate(float target)
    {
        // MoveTowards caps each step at openSpeed degrees per second; with the defaults, opening
        // from 0 to -100 takes about 100/240 ≈ 0.42 s.
        currentAngle = Mathf.MoveTowards(currentAngle, target, openSpeed * Time.deltaTime);
        leaf.localRotation = closedRotation * Quaternion.Euler(0f, currentAngle, 0f);
    }
}
