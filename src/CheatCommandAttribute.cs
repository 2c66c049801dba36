using System;

/// <summary>
/// Помечает статический метод <c>(string[] args)</c> как команду консоли читов (<see cref="CheatConsole"/>).
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class CheatCommandAttribute : Attribute
{
    public string Name { get; }
    public string Description { get; }

    public CheatCommandAttribute(string name, string description)
    {
        Name = name;
        Description = description;
    }
}
