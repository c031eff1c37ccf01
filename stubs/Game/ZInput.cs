// Stand-in for the game's input layer: named buttons on the stand-in keyboard, and the mouse wheel.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    // The button's key; joystick buttons and unknown names have none.
    private static KeyCode Key(string name)
    {
        switch (name)
        {
            case "Jump": return KeyCode.Space;
            case "Attack": return KeyCode.Mouse0;
            case "Block": return KeyCode.Mouse1;
            default: return KeyCode.None;
        }
    }

    public static bool GetButton(string name)
    {
        KeyCode key = Key(name);
        return key != KeyCode.None && Engine.GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        KeyCode key = Key(name);
        return key != KeyCode.None && Engine.GetKeyDown(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel()
    {
        return Engine.ScrollWheel;
    }
}
