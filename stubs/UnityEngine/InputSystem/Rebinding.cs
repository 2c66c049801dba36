// Stand-in for Unity's InputActionRebindingExtensions: binding overrides, their JSON, display strings and interactive rebinding.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            InputBinding b = action.bindingList[bindingIndex];
            b.overridePath = path;
            action.bindingList[bindingIndex] = b;
        }

        public static void RemoveAllBindingOverrides(this InputActionAsset actions)
        {
            foreach (InputAction a in actions)
                for (int i = 0; i < a.bindingList.Count; i++) a.ApplyBindingOverride(i, null);
        }

        /// <summary>
        /// Entries here name a binding by its index in the action's list, where Unity's JSON names
        /// it by binding id and also carries interaction and processor overrides, so entries
        /// without an index are skipped on load.
        /// </summary>
        public static string SaveBindingOverridesAsJson(this InputActionAsset actions)
        {
            var list = new JArray();
            foreach (InputAction a in actions)
                for (int i = 0; i < a.bindingList.Count; i++)
                    if (a.bindingList[i].overridePath != null)
                        list.Add(new JObject { ["action"] = a.fullName, ["index"] = i, ["path"] = a.bindingList[i].overridePath });
            return new JObject { ["bindings"] = list }.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static void LoadBindingOverridesFromJson(this InputActionAsset actions, string json, bool removeExisting = true)
        {
            if (removeExisting) actions.RemoveAllBindingOverrides();
            if (string.IsNullOrEmpty(json)) return;
            foreach (JToken b in JObject.Parse(json)["bindings"] ?? new JArray())
            {
                InputAction a = actions.FirstOrDefault(x => x.fullName == (string)b["action"]);
                int index = (int?)b["index"] ?? -1;
                if (a != null && index >= 0 && index < a.bindingList.Count) a.ApplyBindingOverride(index, (string)b["path"]);
            }
        }

        public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
        {
            string path = action.bindingList[bindingIndex].effectivePath;
            return InputDevice.Resolve(path)?.displayName ?? path;
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = 0)
            => new RebindingOperation(action, bindingIndex);

        // Waits for the next key pressed after Start and makes it the binding's override "<Keyboard>/<key>".
        // Disposing an operation that has not finished cancels it.
        public sealed class RebindingOperation : IDisposable
        {
            static readonly List<RebindingOperation> running = new List<RebindingOperation>();
            readonly InputAction action;
            readonly int bindingIndex;
            readonly List<string> excluded = new List<string>();
            Action<RebindingOperation> onComplete, onCancel;

            static RebindingOperation() { InputDevice.AfterAdvance += Poll; }

            internal RebindingOperation(InputAction action, int bindingIndex) { this.action = action; this.bindingIndex = bindingIndex; }

            // "Keyboard", "<Keyboard>" or "<Keyboard>/escape"; mouse paths exclude nothing, as only keys are taken.
            public RebindingOperation WithControlsExcluding(string path) { excluded.Add(path); return this; }
            /// <summary>
            /// The wait time is ignored and the first key found completes at once, where Unity
            /// waits this long for a better match.
            /// </summary>
            public RebindingOperation OnMatchWaitForAnother(float seconds) => this;
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { onComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { onCancel = callback; return this; }

            /// <summary>
            /// Unity's Start throws when the action is enabled, while this one has no such check.
            /// </summary>
            public RebindingOperation Start()
            {
                if (!running.Contains(this)) running.Add(this);
                return this;
            }

            public void Dispose()
            {
                if (running.Remove(this)) onCancel?.Invoke(this);
            }

            static void Poll()
            {
                foreach (RebindingOperation op in running.ToArray())
                {
                    ButtonControl key = Keyboard.current.allKeys.FirstOrDefault(k => k.wasPressedThisFrame && !op.Excludes(k));
                    if (key == null) continue;
                    running.Remove(op);
                    op.action.ApplyBindingOverride(op.bindingIndex, "<Keyboard>/" + key.name);
                    op.onComplete?.Invoke(op);
                }
            }

            bool Excludes(ButtonControl key) => excluded.Any(path =>
            {
                string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                return string.Equals(parts[0].Trim('<', '>'), "Keyboard", StringComparison.OrdinalIgnoreCase)
                    && (parts.Length == 1 || string.Equals(parts[1], key.name, StringComparison.OrdinalIgnoreCase));
            });
        }
    }
}
