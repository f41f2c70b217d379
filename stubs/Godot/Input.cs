// Stand-in for Godot's C# API (GodotSharp 4.4.1): input events, keys, Input and InputMap (events come from GodotStandIn.Host).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public enum Key : long
    {
        None = 0, Special = 4194304, Escape = 4194305, Tab = 4194306, Backtab = 4194307, Backspace = 4194308, Enter = 4194309, KpEnter = 4194310,
        Insert = 4194311, Delete = 4194312, Pause = 4194313, Home = 4194317, End = 4194318, Left = 4194319, Up = 4194320, Right = 4194321,
        Down = 4194322, Pageup = 4194323, Pagedown = 4194324, Shift = 4194325, Ctrl = 4194326, Meta = 4194327, Alt = 4194328,
        F1 = 4194332, F2 = 4194333, F3 = 4194334, F4 = 4194335, F5 = 4194336, F6 = 4194337, F7 = 4194338, F8 = 4194339, F9 = 4194340,
        F10 = 4194341, F11 = 4194342, F12 = 4194343, Space = 32, Key0 = 48, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53,
        Key6 = 54, Key7 = 55, Key8 = 56, Key9 = 57, A = 65, B = 66, C = 67, D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75,
        L = 76, M = 77, N = 78, O = 79, P = 80, Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90,
    }

    public enum MouseButton : long { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5, WheelLeft = 6, WheelRight = 7, Xbutton1 = 8, Xbutton2 = 9 }

    public class InputEvent : Resource
    {
        internal InputEvent() { }
        public bool IsPressed() => PressedState;
        public bool IsEcho() => EchoState;
        internal virtual bool PressedState => false;
        internal virtual bool EchoState => false;

        /// <summary>Whether this event matches the action's events in the InputMap (or is that action).</summary>
        public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false)
            => IsPressed() && (allowEcho || !IsEcho()) && InputMap.EventIsAction(this, action, exactMatch);
        public bool IsActionReleased(StringName action, bool exactMatch = false) => !IsPressed() && InputMap.EventIsAction(this, action, exactMatch);

        /// <summary>Whether this event, taken as an action's binding, matches <paramref name="ev"/>.</summary>
        internal virtual bool Matches(InputEvent ev, bool exactMatch) => false;
        internal InputEvent MemberwiseCopy() => (InputEvent)MemberwiseClone();
    }

    public class InputEventFromWindow : InputEvent
    {
        internal InputEventFromWindow() { }
    }

    public class InputEventWithModifiers : InputEventFromWindow
    {
        internal InputEventWithModifiers() { }
        public bool AltPressed { get; set; }
        public bool ShiftPressed { get; set; }
        public bool CtrlPressed { get; set; }
        public bool MetaPressed { get; set; }
        public bool IsCommandOrControlPressed() => OperatingSystem.IsMacOS() ? MetaPressed : CtrlPressed;
        internal int Modifiers => (ShiftPressed ? 1 : 0) | (CtrlPressed ? 2 : 0) | (AltPressed ? 4 : 0) | (MetaPressed ? 8 : 0);
    }

    public class InputEventKey : InputEventWithModifiers
    {
        public InputEventKey() { }
        public bool Pressed { get; set; }
        public Key Keycode { get; set; }
        public bool Echo { get; set; }
        internal override bool PressedState => Pressed;
        internal override bool EchoState => Echo;

        internal override bool Matches(InputEvent ev, bool exactMatch)
        {
            if (ev is not InputEventKey k) return false;
            bool match = Keycode == k.Keycode;
            if (k.Pressed) match &= (Modifiers & k.Modifiers) == Modifiers;
            if (exactMatch) match &= Modifiers == k.Modifiers;
            return match;
        }

        internal override string ToGodotString()
            => $"InputEventKey: keycode={Keycode}, ctrl={CtrlPressed}, shift={ShiftPressed}, alt={AltPressed}, pressed={Pressed}, echo={Echo}";
    }

    public class InputEventMouse : InputEventWithModifiers
    {
        internal InputEventMouse() { }
        public Vector2 Position { get; set; }
    }

    public class InputEventMouseButton : InputEventMouse
    {
        public InputEventMouseButton() { }
        public MouseButton ButtonIndex { get; set; }
        public bool Pressed { get; set; }
        public bool DoubleClick { get; set; }
        internal override bool PressedState => Pressed;
        internal override bool Matches(InputEvent ev, bool exactMatch) => ev is InputEventMouseButton m && m.ButtonIndex == ButtonIndex;
        internal override string ToGodotString() => $"InputEventMouseButton: button_index={ButtonIndex}, pressed={Pressed}, position={Position}, double_click={DoubleClick}";
    }

    public class InputEventMouseMotion : InputEventMouse
    {
        public InputEventMouseMotion() { }
    }

    public class InputEventAction : InputEvent
    {
        public InputEventAction() { }
        public StringName Action { get; set; } = "";
        public bool Pressed { get; set; }
        internal override bool PressedState => Pressed;
        internal override bool Matches(InputEvent ev, bool exactMatch) => ev is InputEventAction a && a.Action == Action;
        internal override string ToGodotString() => $"InputEventAction: action=\"{Action}\", pressed={Pressed}";
    }

    /// <summary>Actions and their events. Godot's built-in ui_* actions are there from the start.</summary>
    public static class InputMap
    {
        private static readonly Dictionary<StringName, List<InputEvent>> Actions = new();

        static InputMap() => LoadDefaults();

        private static void LoadDefaults()
        {
            lock (Actions)
            {
                void Keys(string action, params Key[] keys) { AddAction(action); foreach (var k in keys) ActionAddEvent(action, new InputEventKey { Keycode = k }); }
                // Only these keyboard bindings load, unlike Godot, whose defaults also bind joypad
                // buttons and define many more ui_* actions, such as ui_focus_prev and the
                // ui_text_* ones.
                Keys("ui_accept", Key.Enter, Key.KpEnter, Key.Space);
                Keys("ui_select", Key.Space);
                Keys("ui_cancel", Key.Escape);
                Keys("ui_focus_next", Key.Tab);
                Keys("ui_left", Key.Left);
                Keys("ui_right", Key.Right);
                Keys("ui_up", Key.Up);
                Keys("ui_down", Key.Down);
                Keys("ui_page_up", Key.Pageup);
                Keys("ui_page_down", Key.Pagedown);
                Keys("ui_home", Key.Home);
                Keys("ui_end", Key.End);
            }
        }

        public static bool HasAction(StringName action) { lock (Actions) return Actions.ContainsKey(action); }
        /// <summary>
        /// deadzone is ignored and adding an existing action quietly does nothing, unlike Godot,
        /// which stores the deadzone and reports an error for an action that already exists.
        /// </summary>
        public static void AddAction(StringName action, float deadzone = 0.2f) { lock (Actions) if (!Actions.ContainsKey(action)) Actions[action] = new(); }

        public static void ActionAddEvent(StringName action, InputEvent @event)
        {
            lock (Actions)
            {
                if (!Actions.TryGetValue(action, out var list)) { GD.PushError($"Request for nonexistent InputMap action '{action}'."); return; }
                list.Add(@event);
            }
        }


        public static bool EventIsAction(InputEvent @event, StringName action, bool exactMatch = false)
        {
            if (@event is InputEventAction a) return a.Action == action;
            lock (Actions)
            {
                if (!Actions.TryGetValue(action, out var list)) { GD.PushError($"Request for nonexistent InputMap action '{action}'."); return false; }
                return list.Any(e => e.Matches(@event, exactMatch));
            }
        }

        internal static IEnumerable<StringName> ActionsOf(InputEvent ev)
        {
            if (ev is InputEventAction a) return new[] { a.Action };
            lock (Actions) return Actions.Where(kv => kv.Value.Any(e => e.Matches(ev, false))).Select(kv => kv.Key).ToList();
        }
    }

    /// <summary>Pressed actions, fed by the events the host sends.</summary>
    public static class Input
    {
        private static readonly HashSet<StringName> Pressed = new();
        internal static void Reset() { lock (Pressed) Pressed.Clear(); }

        internal static void Track(InputEvent ev)
        {
            if (ev.IsEcho()) return;
            lock (Pressed)
                foreach (var action in InputMap.ActionsOf(ev))
                    if (ev.IsPressed()) Pressed.Add(action); else Pressed.Remove(action);
        }

        /// <summary>
        /// exactMatch is ignored, so a press of any event bound to the action counts, unlike Godot,
        /// where exactMatch counts only a press whose event matched exactly.
        /// </summary>
        public static bool IsActionPressed(StringName action, bool exactMatch = false) { lock (Pressed) return Pressed.Contains(action); }
    }
}
