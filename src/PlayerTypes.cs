/// <summary>Тип местности зоны: множитель скорости берётся из PlayerParameters.</summary>
public enum TerrainType
{
    Road,
    Windfall,
    Swamp,
}

/// <summary>Походка для шагов: ходьба, бег или полёт.</summary>
public enum PlayerGait
{
    Walk,
    Run,
    Air,
}

/// <summary>Состояние движения игрока, то же, что движет анимацию и метрики.</summary>
public enum PlayerMovementState
{
    Idle,
    Walk,
    Run,
    Jump,
    Fall,
}
