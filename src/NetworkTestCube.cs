/*
 * A Mirror smoke test: the server picks a random colour when it starts the cube. The SyncVar
 * carries the colour to clients, and its hook paints the renderer.
 */
using Mirror;
using UnityEngine;

/// <summary>
/// Самодостаточный smoke-тест Mirror: сервер задаёт случайный цвет куба, клиенты его получают.
/// </summary>
public class NetworkTestCube : NetworkBehaviour
{
    [SyncVar(hook = nameof(OnColorChanged))]
    private Color syncedColor = Color.white;

    private Renderer cubeRenderer;

    private void Awake()
    {
        cubeRenderer = GetComponent<Renderer>();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        syncedColor = new Color(Random.value, Random.value, Random.value);
        Debug.Log($"[Net] NetworkTestCube.OnStartServer: netId={netId}, color={syncedColor}");
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        Debug.Log($"[Net] NetworkTestCube.OnStartClient: netId={netId}, isServer={isServer}, isClient={isClient}");
    }

    private void OnColorChanged(Color oldColor, Color newColor)
    {
        Debug.Log($"[Net] NetworkTestCube.OnColorChanged: {oldColor} -> {newColor}");
        if (cubeRenderer != null)
        {
            // Renderer.material gives this renderer its own material instance, so other objects
            // that share the asset keep their colour.
            cubeRenderer.material.color = newColor;
        }
    }
}
