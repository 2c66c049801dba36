using Mirror;
using UnityEngine;

/// <summary>
/// Здоровье игрока. Хранится на сервере в PlayerState игрока и расходится клиентам через
/// SyncVar. Урон не проходит в режиме бога и там, где игрока защищает безопасная зона;
/// на нуле игрок погибает.
/// </summary>
public class HealthController : NetworkBehaviour
{
    private const float TestEffectDamagePerSecond = 5f;
    private const float TestEffectDuration = 5f;

    [SerializeField, Min(1f)] private float maxHealth = 100f;

    [SyncVar] private float health;
    [SyncVar] private bool isAlive = true;
    [SyncVar] private bool godMode;
    /// <summary>Сколько секунд ещё идёт тестовый эффект; 0 — не идёт.</summary>
    [SyncVar] private float effectTimeLeft;

    public float MaxHealth => maxHealth;
    public bool IsGodMode => godMode;

    private static GameSession Session => (NetworkManager.singleton as GameNetworkManager)?.Session;

    private PlayerState ServerState => Session?.FindPlayer(netIdentity);

    private void Awake()
    {
        health = maxHealth;
    }

    private void Update()
    {
        if (!isServer)
        {
            return;
        }
        // The test effect deals exactly its total however the frames fall.
        if (effectTimeLeft > 0f)
        {
            float step = Mathf.Min(Time.deltaTime, effectTimeLeft);
            effectTimeLeft -= step;
            ApplyDamage(TestEffectDamagePerSecond * step);
        }
        Refresh();
    }

    /// <summary>Copies the state's health into the SyncVars; the state stays the authority.</summary>
    [Server]
    private void Refresh()
    {
        PlayerState state = ServerState;
        if (state != null)
        {
            health = state.health;
            isAlive = state.isAlive;
        }
    }

    /// <summary>Урон на сервере: не действует в режиме бога, в защищённой зоне и по мёртвому.</summary>
    [Server]
    public void ApplyDamage(float amount)
    {
        PlayerState state = ServerState;
        if (state == null || !state.isAlive || amount <= 0f || godMode
            || SafeZones.IsInvulnerable(Session.State, state, transform.position))
        {
            return;
        }
        state.health = Mathf.Max(0f, state.health - amount);
        if (state.health <= 0f)
        {
            state.isAlive = false;
            effectTimeLeft = 0f;
            Debug.Log($"[Health] {state.name} погиб.");
        }
        Refresh();
    }

    /// <summary>Возрождение: полное здоровье, эффекты сняты.</summary>
    [Server]
    public void Revive()
    {
        effectTimeLeft = 0f;
        PlayerState state = ServerState;
        if (state != null)
        {
            state.health = maxHealth;
            state.isAlive = true;
        }
        Refresh();
    }

    [Command]
    public void CmdSetGodMode(bool value)
    {
        godMode = value;
        Debug.Log("[Health] Режим бога " + (value ? "включён." : "выключен."));
    }

    [Command]
    public void CmdApplyDamage(float amount)
    {
        ApplyDamage(amount);
    }

    /// <summary>Лечение живого игрока, не выше максимума.</summary>
    [Command]
    public void CmdHeal(float amount)
    {
        PlayerState state = ServerState;
        if (state == null || !state.isAlive || amount <= 0f)
        {
            return;
        }
        state.health = Mathf.Min(maxHealth, state.health + amount);
        Refresh();
    }

    /// <summary>Тестовый эффект: −5 HP в секунду пять секунд; повтор начинает отсчёт заново.</summary>
    [Command]
    public void CmdApplyTestEffect()
    {
        if (isAlive)
        {
            effectTimeLeft = TestEffectDuration;
        }
    }
}
