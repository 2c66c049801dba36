/// <summary>Может ли игрок войти в хижину.</summary>
public enum HutAccess { Allowed, Sleeping, Foreign, AlreadyHasHut }

/// <summary>Почему гем нельзя положить в сумку.</summary>
public enum BagRefusal { None, NoBag, Full }

/// <summary>Кого не пускает безопасная зона хижины.</summary>
public enum SafeZoneProtection { AllPlayers, OwnerOnly }
