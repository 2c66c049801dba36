using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Mirror;

/// <summary>
/// Держит гемовую логику между серверными тиками и несёт игровые фразы хижин
/// (подбор, занятие хижины, сдача). Сами правила — в
/// <see cref="GemRules"/> и <see cref="HutRules"/>; здесь — только реакции и
/// объекты сцены.
///
/// Состав:
/// <list type="bullet">
/// <item>тик восстановления слотов;</item>
/// <item>вход в хижину и в её зону сдачи — события, вычисляемые по позиции игрока;</item>
/// <item>подбор гема в сумку и чит-команды.</item>
/// </list>
/// </summary>
public class MatchGameplay
{
    /// <summary>
    /// Tag for GameLog lines written by this class.
    /// </summary>
    private const string Category = "Gems";

    private readonly GameSession session;
    private readonly MatchGemParameters parameters;
    /// <summary>
    /// Scene huts, collected on first lookup and dropped by Reset, so the next lookup rebuilds the
    /// list from the current scene.
    /// </summary>
    private List<Hut> huts;

    /// <summary>Хижина, в которой каждый игрок был на прошлом тике: для преобразования «вошёл» в событие входа (по одному на вход).</summary>
    private readonly Dictionary<EntityId, int> insideHut = new Dictionary<EntityId, int>();

    /// <summary>Игроки, стоявшие в зоне сдачи на прошлом тике: сдача — одна на каждый вход в зону.</summary>
    private readonly HashSet<EntityId> insideDeposit = new HashSet<EntityId>();

    public MatchGameplay(GameSession session, MatchGemParameters parameters)
    {
        this.session = session;
        this.parameters = parameters;
    }

    public MatchGemParameters Parameters => parameters;

    /// <summary>
    /// Clears per-player edge tracking and the hut cache. Without this, a player still standing in
    /// a hut after a restart would not get a fresh entry event.
    /// </summary>
    public void Reset()
    {
        insideHut.Clear();
        insideDeposit.Clear();
        huts = null;
    }

    /// <summary>Объект хижины по позиции в сцене (список собирается один раз, отсортированным).</summary>
    public Hut FindHutObject(int placeIndex)
    {
        // The list is built once and reused. The index is the position in the sorted list, which
        // must match HutState.placeIndex.
        if (huts == null) huts = Hut.CollectSorted();
        // A negative or out-of-range place gives null instead of throwing, so callers skip huts
        // that have no scene object.
        return placeIndex >= 0 && placeIndex < huts.Count ? huts[placeIndex] : null;
    }

    /// <summary>Тик на сервере. При <paramref name="paused"/> — ни восстановления слотов, ни событий входа в хижины.</summary>
    public void Tick(float deltaTime, bool paused)
    {
        GameState state = session.State;
        if (state == null) return;

        // While paused, the tracking sets are left untouched. A player who walks in during a pause
        // triggers entry on the first unpaused tick.
        if (!paused)
        {
            GemTickResult result = GemRules.Tick(state, deltaTime, session.Layout, parameters);
            if (result.emptyRolls > 0)
            {
                GameLog.Info(Category, $"пустых восстановлений слотов: {result.emptyRolls}.");
            }
            if (result.spawned > 0)
            {
                GameLog.Info(Category, $"слоты восстановлены, новых гемов: {result.spawned}.");
                // The world is synced only when gems actually appeared, because empty rolls change
                // nothing visible.
                session.SyncWorld();
            }

            foreach (PlayerState player in state.players)
            {
                TrackPlayer(state, player);
            }
        }

        // Hut objects are refreshed even while paused, so their visuals follow state changes made
        // by debug commands.
        UpdateHutObjects(state);
    }

    // ------------------------- вход в хижину и сдача -------------------------

