// Stand-in: working replacement for Crucible's input contexts and gamepad reading (the maker's framework, not available here).
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Who has the input: the game itself, or a window (a menu, the inventory, a host window).</summary>
public enum InputContext { Gameplay, UserInterface }

/// <summary>The gamepad buttons Crucible reads for add-ons.</summary>
public enum GamepadButton { DPadRight, DPadLeft, DPadUp, DPadDown, RightStick, LeftBumper }

/// <summary>Gamepad button names: the game's input names (JoyDPadRight) and Crucible's short aliases (PadRight).</summary>
public static class GamepadMap
{
    private static readonly (GamepadButton Button, string Input, string Alias)[] names =
    {
        (GamepadButton.DPadRight, "JoyDPadRight", "PadRight"), (GamepadButton.DPadLeft, "JoyDPadLeft", "PadLeft"),
        (GamepadButton.DPadUp, "JoyDPadUp", "PadUp"), (GamepadButton.DPadDown, "JoyDPadDown", "PadDown"),
        (GamepadButton.RightStick, "JoyRStick", "PadRightStick"), (GamepadButton.LeftBumper, "JoyLBumper", "JoystickButton4"),
    };

    public static bool TryParse(string name, out GamepadButton button)
    {
        foreach (var entry in names)
            if (string.Equals(name, entry.Input, StringComparison.OrdinalIgnoreCase) || string.Equals(name, entry.Alias, StringComparison.OrdinalIgnoreCase))
            { button = entry.Button; return true; }
        button = default;
        return false;
    }

    internal static string InputName(GamepadButton button) => names[(int)button].Input;
}

/// <summary>Decides which context has input, and reads gamepad buttons that an add-on may consume.</summary>
public static class CyribexInput
{
    private static readonly HashSet<GamepadButton> consumed = new();

    /// <summary>The context the host gives input to (a window it opens takes UserInterface; closing it gives Gameplay back).</summary>
    public static InputContext Context { get; set; }

    /// <summary>The context holding input now: the host's, or UserInterface while the game's menu or inventory is open.</summary>
    public static InputContext Current => Menu.IsVisible() || InventoryGui.IsVisible() ? InputContext.UserInterface : Context;

    /// <summary>True when the given context does not hold the input (Allows(UserInterface): no window has it).</summary>
    public static bool Allows(InputContext context) => Current != context;

    public static bool PadDown(GamepadButton button) => !Consumed(button) && ZInput.GetButtonDown(GamepadMap.InputName(button));
    public static bool PadHeld(GamepadButton button) => !Consumed(button) && ZInput.GetButton(GamepadMap.InputName(button));

    /// <summary>Takes the press: the button reads as up for everyone asking Crucible until it is released.</summary>
    public static void PadConsume(GamepadButton button) => consumed.Add(button);

    private static bool Consumed(GamepadButton button)
    {
        if (consumed.Contains(button) && !ZInput.GetButton(GamepadMap.InputName(button))) consumed.Remove(button);
        return consumed.Contains(button);
    }
}
