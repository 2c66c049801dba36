/*
 * Mirrors a server-side PlayerState into replicated fields and draws the owning player's HUD.
 * ServerBind stores the state, and from then on the server copies color, bag flag, capacity, hut
 * index, score and bag contents into synced fields every frame. On the owning client, OnGUI reads
 * those fields to draw three things: a score panel while inside the player's own hut, a timed
 * message banner, and a row of bag slots. The static Local points at the instance this client has
 * authority over. It is cleared on authority loss or destroy, so callers must handle null.
 */
using Mirror;
using UnityEngine;

public partial class GemBagController : NetworkBehaviour
{
    const float MessageDuration = 3f;

    /// <summary>
    /// Set when authority starts. It is only reset if it still refers to this instance, so a newer
    /// owner is never cleared by an older one.
    /// </summary>
    public static GemBagController Local { get; private set; }

    [SyncVar] private GameColor color;
    /// <summary>
    /// -1 means no hut. IsInsideOwnHut and Refresh both rely on this sentinel.
    /// </summary>
    [SyncVar] private int hutIndex = -1;
    [SyncVar] private bool hasBag;
    [SyncVar] private int capacity;
    [SyncVar] private int score;
    /// <summary>
    /// Replicated copy of the bag. Refresh rewrites it only when the contents differ.
    /// </summary>
    public readonly SyncList<GameColor> Bag = new SyncList<GameColor>();
    public GameColor PlayerColor => color;
    public int HutIndex => hutIndex;
    public bool HasBag => hasBag;
    public int Capacity => capacity;
    public int Score => score;
    public bool IsInsideOwnHut
    {
        get
        {
            // Runs on the owning client using the replicated hutIndex, so it depends on the hut
            // with that index existing locally.
            Hut hut = hutIndex >= 0 ? Hut.FindByIndex(hutIndex) : null;
            return hut != null && hut.ContainsPoint(transform.position);
        }
    }

    private PlayerState playerState;
    private string message;
    private float messageUntil;
    private GUIStyle messageStyle;
    private GUIStyle scoreStyle;
    private GUIStyle bagStyle;

    [Server]
    public void ServerBind(PlayerState state)
    {
        playerState = state;
        Refresh();
    }

    public override void OnStartAuthority()
    {
        base.OnStartAuthority();
        Local = this;
    }

    public override void OnStopAuthority()
    {
        base.OnStopAuthority();
        if (Local == this)
            Local = null;
    }

    private void OnDestroy()
    {
        if (Local == this)
            Local = null;
    }

    private void Update()
    {
        // Nothing is replicated until ServerBind has supplied a PlayerState.
        if (isServer && playerState != null)
            Refresh();
    }

    [Server]
    private void Refresh()
    {
        // Any missing link in the chain from manager to session state leaves hut null. The player
        // then shows hutIndex -1 and score 0.
        GameState state = (NetworkManager.singleton as GameNetworkManager)?.Session?.State;
        HutState hut = state != null && playerState.hutId.IsValid ? state.FindHut(playerState.hutId) : null;
        // Assigning through the Network-prefixed setters marks the SyncVars changed so Mirror
        // sends them to clients.
        Networkcolor = playerState.color;
        NetworkhasBag = playerState.hasGemBag;
        Networkcapacity = MatchGemParameters.Current.BagCapacity;
        NetworkhutIndex = hut != null ? hut.placeIndex : -1;
        Networkscore = hut != null ? hut.depositedUnits : 0;

        // Compares element by element so an unchanged bag is not cleared and re-added every frame.
        // For example, if Bag holds [Red, Blue] and the state holds [Red, Yellow], the loop stops
        // at index 1 and the list is rebuilt.
        bool same = Bag.Count == playerState.gemBag.Count;
        for (int i = 0; same && i < Bag.Count; i++)
            same = Bag[i] == playerState.gemBag[i];
        if (!same)
        {
            Bag.Clear();
            Bag.AddRange(playerState.gemBag);
        }
    }

    public void ShowMessage(string text)
    {
        message = text;
        // The deadline uses local Time.time, so the banner's lifetime is measured on whichever
        // machine calls this.
        messageUntil = Time.time + MessageDuration;
    }

    [TargetRpc]
    public void TargetShowMessage(string text)
    {
        // Runs on the client that owns this object, letting the server route text into that
        // player's banner.
        ShowMessage(text);
    }

    [TargetRpc]
    private void TargetCheatResult(string text)
    {
        Debug.Log("[Cheat] " + text);
    }

