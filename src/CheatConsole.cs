/*
 * Gathers cheat commands from static methods marked with CheatCommandAttribute and runs them from
 * a line typed into an IMGUI text field. Awake keeps a single instance across scene loads and
 * builds the command table once. Update toggles the console on the backquote key and, on Enter,
 * passes the typed line to Execute, which splits it into a command name and string arguments.
 * OnGUI draws only while the console is open and writes the field back into input every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Консоль читов: открывается и закрывается клавишей «`», выполняет строку «команда аргументы…».
/// Команды — статические методы с <see cref="CheatCommandAttribute"/> во всех загруженных сборках.
/// </summary>
public class CheatConsole : MonoBehaviour
{
    public static CheatConsole Instance { get; private set; }

    public bool IsOpen { get; private set; }

    /// <summary>
    /// The table is sorted and ignores case, so help lists commands alphabetically and GOD finds
    /// god. A later command whose name matches ignoring case replaces the earlier one.
    /// </summary>
    private readonly SortedDictionary<string, (MethodInfo method, string description)> commands =
        new SortedDictionary<string, (MethodInfo, string)>(StringComparer.OrdinalIgnoreCase);
    private string input = string.Empty;

    private void Awake()
    {
        // A second console destroys its whole GameObject, not just this component, so every other
        // component on that object goes with it.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        Register();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Register()
    {
        // Only assemblies that can hold the attribute are scanned: this one and those referencing it.
        Assembly game = typeof(CheatCommandAttribute).Assembly;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // GetReferencedAssemblies lists only direct references, so an assembly that reaches
            // the attribute's assembly only through another one is skipped.
            if (assembly != game && assembly.GetReferencedAssemblies().All(n => n.Name != game.GetName().Name)) continue;
            foreach (Type type in assembly.GetTypes())
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attribute = method.GetCustomAttribute<CheatCommandAttribute>();
                if (attribute == null) continue;
                ParameterInfo[] parameters = method.GetParameters();
                // Only methods taking exactly one string[] are accepted, which matches the single
                // argument Execute passes.
                if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string[]))
                    commands[attribute.Name] = (method, attribute.Description);
                else
                    Debug.LogWarning($"[Cheat] {type.Name}.{method.Name}: команда должна принимать (string[] args) — пропущена.");
            }
        }
    }

    /// <summary>Выполнить строку: первое слово — команда (регистр не важен), остальные — её аргументы.</summary>
    public void Execute(string line)
    {
        // Splitting with null separators splits on any whitespace and drops empty entries, so "
        // god   on " gives ["god", "on"].
        string[] words = (line ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;

        // help is checked before the table, so a command registered under the name help is never
        // reached.
        if (words[0].Equals("help", StringComparison.OrdinalIgnoreCase))
        {
            Debug.Log("[Cheat] Команды:\n" + string.Join("\n", commands.Select(c => $"  {c.Key} — {c.Value.description}")));
            return;
        }
        if (!commands.TryGetValue(words[0], out var command))
        {
            Debug.LogWarning($"[Cheat] Неизвестная команда «{words[0]}». Список команд: help");
            return;
        }
        try
        {
            // The arguments are the words after the name, or an empty array when there are none.
            // The method is static, so the target is null.
            command.method.Invoke(null, new object[] { words.Skip(1).ToArray() });
        }
        catch (TargetInvocationException e)
        {
            // Exceptions thrown inside a command arrive wrapped in TargetInvocationException, and
            // only the inner message is logged.
            Debug.LogError($"[Cheat] {words[0]}: {e.InnerException?.Message}");
        }
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) return;
        if (keyboard.backquoteKey.wasPressedThisFrame)
        {
            // Toggling clears the typed text in both directions, and Enter is acted on only while
            // the console is open.
            IsOpen = !IsOpen;
            input = string.Empty;
        }
        else if (IsOpen && keyboard.enterKey.wasPressedThisFrame)
        {
            Execute(input);
            input = string.Empty;
        }
    }

    private void OnGUI()
    {
        if (!IsOpen) return;
        GUILayout.Label("Консоль (help — список команд, Enter — выполнить, ` — закрыть):");
        input = GUILayout.TextField(input);
    }
}
