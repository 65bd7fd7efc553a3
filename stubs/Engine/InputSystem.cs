// Stand-in for Unity's Input System: actions with bindings and groups, started/canceled callbacks,
// IsPressed, binding lookup and display strings, the action-change notice, and a keyboard device that
// the host program presses and releases keys on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public enum InputActionChange
    {
        ActionEnabled,
        ActionDisabled,
        ActionMapEnabled,
        ActionMapDisabled,
        BoundControlsChanged
    }

    public struct InputBinding
    {
        public string path;
        public string groups;

        public static InputBinding MaskByGroup(string group) => new InputBinding { groups = group };

        internal bool InGroup(string group) =>
            groups != null && groups.Split(';').Any(g => string.Equals(g, group, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();
        private bool _pressed;

        public InputAction(string name = null, InputActionType type = InputActionType.Value)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public IReadOnlyList<InputBinding> bindings => _bindings;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void AddBinding(string path, string groups)
        {
            _bindings.Add(new InputBinding { path = path, groups = groups });
            InputSystem.Register(this);
        }

        public void Enable()
        {
            if (!enabled)
            {
                enabled = true;
                InputSystem.RaiseChange(this, InputActionChange.ActionEnabled);
            }
        }

        public bool IsPressed() => enabled && _pressed;

        internal bool IsBoundTo(string path) => _bindings.Any(b => string.Equals(b.path, path, StringComparison.OrdinalIgnoreCase));

        internal void SetPressed(bool pressed)
        {
            if (!enabled || _pressed == pressed)
            {
                return;
            }

            _pressed = pressed;
            CallbackContext context = new CallbackContext(this);
            if (pressed)
            {
                started?.Invoke(context);
                performed?.Invoke(context);
            }
            else
            {
                canceled?.Invoke(context);
            }
        }

        public struct CallbackContext
        {
            internal CallbackContext(InputAction action)
            {
                this.action = action;
            }

            public InputAction action { get; }
        }
    }

    public static class InputActionRebindingExtensions
    {
        public static int GetBindingIndex(this InputAction action, InputBinding bindingMask)
        {
            for (int i = 0; i < action.bindings.Count; i++)
            {
                if (bindingMask.groups == null || action.bindings[i].InGroup(bindingMask.groups))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>The control's name from the binding path, upper-cased: "&lt;Keyboard&gt;/h" shows "H".</summary>
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
        {
            string path = action.bindings[bindingIndex].path ?? string.Empty;
            // Upper-cases the whole last path segment, so "<Keyboard>/space" shows "SPACE" in this
            // stub, while Unity shows the control's display name, such as "Space".
            return path.Substring(path.LastIndexOf('/') + 1).ToUpperInvariant();
        }
    }

    public static class InputSystem
    {
        private static readonly List<WeakReference<InputAction>> Actions = new List<WeakReference<InputAction>>();

        public static event Action<object, InputActionChange> onActionChange;

        internal static void Register(InputAction action)
        {
            if (!Actions.Any(w => w.TryGetTarget(out InputAction a) && a == action))
            {
                Actions.Add(new WeakReference<InputAction>(action));
            }
        }

        internal static void RaiseChange(InputAction action, InputActionChange change) => onActionChange?.Invoke(action, change);

        internal static void SetControl(string path, bool pressed)
        {
            foreach (WeakReference<InputAction> reference in Actions.ToArray())
            {
                if (reference.TryGetTarget(out InputAction action) && action.IsBoundTo(path))
                {
                    action.SetPressed(pressed);
                }
            }
        }
    }

    /// <summary>The keyboard device. Press and Release stand in for the player's fingers.</summary>
    public sealed class Keyboard
    {
        /// <summary>
        /// Always holds one instance in this stub, whereas Unity's Keyboard.current is null while
        /// no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public void Press(string key) => InputSystem.SetControl("<Keyboard>/" + key, true);

        public void Release(string key) => InputSystem.SetControl("<Keyboard>/" + key, false);
    }
}
