/*
 * Declares the Revive button action through LethalCompanyInputUtils, bound by default to the H
 * key.
 */
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;
using KeyboardControl = LethalCompanyInputUtils.BindingPathEnums.KeyboardControl;

namespace UltimateRevive;

public sealed class ReviveInputActions : LcInputActions
{
    [InputAction(KeyboardControl.H, Name = "Revive", ActionType = InputActionType.Button)]
    public InputAction Revive { get; set; } = null!;
}
