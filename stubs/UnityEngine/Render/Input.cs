// Stand-in for Unity's Input System devices: a keyboard and a mouse that host/ and tests press and move between frames.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only a subset of keys is declared, numbered in declaration order from None = 0. A key's int
    /// value therefore differs from Unity's Key, which has many keys before A.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, P, Q, R, S, T, V, W, X, Z,
        Digit1, Digit2, Digit3,
        LeftShift, LeftCtrl, Escape,
        Home,
        NumpadEnter,
        F1, F2, F12,
    }

    public abstract class InputDevice
    {
        internal abstract void Sample();
        internal abstract void Reset();
    }

    public sealed class Keyboard : InputDevice
    {
        readonly KeyControl[] keys = new KeyControl[(int)Key.F12 + 1];
        Keyboard() { for (int i = 0; i < keys.Length; i++) keys[i] = new KeyControl((Key)i); }

        /// <summary>
        /// Never null here, while Unity's Keyboard.current is null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => keys[(int)key];
        public void Press(Key key) => keys[(int)key].Set(true);
        public void Release(Key key) => keys[(int)key].Set(false);
        internal override void Sample() { foreach (var k in keys) k.Sample(); }
        internal override void Reset() { foreach (var k in keys) k.Reset(); }

        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl f1Key => this[Key.F1];
    }

    public sealed class Mouse : InputDevice
    {
        Vector2 rawPosition, moved, scrolled;
        readonly ButtonControl[] buttons = { new ButtonControl(), new ButtonControl(), new ButtonControl() };
        Mouse() { }

        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
        /// <summary>Movement since the previous frame.</summary>
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton => buttons[0];
        public ButtonControl rightButton => buttons[1];

        /// <summary>Button 0 left, 1 right, 2 middle.</summary>
        public void Press(int button) => buttons[button].Set(true);
        public void Release(int button) => buttons[button].Set(false);
        public void MoveBy(Vector2 d) { moved += d; rawPosition += d; }
        public void SetPosition(Vector2 p) => rawPosition = p;
        public void ScrollBy(float y) => scrolled += new Vector2(0f, y);

        internal override void Sample()
        {
            foreach (var b in buttons) b.Sample();
            position.value = rawPosition; delta.value = moved; scroll.value = scrolled;
            moved = scrolled = Vector2.zero;
        }
        internal override void Reset()
        {
            foreach (var b in buttons) b.Reset();
            rawPosition = moved = scrolled = position.value = delta.value = scroll.value = Vector2.zero;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool down;
        int presses, releases;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Set(bool press)
        {
            if (press == down) return;
            down = press;
            if (press) presses++; else releases++;
        }

        internal void Sample()
        {
            isPressed = down;
            wasPressedThisFrame = presses > 0; wasReleasedThisFrame = releases > 0;
            presses = releases = 0;
        }

        internal void Reset() { down = isPressed = wasPressedThisFrame = wasReleasedThisFrame = false; presses = releases = 0; }
    }

    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
    }

    public sealed class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}
