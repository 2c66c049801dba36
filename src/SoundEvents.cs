/*
 * Entry point for event sounds. Both Play overloads forward to SoundSystem.PlayEvent. The
 * NetworkIdentity overload rejects a null target and takes the position from the target's
 * transform at call time. If no SoundSystem instance exists, a warning is logged and the sound is
 * dropped.
 */
using Mirror;
using UnityEngine;

/// <summary>
/// Точка входа для звуков-событий: передаёт звук в <see cref="SoundSystem"/>
/// для проигрывания в точке или на сетевом объекте.
/// </summary>
public static class SoundEvents
{
    public static void Play(SoundDefinition definition, Vector3 position, float multiplier = 1f)
    {
        // The point overload passes no target, so the sound stays where it was played.
        Send(definition, position, target: null, multiplier);
    }

    public static void Play(SoundDefinition definition, NetworkIdentity target, float multiplier = 1f)
    {
        if (target == null)
        {
            Debug.LogWarning("[Sound] SoundEvents.Play: объект не задан.");
            return;
        }

        Send(definition, target.transform.position, target, multiplier);
    }

    private static void Send(SoundDefinition definition, Vector3 position,
                             NetworkIdentity target, float multiplier)
    {
        var system = SoundSystem.Instance;
        if (system == null)
        {
            Debug.LogWarning("[Sound] SoundSystem не создан — звук-событие не проигрывается.");
            return;
        }

        system.PlayEvent(definition, position, target, multiplier);
    }
}
