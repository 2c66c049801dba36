/*
 * Pure rules over PlayerState and HutState for hut access, claiming, gem deposits and gem-bag
 * capacity, returning results to the caller.
 */
using UnityEngine;

/// <summary>
/// Counts from one deposit; the default value is empty.
/// </summary>
public readonly struct DepositResult
{
    public readonly int scored;
    public readonly int destroyed;

    public DepositResult(int scored, int destroyed)
    {
        this.scored = scored;
        this.destroyed = destroyed;
    }

    public bool IsEmpty => scored == 0 && destroyed == 0;
}

/// <summary>Правила хижин и очков.</summary>
public static class HutRules
{
    public static HutAccess CheckAccess(PlayerState player, HutState hut)
    {
        // Ownership is checked first, so an owned hut is Allowed or Foreign whether or not it is
        // sleeping. An unowned sleeping hut gives Sleeping.
        if (hut.ownerId.IsValid)
            return hut.ownerId == player.id ? HutAccess.Allowed : HutAccess.Foreign;
        if (hut.isSleeping) return HutAccess.Sleeping;
        return player.hutId.IsValid ? HutAccess.AlreadyHasHut : HutAccess.Allowed;
    }

    public static bool TryClaim(PlayerState player, HutState hut)
    {
        // Claiming sets both links, the colour and the bag together, so a player's hutId and the
        // hut's ownerId agree.
        if (hut.isSleeping || hut.ownerId.IsValid || player.hutId.IsValid) return false;
        hut.ownerId = player.id;
        player.hutId = hut.id;
        player.color = hut.color;
        player.hasGemBag = true;
        return true;
    }

    /// <summary>
    /// Сдача гемов. Гемы цвета хижины идут в зачёт, остальные уничтожаются;
    /// сумка в любом случае пустеет.
    /// </summary>
    public static DepositResult Deposit(PlayerState player, HutState hut)
    {
        // A non-owner or an empty bag gets the default result, whose IsEmpty is true.
        if (hut.ownerId != player.id || player.gemBag.Count == 0) return default;
        // Считаем до очистки сумки.
        int scored = 0, destroyed = 0;
        // A red hut with a bag of red, red and blue scores 2, destroys 1, and adds 2 to
        // depositedUnits.
        foreach (GameColor color in player.gemBag)
            if (color == hut.color) scored++; else destroyed++;
        player.gemBag.Clear();
        hut.depositedUnits += scored;
        return new DepositResult(scored, destroyed);
    }

    public static BagRefusal CanAddToBag(PlayerState player, int capacity)
    {
        if (!player.hasGemBag) return BagRefusal.NoBag;
        // A bag holder with capacity 0 is always refused as Full.
        return player.gemBag.Count >= capacity ? BagRefusal.Full : BagRefusal.None;
    }

    public static string Describe(BagRefusal refusal, int capacity) => refusal switch
    {
        BagRefusal.NoBag => "Нужна сумка: займите хижину",
        BagRefusal.Full => $"Сумка полна ({capacity}/{capacity})",
        _ => string.Empty,
    };
}
