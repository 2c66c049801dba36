using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Персонаж игрока. Владелец двигает его по управлению с числами <see cref="PlayerParameters"/>
/// (ходьба, бег, прыжок, энергия, местность, поверхность), носит камеру, выбирает объект для
/// взаимодействия и шлёт позу серверу; сервер пишет её в PlayerState игрока.
/// Корень объекта — у ног, голова — на высоте глаз.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(CapsuleCollider))]
public class PlayerController : NetworkBehaviour
{
    /// <summary>The ground ray starts this high above the feet and reaches this far below them.</summary>
    private const float GroundRayStart = 0.1f;
    private const float GroundRayDepth = 0.05f;
    /// <summary>Rising faster than this is a takeoff, even while the ray still touches the ground.</summary>
    private const float MaxGroundedRise = 1f;
    /// <summary>Slack of the server's distance check for the delay of the owner's pose, m.</summary>
    private const float InteractSlack = 0.5f;
    private static readonly RaycastHit[] hits = new RaycastHit[8];

    [SerializeField] private PlayerParameters parameters;

    [Tooltip("Чувствительность мыши, градусы на единицу смещения.")]
    [SerializeField, Min(0f)] private float lookSensitivity = 0.1f;

    [Tooltip("Как часто владелец шлёт позу серверу, с.")]
    [SerializeField, Min(0.01f)] private float poseSendInterval = 0.05f;

    [SyncVar] private string playerId;
    [SyncVar] private float lookPitch;
    [SyncVar] private PlayerMovementState syncedState;

    private readonly List<TerrainZone> zones = new List<TerrainZone>();
    private Rigidbody body;
    private AudioListener listener;
    private NetworkBehaviour focus;
    private float pitch;
    private float yaw;
    private float energy;
    private bool grounded;
    private bool jumping;
    private bool noclip;
    private float sinceGrounded = float.PositiveInfinity;
    private float jumpPressedAge = float.PositiveInfinity;
    private float sinceEnergySpent;
    private float surfaceSpeedMultiplier = 1f;
    private float cheatSpeedMultiplier = 1f;
    private float nextPoseAt;
    private PlayerMovementState movementState;

    public PlayerParameters Parameters => parameters;
    public Rigidbody Body => body;
    /// <summary>Идентификатор игрока из его PlayerState; на всех пирах.</summary>
    public string PlayerId => playerId;
    /// <summary>Наклон взгляда, градусы (вниз — плюс).</summary>
    public float LookPitch => isOwned ? pitch : lookPitch;
    public PlayerMovementState MovementState => isOwned ? movementState : syncedState;
    // Others know only the state the owner sent: in the air means Jump or Fall.
    public bool IsGrounded => isOwned
        ? grounded
        : syncedState != PlayerMovementState.Jump && syncedState != PlayerMovementState.Fall;
    public PlayerGait Gait => !IsGrounded ? PlayerGait.Air
        : MovementState == PlayerMovementState.Run ? PlayerGait.Run : PlayerGait.Walk;
    /// <summary>Энергия в секундах бега; полная — SprintDuration.</summary>
    public float Energy => energy;
    public float Energy01 => parameters != null ? energy / parameters.SprintDuration : 0f;

    /// <summary>Множитель зоны местности, в которую игрок вошёл последней; вне зон — 1.</summary>
    public float TerrainSpeedMultiplier
    {
        get
        {
            zones.RemoveAll(zone => zone == null);
            return zones.Count > 0 && parameters != null
                ? parameters.GetTerrainSpeedMultiplier(zones[zones.Count - 1].TerrainType)
                : 1f;
        }
    }

    /// <summary>Множитель местности, умноженный на множитель поверхности под ногами.</summary>
    public float GroundSpeedMultiplier => TerrainSpeedMultiplier * surfaceSpeedMultiplier;

    private static PlayerControls Controls =>
        InputRebindingManager.Instance != null ? InputRebindingManager.Instance.Controls : null;

