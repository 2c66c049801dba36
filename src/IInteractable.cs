using Mirror;

/// <summary>
/// Объект, с которым игрок взаимодействует клавишей Interact: фокус и подсказка — у владельца,
/// само действие — на сервере.
/// </summary>
public interface IInteractable
{
    void OnFocus();
    void OnLoseFocus();
    /// <summary>Вызывается на сервере; interactor — персонаж игрока.</summary>
    void OnInteract(NetworkIdentity interactor);
    string GetPrompt();
}
