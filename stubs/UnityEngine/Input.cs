// Stand-in for Unity's Input System: Keyboard.current and Mouse.current, fed by the player through
// StandIn. A press shows in wasPressedThisFrame for the one frame after it, isPressed while held.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool held;
        internal int down = -1, up = -1;
        public bool isPressed => held;
        public bool wasPressedThisFrame => down == Time.frameCount;
        public bool wasReleasedThisFrame => up == Time.frameCount;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        /// <summary>
        /// This is never null here, whereas in the Input System it is null when no keyboard is
        /// present. Only the keys listed below exist.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public readonly KeyControl aKey = new KeyControl(), dKey = new KeyControl(), eKey = new KeyControl(), fKey = new KeyControl(),
            hKey = new KeyControl(), iKey = new KeyControl(), kKey = new KeyControl(), lKey = new KeyControl(), mKey = new KeyControl(),
            qKey = new KeyControl(), rKey = new KeyControl(), sKey = new KeyControl(), wKey = new KeyControl(),
            digit1Key = new KeyControl(), digit2Key = new KeyControl(), digit3Key = new KeyControl(),
            digit4Key = new KeyControl(), digit5Key = new KeyControl(), digit6Key = new KeyControl(),
            enterKey = new KeyControl(), numpadEnterKey = new KeyControl(), escapeKey = new KeyControl(),
            tabKey = new KeyControl(), f9Key = new KeyControl();
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public readonly ButtonControl leftButton = new ButtonControl(), rightButton = new ButtonControl(), middleButton = new ButtonControl();
        public readonly Vector2Control position = new Vector2Control(), delta = new Vector2Control();
    }
}
