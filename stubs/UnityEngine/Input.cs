// Part of the stand-in for the Unity engine (not rebuilt; only the members the project calls, plus the driving part a host uses).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TouchPhase
    {
        Began,
        Moved,
        Stationary,
        Ended,
        Canceled
    }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>Scripts read the current frame's state. The host sets the next frame's with the
    /// lowerCamel set* methods; Engine.step takes it over when the frame begins.</summary>
    public static class Input
    {
        private class State
        {
            public Touch[] touches = new Touch[0];
            public Vector3 mousePosition;
            public bool[] buttons = new bool[7];
            public Vector2 scroll;
            public Dictionary<string, float> axes = new Dictionary<string, float>();
            public HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>A copy without the one-frame parts (scroll, axes, keys).</summary>
            public State held() => new State { touches = touches, mousePosition = mousePosition, buttons = (bool[])buttons.Clone() };
        }

        private static State _next = new State();
        private static State _now = new State();
        private static bool[] _lastButtons = new bool[7];

        public static int touchCount => _now.touches.Length;
        public static Touch[] touches => (Touch[])_now.touches.Clone();
        public static Touch GetTouch(int index) => _now.touches[index];
        public static Vector3 mousePosition => _now.mousePosition;
        public static Vector2 mouseScrollDelta => _now.scroll;
        public static bool GetMouseButton(int button) => _now.buttons[button];
        public static bool GetMouseButtonDown(int button) => _now.buttons[button] && !_lastButtons[button];
        public static bool GetMouseButtonUp(int button) => !_now.buttons[button] && _lastButtons[button];
        public static float GetAxis(string axisName) => _now.axes.TryGetValue(axisName, out float value) ? value : 0f;

        /// <summary>Key names as the engine spells them, e.g. "space" (case is ignored).</summary>
        public static bool GetKeyDown(string name) => _now.keys.Contains(name);

        /// <summary>Seen by every following frame until set again.</summary>
        public static void setTouches(params Touch[] touches) => _next.touches = touches == null ? new Touch[0] : (Touch[])touches.Clone();

        /// <summary>Held until set again.</summary>
        public static void setMousePosition(Vector3 position) => _next.mousePosition = position;

        /// <summary>Held until set again; Down and Up come from the change between frames.</summary>
        public static void setMouseButton(int button, bool pressed) => _next.buttons[button] = pressed;

        /// <summary>For the next frame only.</summary>
        public static void setMouseScrollDelta(Vector2 delta) => _next.scroll = delta;

        /// <summary>For the next frame only.</summary>
        public static void setAxis(string name, float value) => _next.axes[name] = value;

        /// <summary>For the next frame only.</summary>
        public static void setKeyDown(string key) => _next.keys.Add(key);

        internal static void beginFrame()
        {
            _lastButtons = _now.buttons;
            _now = _next;
            _next = _now.held();
        }

        internal static void endFrame()
        {
            _lastButtons = _now.buttons;
            _now = _now.held();
        }

        internal static void reset()
        {
            _next = new State();
            _now = new State();
            _lastButtons = new bool[7];
        }
    }
}
