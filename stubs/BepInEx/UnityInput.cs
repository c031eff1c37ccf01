// Stand-in for BepInEx's UnityInput: the keyboard as the stand-in engine reports it.
using UnityEngine;

namespace BepInEx;

/// <summary>Reads keys held and keys gone down this frame.</summary>
public interface IInputSystem
{
    bool GetKey(KeyCode key);

    bool GetKeyDown(KeyCode key);
}

/// <summary>The input system plug-ins read.</summary>
public static class UnityInput
{
    public static IInputSystem Current { get; } = new EngineInput();

    private sealed class EngineInput : IInputSystem
    {
        public bool GetKey(KeyCode key) => Engine.GetKey(key);

        public bool GetKeyDown(KeyCode key) => Engine.GetKeyDown(key);
    }
}
