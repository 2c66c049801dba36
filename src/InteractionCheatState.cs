/// <summary>
/// Чит-флаг сервера: снимает проверку дистанции взаимодействия (interact.forceall).
/// </summary>
public static class InteractionCheatState
{
    public static bool ForceAll;
}