    [Command]
    public void CmdDebugClaimHut(int place)
    {
        // In non-debug builds the command is dropped without any reply to the client.
        if (!Debug.isDebugBuild)
            return;

        MatchGameplay gameplay = (NetworkManager.singleton as GameNetworkManager)?.Session?.Gameplay;
        // Without a running gameplay or a bound player, a fixed message is sent back instead of
        // calling the debug action.
        string result = gameplay != null && playerState != null
            ? gameplay.DebugClaim(playerState, place)
            : "партия не запущена";
        TargetCheatResult(result);
    }

    [Command]
    public void CmdDebugGiveGems(GameColor gemColor, int count)
    {
        if (!Debug.isDebugBuild)
            return;

        MatchGameplay gameplay = (NetworkManager.singleton as GameNetworkManager)?.Session?.Gameplay;
        string result = gameplay != null && playerState != null
            ? gameplay.DebugGiveGems(playerState, gemColor, count)
            : "партия не запущена";
        TargetCheatResult(result);
    }

    private void OnGUI()
    {
        // Only the owning client draws, so each player sees just their own HUD.
        if (!isOwned)
            return;

        if (messageStyle == null)
            messageStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };

        if (scoreStyle == null)
            scoreStyle = new GUIStyle(GUI.skin.box) { fontSize = 22, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };

        if (IsInsideOwnHut)
        {
            // A 360-pixel-wide box centered horizontally, 20 pixels from the top.
            Rect panel = new Rect((Screen.width - 360f) * 0.5f, 20f, 360f, 70f);
            GUI.Box(panel, $"Ваша хижина: {GemColors.Name(color)}\nСчёт: {score}", scoreStyle);
        }

        if (message != null && Time.time < messageUntil)
        {
            Rect banner = new Rect(0f, Screen.height * 0.62f, Screen.width, 40f);
            // Draws the same text twice: first in translucent black offset by 2 pixels as a
            // shadow, then in white on top.
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(new Rect(banner.x + 2f, banner.y + 2f, banner.width, banner.height), message, messageStyle);
            GUI.color = Color.white;
            GUI.Label(banner, message, messageStyle);
        }

        DrawBagHud();
    }

    private void DrawBagHud()
    {
        if (bagStyle == null)
            bagStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };

        if (!hasBag)
        {
            const float emptyWidth = 380f;
            const float panelHeight = 58f;
            Rect empty = new Rect((Screen.width - emptyWidth) * 0.5f, Screen.height - panelHeight - 24f, emptyWidth, panelHeight);
            DrawPanel(empty);
            // bagStyle is shared between both branches, so alignment is set explicitly each time.
            bagStyle.alignment = TextAnchor.MiddleCenter;
            GUI.Label(empty, "Сумки нет — займите хижину", bagStyle);
            return;
        }

        // Uses the larger of capacity and bag count so gems beyond capacity still get a slot.
        int slots = Mathf.Max(capacity, Bag.Count);
        const float labelWidth = 130f;
        const float slotSize = 34f;
        const float slotSpacing = 8f;
        // Width is label, 24 pixels of padding, slots and the gaps between them. With capacity 5:
        // 130 + 24 + 5×34 + 4×8 = 356 pixels.
        float panelWidth = labelWidth + 24f + slots * slotSize + (slots - 1) * slotSpacing;
        const float panelHeightFull = 58f;
        Rect panel = new Rect((Screen.width - panelWidth) * 0.5f, Screen.height - panelHeightFull - 24f, panelWidth, panelHeightFull);
        DrawPanel(panel);

        bagStyle.alignment = TextAnchor.MiddleLeft;
        GUI.Label(new Rect(panel.x + 12f, panel.y, labelWidth, panelHeightFull), $"Гемы {Bag.Count}/{capacity}", bagStyle);

        float startX = panel.x + 12f + labelWidth;
        float slotY = panel.y + 12f;
        for (int i = 0; i < slots; i++)
        {
            Rect slot = new Rect(startX + i * (slotSize + slotSpacing), slotY, slotSize, slotSize);
            GUI.color = new Color(1f, 1f, 1f, 0.35f);
            GUI.DrawTexture(slot, Texture2D.whiteTexture);
            // Filled slots take the gem's color; the rest get a dark fill. Both sit inside a faint
            // white 3-pixel frame.
            GUI.color = i < Bag.Count ? GemColors.ToColor(Bag[i]) : new Color(0.12f, 0.12f, 0.12f, 0.9f);
            GUI.DrawTexture(new Rect(slot.x + 3f, slot.y + 3f, slot.width - 6f, slot.height - 6f), Texture2D.whiteTexture);
        }
        // GUI.color is global state, so it is restored before other GUI code runs.
        GUI.color = Color.white;
    }

    /// <summary>
    /// Fills the rect with translucent black as a backdrop, then resets the tint.
    /// </summary>
    private static void DrawPanel(Rect rect)
    {
        GUI.color = new Color(0f, 0f, 0f, 0.55f);
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = Color.white;
    }
}
