using Mirror;
using UnityEngine;

/// <summary>Режим шагов: ходьба, бег или приземление.</summary>
public enum FootstepMode { Walk, Run, Landing }

/// <summary>Одно влияние на дальность слышимости звука (см. <see cref="SoundRangeModifiers"/>).</summary>
public interface ISoundRangeModifier
{
    float GetRangeMultiplier(in SoundContext context);
}

/// <summary>Звук-событие от сервера всем, кто его слышит; netId 0 — звук в точке.</summary>
public struct SoundEventMessage : NetworkMessage
{
    public ushort soundId;
    public Vector3 position;
    public uint netId;
    public float multiplier;
    public ushort seed;
}

/// <summary>Просьба клиента разослать звук-событие; сервер проверяет её и шлёт SoundEventMessage.</summary>
public struct SoundEventRequestMessage : NetworkMessage
{
    public ushort soundId;
    public Vector3 position;
    public uint netId;
    public float multiplier;
    public ushort seed;
}
