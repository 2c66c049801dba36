// Stand-in for Unity Input System actions: InputAction, InputActionMap, InputActionAsset, bindings by path and 2D-vector composites.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button }

    public struct InputBinding
    {
        public string name;
        public string path;
        public string overridePath;
        public bool isComposite;
        public bool isPartOfComposite;
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public sealed class InputAction : IDisposable
    {
        internal readonly List<InputBinding> bindingList = new List<InputBinding>();
        internal InputActionMap map;

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            this.name = name; // the type is not kept: every action reads the same way
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }
        public IReadOnlyList<InputBinding> bindings => bindingList;
        public bool enabled { get; private set; }
        internal string fullName => map != null ? map.name + "/" + name : name;

        /// <summary>
        /// Returns nothing here; Unity's AddBinding returns a binding syntax object for chaining.
        /// </summary>
        public void AddBinding(string path) => bindingList.Add(new InputBinding { path = path });

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            bindingList.Add(new InputBinding { path = composite, name = composite, isComposite = true });
            return new CompositeSyntax(this);
        }

        public struct CompositeSyntax
        {
            readonly InputAction owner;
            internal CompositeSyntax(InputAction owner) { this.owner = owner; }

            public CompositeSyntax With(string part, string binding)
            {
                owner.bindingList.Add(new InputBinding { name = part, path = binding, isPartOfComposite = true });
                return this;
            }
        }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => Disable();

        public T ReadValue<T>() where T : struct
        {
            Vector2 v = enabled ? Evaluate(false) : Vector2.zero;
            if (typeof(T) == typeof(Vector2)) return (T)(object)v;
            // A float read gives the vector's length here, even for a 2D binding; Unity throws
            // when T does not match the control's value type.
            if (typeof(T) == typeof(float)) return (T)(object)v.magnitude;
            throw new InvalidOperationException($"ReadValue<{typeof(T).Name}> is not supported by the stand-in");
        }

        public bool IsPressed() => enabled && Evaluate(false).magnitude >= 0.5f;
        public bool WasPressedThisFrame() => IsPressed() && Evaluate(true).magnitude < 0.5f;

        // The strongest binding wins; a 2D-vector composite adds its up/down/left/right parts, normalised.
        Vector2 Evaluate(bool previous)
        {
            Vector2 best = Vector2.zero;
            for (int i = 0; i < bindingList.Count; i++)
            {
                InputBinding b = bindingList[i];
                Vector2 v = Vector2.zero;
                if (b.isComposite)
                {
                    for (int j = i + 1; j < bindingList.Count && bindingList[j].isPartOfComposite; j++)
                    {
                        float pressed = Read(bindingList[j].effectivePath, previous).magnitude;
                        switch (bindingList[j].name?.ToLowerInvariant())
                        {
                            case "up": v.y += pressed; break;
                            case "down": v.y -= pressed; break;
                            case "left": v.x -= pressed; break;
                            case "right": v.x += pressed; break;
                        }
                    }
                    if (v.magnitude > 1f) v = v.normalized;
                }
                else if (!b.isPartOfComposite) v = Read(b.effectivePath, previous);
                if (v.magnitude > best.magnitude) best = v;
            }
            return best;
        }

        static Vector2 Read(string path, bool previous)
        {
            switch (InputDevice.Resolve(path))
            {
                case ButtonControl button: return new Vector2((previous ? button.wasPressedLastFrame : button.isPressed) ? 1f : 0f, 0f);
                case Vector2Control vector: return previous ? vector.previous : vector.value;
                default: return Vector2.zero;
            }
        }
    }

    public sealed class InputActionMap : IEnumerable<InputAction>
    {
        readonly List<InputAction> actions = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name; }

        public string name { get; }

        public InputAction AddAction(string name, InputActionType type = default, string binding = null)
        {
            var action = new InputAction(name, type, binding) { map = this };
            actions.Add(action);
            return action;
        }

        public void Enable() { foreach (InputAction a in actions) a.Enable(); }
        public void Disable() { foreach (InputAction a in actions) a.Disable(); }
        public IEnumerator<InputAction> GetEnumerator() => actions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        readonly List<InputActionMap> maps = new List<InputActionMap>();

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            maps.Add(map);
            return map;
        }

        public void Enable() { foreach (InputActionMap m in maps) m.Enable(); }
        public void Disable() { foreach (InputActionMap m in maps) m.Disable(); }
        public IEnumerator<InputAction> GetEnumerator() => maps.SelectMany(m => m).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
