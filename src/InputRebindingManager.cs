/*
 * Keeps one persistent instance that owns the PlayerControls asset; any later copy destroys itself
 * in Awake. Awake creates the controls and applies overrides saved as JSON in PlayerPrefs, so
 * saved keys are in place before OnEnable enables the actions. StartRebind disables one action and
 * runs an interactive rebinding that skips mouse controls. On completion it re-enables the action
 * and saves every override, while cancelling only re-enables it. ResetBindings clears the
 * overrides and the stored key.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Единственный на игру менеджер управления: держит <see cref="PlayerControls"/>,
/// переназначает клавиши и хранит переопределения в PlayerPrefs.
/// </summary>
public class InputRebindingManager : MonoBehaviour
{
    private const string BindingsSaveKey = "InputBindingsOverrides";

    /// <summary>
    /// Set only while an interactive rebinding runs, so OnDestroy can dispose it; both callbacks
    /// return it to null.
    /// </summary>
    private InputActionRebindingExtensions.RebindingOperation activeRebind;

    public static InputRebindingManager Instance { get; private set; }

    public PlayerControls Controls { get; private set; }

    private void Awake()
    {
        // A duplicate returns before Controls is assigned, so its enable and disable calls do
        // nothing.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
        Controls = new PlayerControls();
        LoadBindings();
    }

    private void OnEnable()
    {
        // A second copy has no Controls: it is enabled once and disabled at its destroy all the same.
        Controls?.Enable();
    }

    private void OnDisable()
    {
        Controls?.Disable();
    }

    private void OnDestroy()
    {
        activeRebind?.Dispose();
    }

    /// <summary>
    /// Интерактивное переназначение привязки: мышь исключена, по завершении
    /// привязки сохраняются и вызывается <paramref name="onComplete"/>.
    /// </summary>
    public void StartRebind(InputAction action, int bindingIndex, Action onComplete = null)
    {
        if (action == null)
        {
            Debug.LogWarning("[Input] StartRebind вызван с action == null.");
            return;
        }

        // Interactive rebinding requires the action to be disabled; both callbacks enable it
        // again.
        action.Disable();
        activeRebind = action.PerformInteractiveRebinding(bindingIndex)
            .WithControlsExcluding("Mouse")
            .OnMatchWaitForAnother(0.1f)
            .OnComplete(operation =>
            {
                operation.Dispose();
                activeRebind = null;
                action.Enable();
                SaveBindings();
                onComplete?.Invoke();
            })
            .OnCancel(operation =>
            {
                operation.Dispose();
                activeRebind = null;
                action.Enable();
            })
            .Start();
    }

    public void SaveBindings()
    {
        string json = Controls.SaveBindingOverridesAsJson();
        PlayerPrefs.SetString(BindingsSaveKey, json);
        PlayerPrefs.Save();
        Debug.Log("[Input] Биндинги сохранены в PlayerPrefs.");
    }

    public void LoadBindings()
    {
        // With no saved key, the default bindings stay as they are.
        if (!PlayerPrefs.HasKey(BindingsSaveKey)) return;

        string json = PlayerPrefs.GetString(BindingsSaveKey);
        // True clears existing overrides first, so only the saved set remains.
        Controls.LoadBindingOverridesFromJson(json, true);
        Debug.Log("[Input] Биндинги загружены из PlayerPrefs.");
    }

    public void ResetBindings()
    {
        Controls.RemoveAllBindingOverrides();
        PlayerPrefs.DeleteKey(BindingsSaveKey);
        Debug.Log("[Input] Биндинги сброшены к значениям по умолчанию.");
    }

    public void OpenRebindUI()
    {
        Debug.Log("[Input] OpenRebindUI() — заглушка, UI ребиндинга появится в фазе 5.");
    }
}
