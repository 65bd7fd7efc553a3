// Stand-in for the InputUtils mod: its plug-in entry (so a hard dependency on it is met),
// LcInputActions, which builds an enabled InputAction for each [InputAction] property of a subclass,
// bound to its keyboard key, and the KeyboardControl binding paths.
using System;
using System.Reflection;
using BepInEx;
using LethalCompanyInputUtils.BindingPathEnums;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils
{
    [BepInPlugin("com.rune580.LethalCompanyInputUtils", "LethalCompany InputUtils", "0.7.0")]
    public sealed class LethalCompanyInputUtilsPlugin : BaseUnityPlugin
    {
    }
}

namespace LethalCompanyInputUtils.BindingPathEnums
{
    /// <summary>Keyboard controls; each stands for the binding path "&lt;Keyboard&gt;/name".</summary>
    public enum KeyboardControl
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }
}

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InputActionAttribute : Attribute
    {
        public InputActionAttribute(KeyboardControl kbmPath)
        {
            KbmPath = "<Keyboard>/" + kbmPath.ToString().ToLowerInvariant();
        }

        public string KbmPath { get; }
        public string Name { get; set; }
        public InputActionType ActionType { get; set; } = InputActionType.Button;
    }

    public abstract class LcInputActions
    {
        public const string KeyboardAndMouseGroup = "KeyboardAndMouse";

        protected LcInputActions()
        {
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                InputActionAttribute attribute = property.GetCustomAttribute<InputActionAttribute>();
                if (attribute == null || property.PropertyType != typeof(InputAction))
                {
                    continue;
                }

                InputAction action = new InputAction(attribute.Name ?? property.Name, attribute.ActionType);
                action.AddBinding(attribute.KbmPath, KeyboardAndMouseGroup);
                property.SetValue(this, action);
                action.Enable();
            }
        }
    }
}
