using System;
using UnityEngine;

/// <summary>
/// Начальное состояние новой партии. Стартового цвета у игрока нет:
/// цвет он получает, заняв хижину.
/// </summary>
public static class InitialStateFactory
{
    public static GameState Create(int seed, int layoutIndex, MatchLayoutData layout = null,
                                   int gemSlotsPerLocation = 0)
    {
        var state = new GameState();
        MatchState match = state.match;
        match.sessionId = Guid.NewGuid().ToString();
        match.seed = seed;
        match.layoutIndex = layoutIndex;
        match.gameTime = 0d;
        // Партия начинается в лобби.
        match.phase = MatchPhase.Lobby;
        // The seed is cast through uint so negative seeds map to distinct values; for example -1
        // becomes 4294967295.
        match.random = new DeterministicRandom((ulong)(uint)seed);
        // The match takes the first entity id, so huts, slots and gems get the ids after it.
        match.entityId = match.IssueEntityId();

        if (layout != null)
        {
            for (int i = 0; i < layout.hutPlaces.Count; i++)
            {
                // Цвет хижины задаёт раскладка; если цветов в ней меньше, берётся цвет по умолчанию.
                state.huts.Add(new HutState
                {
                    id = match.IssueEntityId(),
                    color = i < layout.hutColors.Count ? layout.hutColors[i] : GemColors.DefaultForIndex(i),
                    ownerId = EntityId.None,
                    isSleeping = false,
                    placeIndex = i,
                    position = layout.hutPlaces[i].position,
                    rotation = layout.hutPlaces[i].rotation,
                });
            }

            // Slots are created before activation; with 0 slots per location no gems appear.
            GemRules.CreateSlots(state, layout, gemSlotsPerLocation);
            foreach (GemLocationData location in layout.gemLocations)
                GemRules.ActivateColor(state, location.color, layout);
        }

        return state;
    }
}
