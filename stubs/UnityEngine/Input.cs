// Stand-in for Unity's Input System, not the package: a keyboard and a mouse whose state the host latches once a frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static partial class Host
    {
        // The one host call for input: what is held in the next frame, with that frame's mouse movement and scroll.
        public static void Input(IEnumerable<string> held, Vector2 delta = default, Vector2 scroll = default)
        {
            InputState.Set(held, delta, scroll);
        }
    }

    static class InputState
    {
        static readonly HashSet<string> pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static Vector2 pendingDelta, pendingScroll;
        internal static readonly List<ButtonControl> buttons = new List<ButtonControl>();

        internal static void Set(IEnumerable<string> held, Vector2 delta, Vector2 scroll)
        {
            pending.Clear();
            foreach (var key in held) pending.Add(key);
            pendingDelta = delta;
            pendingScroll = scroll;
        }

        internal static void Latch()
        {
            _ = InputSystem.Keyboard.current;
            foreach (var b in buttons) b.Latch(pending.Contains(b.name) || b.alias != null && pending.Contains(b.alias));
            InputSystem.Mouse.current.delta.value = pendingDelta;
            InputSystem.Mouse.current.scroll.value = pendingScroll;
            pendingDelta = pendingScroll = Vector2.zero;
        }

        internal static void Reset()
        {
            pending.Clear();
            pendingDelta = pendingScroll = Vector2.zero;
            Latch();
            Latch();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal readonly string name, alias;
        bool pressed, pressedThisFrame;

        internal ButtonControl(string name, string alias = null)
        {
            this.name = name;
            this.alias = alias;
            InputState.buttons.Add(this);
        }

        internal void Latch(bool down)
        {
            pressedThisFrame = down && !pressed;
            pressed = down;
        }

        public bool isPressed => pressed;
        /// <summary>
        /// Unlike Unity's ButtonControl, there is no wasReleasedThisFrame or pressure value here.
        /// </summary>
        public bool wasPressedThisFrame => pressedThisFrame;
    }

    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(string name, string alias = null) : base(name, alias) { }
    }

    public sealed class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() { return value; }
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice { }

    public sealed class Keyboard : InputDevice
    {
        /// <summary>
        /// Keyboard.current always exists here, as does Mouse.current, whereas Unity's are null
        /// when no such device is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        /// <summary>
        /// Only these keys exist, each held when its name or alias appears among the held words in
        /// any case, whereas Unity's Keyboard has a control for every key.
        /// </summary>
        public KeyControl wKey { get; } = new KeyControl("W");
        public KeyControl aKey { get; } = new KeyControl("A");
        public KeyControl sKey { get; } = new KeyControl("S");
        public KeyControl dKey { get; } = new KeyControl("D");
        public KeyControl eKey { get; } = new KeyControl("E");
        public KeyControl qKey { get; } = new KeyControl("Q");
        public KeyControl rKey { get; } = new KeyControl("R");
        public KeyControl hKey { get; } = new KeyControl("H");
        public KeyControl tKey { get; } = new KeyControl("T");
        public KeyControl iKey { get; } = new KeyControl("I");
        public KeyControl tabKey { get; } = new KeyControl("Tab");
        public KeyControl escapeKey { get; } = new KeyControl("Escape", "Esc");
        public KeyControl spaceKey { get; } = new KeyControl("Space");
        public KeyControl enterKey { get; } = new KeyControl("Enter", "Return");
        public KeyControl f1Key { get; } = new KeyControl("F1");
        public KeyControl f5Key { get; } = new KeyControl("F5");
        public KeyControl leftShiftKey { get; } = new KeyControl("LeftShift", "Shift");
        public KeyControl rightShiftKey { get; } = new KeyControl("RightShift");
        public KeyControl upArrowKey { get; } = new KeyControl("UpArrow", "Up");
        public KeyControl downArrowKey { get; } = new KeyControl("DownArrow", "Down");
        public KeyControl leftArrowKey { get; } = new KeyControl("LeftArrow", "Left");
        public KeyControl rightArrowKey { get; } = new KeyControl("RightArrow", "Right");
        public KeyControl pageUpKey { get; } = new KeyControl("PageUp");
        public KeyControl pageDownKey { get; } = new KeyControl("PageDown");
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        /// <summary>
        /// Unity's Mouse also reports a position, which this one lacks; delta and scroll carry only
        /// what Host.Input gave for the next frame.
        /// </summary>
        public ButtonControl leftButton { get; } = new ButtonControl("LeftButton");
        public ButtonControl rightButton { get; } = new ButtonControl("RightButton");
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    // No gamepad is connected: current stays null, as in Unity until one is plugged in.
    public sealed class Gamepad : InputDevice
    {
        public static Gamepad current => null;
        public Vector2Control leftStick { get; } = new Vector2Control();
        public Vector2Control rightStick { get; } = new Vector2Control();
        public ButtonControl buttonSouth { get; } = new ButtonControl("ButtonSouth");
        public ButtonControl leftStickButton { get; } = new ButtonControl("LeftStickButton");
        public ButtonControl startButton { get; } = new ButtonControl("StartButton");
    }
}
