using System.Collections.Generic;
using UnityEngine;

/// <summary>Контекст расчёта слышимости звука: что за звук, где стоит источник и в каком он режиме.</summary>
public readonly struct SoundContext
{
    public readonly SoundDefinition definition;
    public readonly SurfaceType surface;
    public readonly FootstepMode mode;

    public SoundContext(SoundDefinition definition, SurfaceType surface, FootstepMode mode)
    {
        this.definition = definition;
        this.surface = surface;
        this.mode = mode;
    }
}

/// <summary>Множитель дальности слышимости звука по типу поверхности, на которой стоит персонаж.</summary>
public sealed class SurfaceRangeModifier : ISoundRangeModifier
{
    public float GetRangeMultiplier(in SoundContext context)
    {
        // With no surface the range is unchanged (factor 1).
        return context.surface != null ? context.surface.HearingRangeMultiplier : 1f;
    }
}

/// <summary>Множитель дальности слышимости звука по режиму движения инициатора.</summary>
public sealed class MovementModeRangeModifier : ISoundRangeModifier
{
    public float GetRangeMultiplier(in SoundContext context)
    {
        // If the library or its footstep settings are missing, movement mode has no effect.
        FootstepParameters footsteps = SoundLibrary.Active != null ? SoundLibrary.Active.Footsteps : null;
        if (footsteps == null)
        {
            return 1f;
        }

        return context.mode switch
        {
            FootstepMode.Walk => footsteps.WalkRangeMultiplier,
            FootstepMode.Run => footsteps.RunRangeMultiplier,
            _ => 1f,
        };
    }
}

/// <summary>
/// Набор модификаторов дальности слышимости: подключается к персонажу и считает итоговый множитель
/// как произведение влияний всех модификаторов. Новый модификатор добавляется через <c>Add</c>.
/// </summary>
[DisallowMultipleComponent]
public class SoundRangeModifiers : MonoBehaviour
{
    /// <summary>
    /// Surface and movement modifiers are present by default and can be removed like any other.
    /// </summary>
    private readonly List<ISoundRangeModifier> modifiers = new List<ISoundRangeModifier>
    {
        new SurfaceRangeModifier(),
        new MovementModeRangeModifier(),
    };

    public void Add(ISoundRangeModifier modifier)
    {
        // Null and the same instance twice are ignored, so one modifier never counts twice.
        if (modifier != null && !modifiers.Contains(modifier))
        {
            modifiers.Add(modifier);
        }
    }

    public void Remove(ISoundRangeModifier modifier)
    {
        modifiers.Remove(modifier);
    }

    /// <summary>Итоговый множитель дальности слышимости; 1 — без изменений.</summary>
    public float Evaluate(in SoundContext context)
    {
        // Factors multiply: surface 0.5 and run 2 give 1; any zero factor makes the sound
        // inaudible.
        float multiplier = 1f;
        foreach (ISoundRangeModifier modifier in modifiers)
        {
            multiplier *= modifier.GetRangeMultiplier(context);
        }

        return multiplier;
    }
}
