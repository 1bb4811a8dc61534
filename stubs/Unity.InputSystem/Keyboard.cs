/*
 * Stand-in for Unity's Input System, which can't be had here: one keyboard, whose X key the
 * host marks as pressed for the one frame of the press.
 */
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl xKey { get; } = new KeyControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        public bool wasPressedThisFrame { get; set; }
    }
}