    private PlayerState ServerState =>
        (NetworkManager.singleton as GameNetworkManager)?.Session?.FindPlayer(netIdentity);

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        body.constraints = RigidbodyConstraints.FreezeRotation;
        if (parameters == null)
        {
            return;
        }
        energy = parameters.SprintDuration;
        // The capsule stands on the root, which is at the feet.
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        capsule.height = parameters.Height;
        capsule.radius = parameters.Radius;
        capsule.center = Vector3.up * (parameters.Height * 0.5f);
    }

    public override void OnStartAuthority()
    {
        base.OnStartAuthority();
        yaw = transform.eulerAngles.y;
        pitch = 0f;
    }

    private void Update()
    {
        if (isServer)
        {
            PlayerState state = ServerState;
            if (state != null && playerId != state.playerId)
            {
                playerId = state.playerId;
            }
        }

        PlayerControls controls = Controls;
        if (!isOwned || parameters == null || controls == null)
        {
            return;
        }

        Vector2 look = controls.Player.Look.ReadValue<Vector2>();
        yaw += look.x * lookSensitivity;
        pitch = Mathf.Clamp(pitch - look.y * lookSensitivity, -89f, 89f);
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);

        // The press waits for the next physics step within the jump buffer.
        if (controls.Player.Jump.WasPressedThisFrame())
        {
            jumpPressedAge = 0f;
        }

        UpdateFocus();
        if (controls.Player.Interact.WasPressedThisFrame() && focus != null)
        {
            CmdInteract(focus.netIdentity);
        }

        if (Time.unscaledTime >= nextPoseAt)
        {
            nextPoseAt = Time.unscaledTime + poseSendInterval;
            CmdSendPose(transform.position, transform.rotation, pitch, energy, movementState);
        }
    }

    private void ProbeSurface()
    {
        SurfaceType surface = SurfaceProbe.Find(transform.position, transform, SoundLibrary.Active);
        surfaceSpeedMultiplier = surface != null ? surface.SpeedMultiplier : 1f;
    }

    private void FixedUpdate()
    {
        // Only the owner simulates; other copies follow the network.
        bool owned = isOwned;
        body.isKinematic = !owned || noclip;
        if (!owned || parameters == null)
        {
            // Other copies still read the surface under them, which their footsteps scale by.
            ProbeSurface();
            return;
        }

        float dt = Time.fixedDeltaTime;
        PlayerControls controls = Controls;
        Vector2 input = controls != null ? controls.Player.Move.ReadValue<Vector2>() : Vector2.zero;
        bool sprint = controls != null && controls.Player.Sprint.IsPressed();
        if (noclip)
        {
            Fly(input, sprint, dt);
            return;
        }

        Vector3 velocity = body.linearVelocity;
        grounded = velocity.y <= MaxGroundedRise && ProbeGround();
        sinceGrounded = grounded ? 0f : sinceGrounded + dt;
        if (grounded)
        {
            jumping = false;
            ProbeSurface();
        }

        Vector3 wish = Vector3.ClampMagnitude(transform.rotation * new Vector3(input.x, 0f, input.y), 1f);
        bool moving = wish.sqrMagnitude > 0.01f;
        float multiplier = GroundSpeedMultiplier * cheatSpeedMultiplier;
        float speed = (sprint && moving && energy > 0f ? parameters.RunSpeed : parameters.WalkSpeed) * multiplier;

        // On the ground the state follows the speed the last step reached (what the debug panel
        // measures): faster than walking is running, so slowing down from a run is not a walk.
        Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);
        float reachedSpeed = horizontal.magnitude;
        movementState = !grounded
            ? (jumping && velocity.y > 0f ? PlayerMovementState.Jump : PlayerMovementState.Fall)
            : reachedSpeed > parameters.WalkSpeed * multiplier + 0.05f ? PlayerMovementState.Run
            : moving || reachedSpeed > 0.1f ? PlayerMovementState.Walk
            : PlayerMovementState.Idle;

        // Speeding up goes from walk to run speed in the acceleration time; slowing down stops a
        // run in the deceleration time; in the air both are scaled by the air control.
        Vector3 target = wish * speed;
        float rate = target.sqrMagnitude > horizontal.sqrMagnitude
            ? Mathf.Max(parameters.RunSpeed - parameters.WalkSpeed, 1f) / Mathf.Max(parameters.AccelerationTime, dt)
            : parameters.RunSpeed / Mathf.Max(parameters.DecelerationTime, dt);
        if (!grounded)
        {
            rate *= parameters.AirControl;
        }
        horizontal = Vector3.MoveTowards(horizontal, target, rate * dt);

        // Energy counts seconds of running: running drains one a second, and after the delay it
        // comes back from empty to full in the full recovery time.
        if (movementState == PlayerMovementState.Run)
        {
            energy = Mathf.Max(0f, energy - dt);
            sinceEnergySpent = 0f;
        }
        else if ((sinceEnergySpent += dt) >= parameters.RecoveryDelay)
        {
            energy = Mathf.Min(parameters.SprintDuration,
                energy + parameters.SprintDuration / parameters.FullRecoveryTime * dt);
        }

        // A press within the jump buffer, on the ground or within coyote time, with energy to pay.
        if (jumpPressedAge <= parameters.JumpBufferTime && sinceGrounded <= parameters.CoyoteTime
            && energy >= parameters.JumpEnergyCost)
        {
            energy -= parameters.JumpEnergyCost;
            sinceEnergySpent = 0f;
            velocity.y = parameters.JumpVelocity;
            jumping = true;
            grounded = false;
            movementState = PlayerMovementState.Jump;
            jumpPressedAge = sinceGrounded = float.PositiveInfinity;
        }
        jumpPressedAge += dt;

        // The body's gravity pulls always; on the way down the stronger fall gravity adds the rest.
        if (!grounded && velocity.y < 0f)
        {
            velocity.y += Physics.gravity.y * (parameters.FallGravityMultiplier - 1f) * dt;
        }
        body.linearVelocity = new Vector3(horizontal.x, velocity.y, horizontal.z);
    }

    /// <summary>Noclip: полёт по взгляду без гравитации и столкновений.</summary>
    private void Fly(Vector2 input, bool sprint, float dt)
    {
        float speed = (sprint ? parameters.RunSpeed : parameters.WalkSpeed) * cheatSpeedMultiplier;
        Vector3 direction = Quaternion.Euler(pitch, yaw, 0f) * new Vector3(input.x, 0f, input.y);
        body.linearVelocity = Vector3.zero;
        transform.position += Vector3.ClampMagnitude(direction, 1f) * (speed * dt);
        grounded = false;
        movementState = PlayerMovementState.Idle;
    }

    private bool ProbeGround()
    {
        int count = Physics.RaycastNonAlloc(
            transform.position + Vector3.up * GroundRayStart,
            Vector3.down,
            hits,
            GroundRayStart + GroundRayDepth,
            Physics.AllLayers,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            // The body's own colliders are not ground.
            if (!hits[i].collider.transform.IsChildOf(transform))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The owner carries the main camera and the listener at eye height.</summary>
    private void LateUpdate()
    {
        if (!isOwned || parameters == null)
        {
            return;
        }
        Vector3 eye = transform.position + Vector3.up * parameters.EyeHeight;
        Quaternion view = Quaternion.Euler(pitch, yaw, 0f);
        Camera main = Camera.main;
        if (main != null)
        {
            main.transform.position = eye;
            main.transform.rotation = view;
        }
        if (listener == null)
        {
            listener = FindAnyObjectByType<AudioListener>();
        }
        if (listener != null)
        {
            listener.transform.position = eye;
            listener.transform.rotation = view;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        TerrainZone zone = other.GetComponent<TerrainZone>();
        if (zone != null && !zones.Contains(zone))
        {
            zones.Add(zone);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        TerrainZone zone = other.GetComponent<TerrainZone>();
        if (zone != null)
        {
            zones.Remove(zone);
        }
    }

    // === Взаимодействие ===

    /// <summary>
    /// Ближайший объект взаимодействия впереди в пределах дальности подбора (у самых ног — любой).
    /// С interact.forceall на хосте дальность не ограничена.
    /// </summary>
    private void UpdateFocus()
    {
        float range = InteractionCheatState.ForceAll ? float.PositiveInfinity : parameters.PickupRange;
        NetworkBehaviour best = null;
        foreach (NetworkBehaviour candidate in FindObjectsByType<NetworkBehaviour>(
                     FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (!(candidate is IInteractable))
            {
                continue;
            }
            Vector3 offset = candidate.transform.position - transform.position;
            float distance = offset.magnitude;
            offset.y = 0f;
            if (distance > range
                || (Vector3.Dot(offset, transform.forward) < 0f && offset.magnitude > parameters.Radius * 2f))
            {
                continue;
            }
            best = candidate;
            range = distance;
        }

        if (best == focus)
        {
            return;
        }
        // A destroyed focus compares equal to null and gets no call.
        if (focus != null)
        {
            ((IInteractable)focus).OnLoseFocus();
        }
        focus = best;
        if (focus != null)
        {
            ((IInteractable)focus).OnFocus();
        }
    }

    private void OnGUI()
    {
        if (!isOwned || focus == null)
        {
            return;
        }
        InputAction interact = Controls?.Player.Interact;
        string key = interact != null ? interact.GetBindingDisplayString(0) : "E";
        GUILayout.Label(key + " — " + ((IInteractable)focus).GetPrompt());
    }

    /// <summary>Сервер проверяет дистанцию (если не interact.forceall) и передаёт действие объекту.</summary>
    [Command]
    private void CmdInteract(NetworkIdentity target)
    {
        IInteractable interactable = target != null ? target.GetComponent<IInteractable>() : null;
        if (interactable == null || parameters == null)
        {
            return;
        }
        float distance = Vector3.Distance(transform.position, target.transform.position);
        if (!InteractionCheatState.ForceAll && distance > parameters.PickupRange + InteractSlack)
        {
            Debug.LogWarning(FormattableString.Invariant(
                $"[Interact] {target.name}: {distance:0.0} м — дальше дистанции подбора {parameters.PickupRange:0.0} м."));
            return;
        }
        interactable.OnInteract(netIdentity);
    }

    // === Сеть ===

    /// <summary>Поза, наклон взгляда и энергия владельца — на сервер, в его PlayerState.</summary>
    [Command]
    private void CmdSendPose(Vector3 position, Quaternion rotation, float viewPitch, float ownerEnergy,
                             PlayerMovementState state)
    {
        // On the host the owner's own object is already there.
        if (!isOwned)
        {
            transform.position = position;
            transform.rotation = rotation;
            energy = ownerEnergy;
        }
        lookPitch = viewPitch;
        syncedState = state;
        PlayerState player = ServerState;
        if (player != null)
        {
            player.position = position;
            player.rotation = rotation;
            player.energy = ownerEnergy;
        }
    }

    /// <summary>Перенос персонажа сервером: сразу на сервере, владельцу — через TargetRpc.</summary>
    [Server]
    public void ServerTeleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        if (netIdentity.connectionToClient != null)
        {
            TargetTeleport(position, rotation);
        }
    }

    [TargetRpc]
    private void TargetTeleport(Vector3 position, Quaternion rotation)
    {
        yaw = rotation.eulerAngles.y;
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        Teleport(position);
    }

    // === Читы владельца ===

    public void Teleport(Vector3 position)
    {
        transform.position = position;
        body.linearVelocity = Vector3.zero;
        Debug.Log("[Player] Телепорт в " + position + ".");
    }

    public void ToggleNoclip()
    {
        noclip = !noclip;
        Debug.Log("[Player] Noclip " + (noclip ? "включён." : "выключен."));
    }

    public void SetCheatSpeedMultiplier(float multiplier)
    {
        cheatSpeedMultiplier = multiplier;
        Debug.Log(FormattableString.Invariant($"[Player] Множитель скорости ×{multiplier:0.##}."));
    }
}