    /// <summary>
    /// Отслеживание позиции игрока: вход в хижину и вход в её зону сдачи
    /// фиксируются событиями — по одному на каждый вход.
    /// </summary>
    private void TrackPlayer(GameState state, PlayerState player)
    {
        // -1 means "in no hut". Dead or disconnected players always count as outside, so they
        // enter again when they return.
        int inside = -1;
        Hut insideObject = null;
        if (player.isConnected && player.isAlive)
        {
            foreach (HutState hut in state.huts)
            {
                Hut hutObject = FindHutObject(hut.placeIndex);
                if (hutObject != null && hutObject.ContainsPoint(player.position))
                {
                    inside = hut.placeIndex;
                    insideObject = hutObject;
                    // The first matching hut wins, so overlapping huts are resolved by the order
                    // of state.huts.
                    break;
                }
            }
        }

        int previousPlace = insideHut.TryGetValue(player.id, out int storedPlace) ? storedPlace : -1;
        // Only a change of hut fires an event, so standing still inside does not repeat entry.
        // Moving straight from one hut into another counts as a new entry.
        if (inside != previousPlace)
        {
            insideHut[player.id] = inside;
            if (inside >= 0)
            {
                OnEnterHut(state, player, inside);
            }
        }

        // The deposit area is checked only for the hut the player is in, so leaving the hut also
        // counts as leaving the deposit area.
        bool inDeposit = insideObject != null && insideObject.IsInDepositArea(player.position);
        bool wasInDeposit = insideDeposit.Contains(player.id);
        if (inDeposit && !wasInDeposit)
        {
            insideDeposit.Add(player.id);
            // This fires once per entry into the area. To deposit again, the player must step out
            // and back in.
            OnEnterDeposit(state, player, inside, insideObject);
        }
        else if (!inDeposit && wasInDeposit)
        {
            insideDeposit.Remove(player.id);
        }
    }

    /// <summary>
    /// Игрок вошёл в хижину: проверка прав (<see cref="HutRules.CheckAccess"/>),
    /// свободная хижина занимается вошедшим.
    /// </summary>
    private void OnEnterHut(GameState state, PlayerState player, int place)
    {
        HutState hut = state.FindHutByPlace(place);
        if (hut == null) return;

        HutAccess access = HutRules.CheckAccess(player, hut);
        if (access != HutAccess.Allowed)
        {
            // The entry is not counted, but the player is still recorded as inside, so nothing is
            // retried until they leave and return.
            GameLog.Warning(Category,
                $"{player.name} оказался внутри хижины #{place} без права входа ({access}) — вход не засчитан.");
            return;
        }

        // An owned hut simply admits the player; only a free hut is claimed.
        if (!hut.ownerId.IsValid)
        {
            Claim(state, player, hut, "вошёл в свободную хижину");
        }
    }

    /// <summary>
    /// Занятие хижины: проверка прав, запись в журнал, фраза игроку и новый снимок.
    /// </summary>
    private void Claim(GameState state, PlayerState player, HutState hut, string how)
    {
        // TryClaim has the final say. On refusal, nothing is logged, announced or snapshotted.
        if (!HutRules.TryClaim(player, hut)) return;

        session.Log.Record(MatchEventType.HutClaimed, state, player,
            $"хижина #{hut.placeIndex} ({GemColors.Name(hut.color)}): {how}; выдана сумка на {parameters.BagCapacity}", null);
        Notify(player, "Хижина ваша: " + GemColors.Name(hut.color) + ". Выдана сумка для гемов");
        session.RequestSnapshot("хижина занята");
    }

