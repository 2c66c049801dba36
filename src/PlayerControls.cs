/*
 * Builds a Player input map in code with six actions and their default keyboard and mouse
 * bindings, all owned by one InputActionAsset. Enable and Disable switch the whole asset, and the
 * binding-override methods pass straight through to it, so saved rebinds cover every action.
 * Player returns a small struct over the same action objects, so every copy shares their state.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Управление игрока: то, что Unity генерирует из PlayerControls.inputactions, написанное
/// вручную. Одна карта «Player».
/// </summary>
public class PlayerControls
{
    public InputActionAsset asset { get; }

    private readonly InputActionMap player;
    private readonly InputAction move, look, jump, sprint, interact, talk;

    public PlayerControls()
    {
        // ScriptableObject.CreateInstance makes an asset that exists only at runtime and is not
        // saved with the project.
        asset = ScriptableObject.CreateInstance<InputActionAsset>();
        player = asset.AddActionMap("Player");
        move = player.AddAction("Move", InputActionType.Value);
        // WASD is combined into one 2D vector composite: W alone gives (0,1) and D alone gives
        // (1,0).
        move.AddCompositeBinding("2DVector")
            .With("Up", "<Keyboard>/w")
            .With("Down", "<Keyboard>/s")
            .With("Left", "<Keyboard>/a")
            .With("Right", "<Keyboard>/d");
        // The mouse delta is the movement since the last update, not a screen position.
        look = player.AddAction("Look", InputActionType.Value, "<Mouse>/delta");
        jump = player.AddAction("Jump", InputActionType.Button, "<Keyboard>/space");
        sprint = player.AddAction("Sprint", InputActionType.Button, "<Keyboard>/leftShift");
        interact = player.AddAction("Interact", InputActionType.Button, "<Keyboard>/e");
        talk = player.AddAction("Talk", InputActionType.Button, "<Keyboard>/v");
    }

    public PlayerActions Player => new PlayerActions(this);

    public void Enable() => asset.Enable();
    public void Disable() => asset.Disable();

    // Binding overrides of every action in the asset.
    public string SaveBindingOverridesAsJson() => asset.SaveBindingOverridesAsJson();
    /// <summary>
    /// removeExisting defaults to true, so overrides missing from the JSON are dropped rather than
    /// kept.
    /// </summary>
    public void LoadBindingOverridesFromJson(string json, bool removeExisting = true)
        => asset.LoadBindingOverridesFromJson(json, removeExisting);
    public void RemoveAllBindingOverrides() => asset.RemoveAllBindingOverrides();

    public readonly struct PlayerActions
    {
        private readonly PlayerControls wrapper;

        public PlayerActions(PlayerControls wrapper)
        {
            this.wrapper = wrapper;
        }

        public InputAction Move => wrapper.move;
        public InputAction Look => wrapper.look;
        public InputAction Jump => wrapper.jump;
        public InputAction Sprint => wrapper.sprint;
        public InputAction Interact => wrapper.interact;
        public InputAction Talk => wrapper.talk;
    }
}
