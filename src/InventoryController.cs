/*
 * Mirrors a player's pocket slots from the server-side PlayerState into a SyncList that Mirror
 * replicates to clients. On the server, Update compares the list with the state every frame and
 * rebuilds it only when an item id or count differs. Commands from the owning client change the
 * state's pockets, call Refresh at once and report back to that client through a TargetRpc. The
 * state is found through the GameNetworkManager's session by this object's network identity, so
 * nothing happens until a session exists.
 */
using Mirror;
using UnityEngine;

/// <summary>
/// Карманы игрока: MatchGemParameters.PocketSlots мест «предмет и количество». Хранятся на
/// сервере в PlayerState.pockets, клиентам приходят через SyncList.
/// </summary>
public class InventoryController : NetworkBehaviour
{
    /// <summary>Занятые места карманов.</summary>
    public readonly SyncList<InventorySlot> Slots = new SyncList<InventorySlot>();

    /// <summary>
    /// Capacity is read from the current gem parameters on every use. Pockets already holding more
    /// slots than a lower capacity are never trimmed here.
    /// </summary>
    public int SlotCount => MatchGemParameters.Current.PocketSlots;

    private PlayerState ServerState =>
        (NetworkManager.singleton as GameNetworkManager)?.Session?.FindPlayer(netIdentity);

    private void Update()
    {
        if (isServer)
        {
            Refresh();
        }
    }

    /// <summary>Rebuilds the list only when the state's pockets differ, with copies of the slots.</summary>
    [Server]
    private void Refresh()
    {
        PlayerState state = ServerState;
        if (state == null)
        {
            return;
        }
        bool same = Slots.Count == state.pockets.Count;
        for (int i = 0; same && i < Slots.Count; i++)
        {
            // Slots are compared by value and in order, so the same items in a different order
            // count as a change.
            same = Slots[i].itemId == state.pockets[i].itemId && Slots[i].count == state.pockets[i].count;
        }
        if (same)
        {
            return;
        }
        Slots.Clear();
        foreach (InventorySlot slot in state.pockets)
        {
            // New copies are made here. Later edits to a state slot, such as count += in
            // CmdGiveItem, therefore never alter synced entries in place, and the comparison above
            // catches them.
            Slots.Add(new InventorySlot { itemId = slot.itemId, count = slot.count });
        }
    }

    /// <summary>Кладёт предмет: в место с тем же предметом, иначе в свободное; полные карманы отказывают.</summary>
    [Command]
    public void CmdGiveItem(string itemId, int count)
    {
        PlayerState state = ServerState;
        if (state == null)
        {
            TargetReport("партия не запущена");
            return;
        }
        if (string.IsNullOrEmpty(itemId) || count < 1)
        {
            TargetReport("нужен предмет и количество не меньше 1");
            return;
        }
        // The same item stacks with no upper limit: giving 5 and then 3 of one item leaves a
        // single slot holding 8.
        InventorySlot slot = state.pockets.Find(item => item.itemId == itemId);
        if (slot != null)
        {
            slot.count += count;
        }
        else if (state.pockets.Count < SlotCount)
        {
            state.pockets.Add(new InventorySlot { itemId = itemId, count = count });
        }
        else
        {
            TargetReport($"карманы полны ({state.pockets.Count}/{SlotCount}), {itemId} не помещается");
            return;
        }
        // Refresh runs now rather than waiting for Update, so the synced list changes in the same
        // frame as the command.
        Refresh();
        TargetReport($"{itemId} ×{count} в карманах, занято {state.pockets.Count}/{SlotCount}");
    }

    [Command]
    public void CmdClear()
    {
        PlayerState state = ServerState;
        if (state == null)
        {
            return;
        }
        state.pockets.Clear();
        Refresh();
        TargetReport("карманы пусты");
    }

    [TargetRpc]
    private void TargetReport(string text)
    {
        Debug.Log("[Inventory] " + text);
    }
}