    /// <summary>
    /// Владелец вошёл в зону сдачи своей хижины: сдача гемов из сумки
    /// (<see cref="HutRules.Deposit"/>), журнал, фраза и звук.
    /// </summary>
    private void OnEnterDeposit(GameState state, PlayerState player, int place, Hut hutObject)
    {
        HutState hut = state.FindHutByPlace(place);
        // Only the owner deposits. Anyone else in the area gets nothing but is still marked as
        // inside it, so they get no second try until they re-enter.
        if (hut == null || hut.ownerId != player.id) return;

        DepositResult result = HutRules.Deposit(player, hut);
        // With an empty bag there is no log entry, message, sound or snapshot.
        if (result.IsEmpty) return;

        session.Log.Record(MatchEventType.GemsDeposited, state, player,
            $"хижина #{place}: в счёт {result.scored}, уничтожено чужих {result.destroyed}, счёт {hut.depositedUnits}", null);
        Notify(player, result.destroyed > 0
            ? $"Сдано: {result.scored}, чужих уничтожено: {result.destroyed}"
            : $"Сдано: {result.scored}");

        // A null clip is passed through when no sound library is active.
        SoundEvents.Play(
            SoundLibrary.Active != null ? SoundLibrary.Active.GemDeposit : null,
            hutObject.DepositPosition,
            1f);
        session.RequestSnapshot("сдача гемов");
    }

    // ------------------------- объекты хижин -------------------------

    /// <summary>
    /// Состояние хижин каждый тик переносится на их объекты в сцене:
    /// сон, занятость и присутствие владельца внутри.
    /// </summary>
    private void UpdateHutObjects(GameState state)
    {
        foreach (HutState hut in state.huts)
        {
            Hut hutObject = FindHutObject(hut.placeIndex);
            if (hutObject == null) continue;

            PlayerState owner = hut.ownerId.IsValid ? state.FindPlayer(hut.ownerId) : null;
            // The owner counts as inside according to last tick's tracking, not a fresh position
            // check.
            bool ownerInside = owner != null
                && insideHut.TryGetValue(owner.id, out int ownerPlace)
                && ownerPlace == hut.placeIndex;
            hutObject.ServerSetState(hut.isSleeping, hut.ownerId.IsValid, ownerInside);
        }
    }

    // ------------------------- подбор -------------------------

    /// <summary>
    /// Подбор гема игроком: проверка места в сумке, удаление гема из мира,
    /// звук и новый снимок. false — подобрать нельзя.
    /// </summary>
    public bool TryPickupGem(NetworkIdentity interactor, EntityId gemId)
    {
        GameState state = session.State;
        PlayerState player = session.FindPlayer(interactor);
        // With an unknown interactor or no state, the pickup is refused without a message.
        if (state == null || player == null) return false;

        GemState gem = state.FindGem(gemId);
        if (gem == null) return false;

        // The bag is checked before the world is touched, so a refused pickup leaves the gem in
        // place.
        BagRefusal refusal = HutRules.CanAddToBag(player, parameters.BagCapacity);
        if (refusal != BagRefusal.None)
        {
            Notify(player, HutRules.Describe(refusal, parameters.BagCapacity));
            return false;
        }

        // The position is copied before the gem is removed, for the sound.
        Vector3 position = gem.position;
        player.gemBag.Add(gem.color);
        GemRules.RemoveGem(state, gem, parameters);
        session.SyncWorld();
        GameLog.Info(Category,
            $"{player.name} подобрал гем {gem.color} {gem.id}, в сумке {player.gemBag.Count}/{parameters.BagCapacity}.");

        SoundEvents.Play(
            SoundLibrary.Active != null ? SoundLibrary.Active.GemPickup : null,
            position,
            1f);
        session.RequestSnapshot("подбор гема");
        return true;
    }

    /// <summary>Фраза на экран конкретному игроку (через его <see cref="GemBagController"/>).</summary>
    private void Notify(PlayerState player, string text)
    {
        // Players without a live client connection get no message.
        if (!session.TryGetPlayerObject(player, out NetworkIdentity identity) || identity.connectionToClient == null) return;

        GemBagController bag = identity.GetComponent<GemBagController>();
        if (bag != null)
        {
            bag.TargetShowMessage(text);
        }
    }

    // ------------------------- чит-команды -------------------------

