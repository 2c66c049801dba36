/*
 * Drives gem spawning purely on GameState. Slots are created per layout location and activated by
 * colour. Each Tick counts down empty active slots and either spawns a gem or records an empty
 * roll. A gem is placed at a random free point of its colour's location using the match's
 * DeterministicRandom, so outcomes depend on call order. RemoveGem frees the slot and restarts its
 * timer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public struct GemTickResult
{
    /// <summary>
    /// Counts for one Tick call; Changed is true if anything spawned or rolled empty.
    /// </summary>
    public int spawned;
    public int emptyRolls;
    public bool Changed => spawned > 0 || emptyRolls > 0;
}

/// <summary>
/// Циклы появления гемов. Работают только с состоянием — единственным источником правды о них.
/// </summary>
public static class GemRules
{
    /// <summary>Гнёзда по раскладке; цвет и порядок задаёт раскладка, не случайность.</summary>
    public static void CreateSlots(GameState state, MatchLayoutData layout, int slotsPerLocation)
    {
        if (layout == null) return;
        foreach (GemLocationData location in layout.gemLocations)
            for (int i = 0; i < slotsPerLocation; i++)
                state.spawnZones.Add(new SpawnZoneState
                {
                    id = state.match.IssueEntityId(),
                    color = location.color,
                    slotIndex = i,
                    isActive = false,
                    gemId = EntityId.None,
                });
    }

    /// <summary>
    /// Включить цвет: гнёзда этого цвета становятся активными, пустые получают первый гем.
    /// </summary>
    public static int ActivateColor(GameState state, GameColor color, MatchLayoutData layout)
    {
        // Slots that already hold a gem are still activated but not counted; the return value is
        // the number of new gems.
        int spawned = 0;
        foreach (SpawnZoneState slot in state.spawnZones)
        {
            if (slot.color != color) continue;
            slot.isActive = true;
            if (!slot.gemId.IsValid && SpawnInSlot(state, slot, layout) != null) spawned++;
        }
        return spawned;
    }

    /// <summary>
    /// Заполнить все активные пустые гнёзда без ожидания.
    /// </summary>
    public static int FillAll(GameState state, MatchLayoutData layout)
    {
        int spawned = 0;
        foreach (SpawnZoneState slot in state.spawnZones)
            if (slot.isActive && !slot.gemId.IsValid && SpawnInSlot(state, slot, layout) != null)
                spawned++;
        return spawned;
    }

    public static GemTickResult Tick(GameState state, float deltaTime, MatchLayoutData layout,
                                     MatchGemParameters parameters)
    {
        GemTickResult result = new GemTickResult();
        foreach (SpawnZoneState slot in state.spawnZones)
        {
            // Inactive or occupied slots do not count down; the timer runs only while an active
            // slot is empty.
            if (!slot.isActive || slot.gemId.IsValid) continue;
            slot.respawnTimer -= deltaTime;
            if (slot.respawnTimer > 0f) continue;

            // The chance is rolled only while under the limit, so no random draw is used once it
            // is reached. With a limit of 2, a slot can wait two extra recovery periods, and on
            // the next expiry it tries to spawn and the counter resets.
            if (slot.consecutiveEmptyRolls < parameters.MaxEmptyRecoveriesInRow &&
                state.match.random.Chance(parameters.EmptyRecoveryChance))
            {
                slot.consecutiveEmptyRolls++;
                slot.respawnTimer = parameters.SlotRecoveryTime;
                result.emptyRolls++;
                continue;
            }

            // If no free point exists, the slot waits a full recovery period before trying again.
            if (SpawnInSlot(state, slot, layout) != null) result.spawned++;
            else slot.respawnTimer = parameters.SlotRecoveryTime; // свободных точек нет — подождать
        }
        return result;
    }

    /// <summary>Возвращает созданный гем или null, если свободных точек в зоне нет.</summary>
    public static GemState SpawnInSlot(GameState state, SpawnZoneState slot, MatchLayoutData layout)
    {
        GemLocationData location = layout?.FindGemLocation(slot.color);
        // With no location for the colour or no points, nothing spawns, and callers do not count
        // it.
        if (location == null || location.points.Count == 0) return null;

        // Занятую точку не выбираем: случайный выбор только среди свободных.
        freePoints.Clear();
        // Occupancy is checked against every slotted gem of the same colour, so slots of one
        // colour share their location's points.
        for (int i = 0; i < location.points.Count; i++)
            if (!IsPointOccupied(state, slot.color, i)) freePoints.Add(i);
        if (freePoints.Count == 0) return null;

        // The random index selects from free points only. With 5 points and points 1 and 3 taken,
        // the free list is {0, 2, 4}, and a roll of 1 picks point 2.
        int index = freePoints[state.match.random.Range(0, freePoints.Count)];
        freePoints.Clear();

        var gem = new GemState
        {
            id = state.match.IssueEntityId(),
            color = slot.color,
            position = location.points[index],
            slotId = slot.id,
            pointIndex = index,
        };
        state.gems.Add(gem);
        slot.gemId = gem.id;
        // A successful spawn resets the slot's timer and its empty-roll streak.
        slot.respawnTimer = 0f;
        slot.consecutiveEmptyRolls = 0;
        return gem;
    }

    /// <summary>Гем убран с поля: его гнездо начинает цикл возврата.</summary>
    public static void RemoveGem(GameState state, GemState gem, MatchGemParameters parameters)
    {
        state.gems.Remove(gem);
        // The slot is freed only if it still refers to this gem; otherwise it is left untouched.
        SpawnZoneState slot = gem.slotId.IsValid ? state.FindSlot(gem.slotId) : null;
        if (slot != null && slot.gemId == gem.id)
        {
            slot.gemId = EntityId.None;
            slot.respawnTimer = parameters.SlotRecoveryTime;
        }
    }

    /// <summary>
    /// A shared buffer for all calls, cleared before and after each use.
    /// </summary>
    private static readonly List<int> freePoints = new List<int>();

    private static bool IsPointOccupied(GameState state, GameColor color, int pointIndex)
    {
        // Gems without a valid slot id are ignored when checking occupancy.
        foreach (GemState gem in state.gems)
            if (gem.slotId.IsValid && gem.color == color && gem.pointIndex == pointIndex) return true;
        return false;
    }
}