    public string DebugClaim(PlayerState player, int place)
    {
        GameState state = session.State;
        HutState hut = state.FindHutByPlace(place);
        if (hut == null)
        {
            // The reported range assumes place indices run from 0 to Count-1.
            return $"хижины #{place} нет (есть 0..{state.huts.Count - 1})";
        }

        // Each player may hold one hut. This is checked before hut ownership, so the message names
        // the player's existing hut.
        if (player.hutId.IsValid)
        {
            return $"у {player.name} уже есть хижина {player.hutId}";
        }
        if (hut.ownerId.IsValid)
        {
            return $"хижина #{place} уже занята";
        }

        // Спящая хижина для чита просыпается.
        if (hut.isSleeping)
        {
            hut.isSleeping = false;
        }

        Claim(state, player, hut, "чит hut.claim");
        return $"{player.name} занял хижину #{place} ({GemColors.Name(hut.color)})";
    }

    /// <summary>Чит: добавить в сумку гемы цвета — до её вместимости.</summary>
    public string DebugGiveGems(PlayerState player, GameColor color, int count)
    {
        if (!player.hasGemBag)
        {
            return "нет сумки — сначала займите хижину (hut.claim N)";
        }

        int added = 0;
        // Stops at capacity. For example, with capacity 5, a bag of 3 and count 4, it adds 2 and
        // reports the bag as full.
        while (added < count && player.gemBag.Count < parameters.BagCapacity)
        {
            player.gemBag.Add(color);
            added++;
        }

        session.RequestSnapshot("чит bag.give");
        return $"в сумку добавлено {added} × {GemColors.Name(color)}, в сумке {player.gemBag.Count}/{parameters.BagCapacity}"
            + (added < count ? " (сумка полна)" : string.Empty);
    }

    /// <summary>Чит: заполнить все слоты гемами. Возвращает число новых гемов.</summary>
    public int FillAllSlots()
    {
        // Returns 0 when nothing was added, and in that case there is no sync or snapshot.
        int spawned = GemRules.FillAll(session.State, session.Layout);
        if (spawned > 0)
        {
            session.SyncWorld();
            session.RequestSnapshot("чит gem.spawnall");
        }
        return spawned;
    }

    /// <summary>Отладочное описание хижин: цвет, занятость и счёт.</summary>
    public static string DescribeHuts(GameState state)
    {
        StringBuilder builder = new StringBuilder();
        foreach (HutState hut in state.huts)
        {
            PlayerState owner = hut.ownerId.IsValid ? state.FindPlayer(hut.ownerId) : null;
            builder.Append($"#{hut.placeIndex} {GemColors.Name(hut.color)}: ")
                .Append(owner != null ? "занята: " + owner.name : hut.isSleeping ? "спит" : "свободна")
                .Append(", счёт ").Append(hut.depositedUnits)
                .Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>Отладочное описание слотов и гемов по цветам локаций.</summary>
    public static string DescribeGems(GameState state)
    {
        StringBuilder builder = new StringBuilder();
        foreach (GameColor color in GemColors.All)
        {
            int slots = 0;
            int gems = 0;
            foreach (SpawnZoneState zone in state.spawnZones)
            {
                if (zone.color == color) slots++;
            }
            foreach (GemState gem in state.gems)
            {
                if (gem.color == color) gems++;
            }
            // Colors with neither slots nor gems are left out of the report.
            if (slots == 0 && gems == 0) continue;

            builder.Append($"Локация {GemColors.Name(color)}: слотов {slots}, гемов в мире {gems}\n");
            foreach (SpawnZoneState zone in state.spawnZones)
            {
                if (zone.color == color)
                {
                    builder.Append("  ").Append(GemLocation.DescribeSlot(state, zone)).Append('\n');
                }
            }
        }
        // An empty builder means no color had any slots or gems.
        return builder.Length > 0 ? builder.ToString() : "слотов и гемов нет (в сцене нет GemLocation?)";
    }
}
