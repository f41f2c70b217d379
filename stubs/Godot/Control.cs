// Stand-in for Godot's C# API (GodotSharp 4.4.1): CanvasItem, CanvasLayer, Control and the controls the mod uses (values kept, nothing drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public class CanvasItem : Node
    {
        public new class SignalName : Node.SignalName
        {
            public static readonly StringName VisibilityChanged = "visibility_changed";
        }

        public event Action VisibilityChanged { add => Connect(SignalName.VisibilityChanged, Callable.From(value)); remove => Disconnect(SignalName.VisibilityChanged, Callable.From(value)); }

        internal CanvasItem() { }
        private bool _visible = true;

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                NotifyVisibility(this);
            }
        }

        /// <summary>Raises visibility_changed on the item and on every visible CanvasItem below it.</summary>
        internal static void NotifyVisibility(Node from)
        {
            if (from is CanvasItem ci)
            {
                ci.EmitSignal(SignalName.VisibilityChanged);
                if (ci._visible) ci.QueueRedraw();
            }
            foreach (var c in from.GetChildren())
                if (c is CanvasItem { _visible: true }) NotifyVisibility(c);
        }

        public void Show() => Visible = true;
        public void Hide() => Visible = false;

        public bool IsVisibleInTree()
        {
            if (!IsInsideTree()) return false;
            for (Node? n = this; n != null; n = n.GetParent())
            {
                if (n is CanvasItem c && !c._visible) return false;
                if (n is CanvasLayer l) return l.Visible;
                if (n is Viewport) break;
            }
            return true;
        }

        public Color Modulate { get; set; } = new(1, 1, 1);
        public Material Material { get; set; }
        public int ZIndex { get; set; }

        // ---- drawing: _Draw runs when a redraw was asked for; the draw calls draw nothing ----
        [NonSerialized] private static readonly HashSet<CanvasItem> PendingDraw = new();
        public virtual void _Draw() { }
        public void QueueRedraw() { lock (PendingDraw) PendingDraw.Add(this); }

        internal static void RunPendingDraws()
        {
            CanvasItem[] items;
            lock (PendingDraw) { items = PendingDraw.ToArray(); PendingDraw.Clear(); }
            foreach (var c in items)
            {
                if (!IsInstanceValid(c) || !c.IsVisibleInTree()) continue;
                try { c._Draw(); }
                catch (Exception e) { GD.PushError($"{c.GetType().Name}._Draw: {e}"); }
            }
        }

        internal override void OnEnteredTree() => QueueRedraw();

        /// <summary>
        /// Each Draw* call here has an empty body and records nothing, unlike Godot, where each
        /// call adds a draw command to the item's canvas while _Draw runs.
        /// </summary>
        public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
        public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1, float dash = 2, bool aligned = true, bool antialiased = false) { }
        public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
        public void DrawPolyline(ReadOnlySpan<Vector2> points, Color color, float width, bool antialiased) { }
        public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
        public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
        public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
        public void DrawColoredPolygon(ReadOnlySpan<Vector2> points, Color color, ReadOnlySpan<Vector2> uvs, Texture2D texture) { }
        public void DrawSetTransform(Vector2 position, float rotation = 0, Vector2? scale = null) { }

        /// <summary>
        /// Where no Viewport is found this gives a fixed 1920 by 1080 rectangle, unlike Godot,
        /// which reports an error and returns an empty Rect2 for an item outside the tree.
        /// </summary>
        public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2(0, 0, 1920, 1080);
        /// <summary>
        /// The basis is always the identity and the origin only sums Control positions, so scale,
        /// rotation, pivot and canvas layer transforms are left out, unlike Godot.
        /// </summary>
        public Transform2D GetGlobalTransformWithCanvas() => new(new Vector2(1, 0), new Vector2(0, 1), this is Control c ? c.GlobalPosition : Vector2.Zero);
    }

    public class CanvasLayer : Node
    {
        public new class SignalName : Node.SignalName
        {
            public static readonly StringName VisibilityChanged = "visibility_changed";
        }
        public event Action VisibilityChanged { add => Connect(SignalName.VisibilityChanged, Callable.From(value)); remove => Disconnect(SignalName.VisibilityChanged, Callable.From(value)); }

        public CanvasLayer() { }
        private bool _visible = true;
        public int Layer { get; set; } = 1;
        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                EmitSignal(SignalName.VisibilityChanged);
                foreach (var c in GetChildren()) if (c is CanvasItem { Visible: true }) CanvasItem.NotifyVisibility(c);
            }
        }
        public void Show() => Visible = true;
        public void Hide() => Visible = false;
    }

    public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2, Fill = 3 }
    public enum VerticalAlignment : long { Top = 0, Center = 1, Bottom = 2, Fill = 3 }

    public class Control : CanvasItem
    {
        public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }
        public enum FocusModeEnum : long { None = 0, Click = 1, All = 2 }
        public enum CursorShape : long { Arrow = 0, Ibeam = 1, PointingHand = 2 }
        [Flags] public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
        public enum LayoutPreset : long { TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5, CenterRight = 6, CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11, BottomWide = 12, VcenterWide = 13, HcenterWide = 14, FullRect = 15 }
        public enum LayoutPresetMode : long { Minsize = 0, KeepWidth = 1, KeepHeight = 2, KeepSize = 3 }

        public new class SignalName : CanvasItem.SignalName
        {
            public static readonly StringName GuiInput = "gui_input";
            public static readonly StringName MouseEntered = "mouse_entered";
            public static readonly StringName MouseExited = "mouse_exited";
            public static readonly StringName FocusEntered = "focus_entered";
        }

        public delegate void GuiInputEventHandler(InputEvent @event);

        public event GuiInputEventHandler GuiInput { add => Connect(SignalName.GuiInput, Callable.FromDelegate(value)); remove => Disconnect(SignalName.GuiInput, Callable.FromDelegate(value)); }
        public event Action MouseEntered { add => Connect(SignalName.MouseEntered, Callable.From(value)); remove => Disconnect(SignalName.MouseEntered, Callable.From(value)); }
        public event Action MouseExited { add => Connect(SignalName.MouseExited, Callable.From(value)); remove => Disconnect(SignalName.MouseExited, Callable.From(value)); }
        public event Action FocusEntered { add => Connect(SignalName.FocusEntered, Callable.From(value)); remove => Disconnect(SignalName.FocusEntered, Callable.From(value)); }

        public Control() { }

        private Vector2 _size, _customMinimumSize;
        private readonly Dictionary<string, object?> _themeOverrides = new();

        public Vector2 Position { get; set; }
        /// <summary>Never below the combined minimum size, as in Godot.</summary>
        public Vector2 Size
        {
            get => _size;
            set { var min = GetCombinedMinimumSize(); _size = new(Math.Max(value.X, min.X), Math.Max(value.Y, min.Y)); }
        }
        public Vector2 CustomMinimumSize { get => _customMinimumSize; set { _customMinimumSize = value; Size = _size; } }
        public Vector2 Scale { get; set; } = new(1, 1);
        public Vector2 PivotOffset { get; set; }
        public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
        public FocusModeEnum FocusMode { get; set; }
        public CursorShape MouseDefaultCursorShape { get; set; }
        public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
        public string TooltipText { get; set; } = "";
        public Theme Theme { get; set; }
        public NodePath FocusNeighborTop { get; set; } = new("");
        public NodePath FocusNeighborBottom { get; set; } = new("");

        /// <summary>
        /// Sums Position up the chain of Control parents only, ignoring Scale and any non-Control
        /// ancestor, unlike Godot's global position, which applies each parent's full transform.
        /// </summary>
        internal Vector2 GlobalPosition => (GetParent() is Control p ? p.GlobalPosition : Vector2.Zero) + Position;
        public Rect2 GetGlobalRect() => new(GlobalPosition, _size);

        /// <summary>No layout engine: controls size from their text (Label, Button) and containers from their children.</summary>
        internal virtual Vector2 OwnMinimumSize() => Vector2.Zero;
        public Vector2 GetCombinedMinimumSize()
        {
            var own = OwnMinimumSize();
            return new(Math.Max(own.X, _customMinimumSize.X), Math.Max(own.Y, _customMinimumSize.Y));
        }
        public void ResetSize() => Size = Vector2.Zero;

        /// <summary>
        /// Does nothing here, since no anchors are stored, unlike Godot, which sets the four
        /// anchors for the preset.
        /// </summary>
        public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false) { }

        /// <summary>Places the control in its parent's rectangle (or the viewport's) the way the preset says.</summary>
        public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
        {
            // Anchor of each side: 0 = begin, 1 = end, 2 = middle.
            var (l, t, r, b) = preset switch
            {
                LayoutPreset.TopLeft => (0, 0, 0, 0), LayoutPreset.TopRight => (1, 0, 1, 0), LayoutPreset.BottomLeft => (0, 1, 0, 1),
                LayoutPreset.BottomRight => (1, 1, 1, 1), LayoutPreset.CenterLeft => (0, 2, 0, 2), LayoutPreset.CenterTop => (2, 0, 2, 0),
                LayoutPreset.CenterRight => (1, 2, 1, 2), LayoutPreset.CenterBottom => (2, 1, 2, 1), LayoutPreset.Center => (2, 2, 2, 2),
                LayoutPreset.LeftWide => (0, 0, 0, 1), LayoutPreset.TopWide => (0, 0, 1, 0), LayoutPreset.RightWide => (1, 0, 1, 1),
                LayoutPreset.BottomWide => (0, 1, 1, 1), LayoutPreset.VcenterWide => (2, 0, 2, 1), LayoutPreset.HcenterWide => (0, 2, 1, 2),
                _ => (0, 0, 1, 1),
            };
            // Position and Size are set once from the parent's current size, and no anchors are
            // kept, so the control does not follow a later resize of its parent as it would in
            // Godot.
            var parent = GetParent() is Control pc ? pc.Size : GetViewportRect().Size;
            var min = GetCombinedMinimumSize();
            float w = resizeMode is LayoutPresetMode.KeepSize or LayoutPresetMode.KeepWidth ? _size.X : min.X;
            float h = resizeMode is LayoutPresetMode.KeepSize or LayoutPresetMode.KeepHeight ? _size.Y : min.Y;
            (float, float) Axis(int a0, int a1, float span, float len)
                => a0 != a1 ? (margin, span - 2 * margin) : a0 == 0 ? (margin, len) : a0 == 1 ? (span - len - margin, len) : ((span - len) / 2, len);
            var (x, sw) = Axis(l, r, parent.X, w);
            var (y, sh) = Axis(t, b, parent.Y, h);
            Position = new Vector2(x, y);
            Size = new Vector2(sw, sh);
        }

        // ---- theme: overrides are kept per name; GetThemeFont looks in this control's and its ancestors' Theme ----
        public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _themeOverrides["stylebox/" + name] = stylebox;
        public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides["font_size/" + name] = fontSize;
        public void AddThemeColorOverride(StringName name, Color color) => _themeOverrides["color/" + name] = color;
        public void AddThemeConstantOverride(StringName name, int constant) => _themeOverrides["constant/" + name] = constant;
        internal T? Override<T>(string kind, string name) where T : struct => _themeOverrides.TryGetValue(kind + "/" + name, out var v) && v is T t ? t : null;

        public Font GetThemeFont(StringName name, StringName themeType = null)
        {
            var type = themeType == null || themeType.IsEmpty ? GetType().Name : (string)themeType;
            for (Node? n = this; n != null; n = n.GetParent())
                if (n is Control { Theme: { } th } && (th.Get<Font>("font", name, type) ?? th.DefaultFont) is { } f) return f;
            // With no Theme font on this control or its ancestors this returns null, unlike Godot,
            // which falls back to the project and default theme fonts.
            return null!;
        }

        // ---- focus and input ----
        public void GrabFocus()
        {
            if (!IsInsideTree()) { GD.PushError("Condition \"!is_inside_tree()\" is true."); return; }
            if (FocusMode == FocusModeEnum.None) { GD.PushWarning("This control can't grab focus. Use FocusMode to allow a control to get focus."); return; }
            var vp = GetViewport();
            if (vp.FocusOwner == this) return;
            vp.FocusOwner = this;
            EmitSignal(SignalName.FocusEntered);
        }

        public bool HasFocus() => IsInsideTree() && GetViewport().FocusOwner == this;

        internal override void OnExitingTree()
        {
            if (HasFocus()) GetViewport().FocusOwner = null;
            if (GodotStandIn.Host.Hovered == this) GodotStandIn.Host.Hovered = null;
        }

        public void AcceptEvent() => GodotStandIn.Host.InputHandled = true;

        public virtual void _GuiInput(InputEvent @event) { }

        /// <summary>The control's own handling of GUI input, before _GuiInput (buttons press here).</summary>
        internal virtual void EngineGuiInput(InputEvent @event) { }
    }

    public class Container : Control
    {
        /// <summary>
        /// No container here places or resizes its children, unlike Godot, where each container
        /// arranges them whenever it sorts, each subclass in its own way.
        /// </summary>
        public Container() { }
        internal override Vector2 OwnMinimumSize()
        {
            float w = 0, h = 0;
            foreach (var c in GetChildren().OfType<Control>().Where(c => c.Visible))
            {
                var m = c.GetCombinedMinimumSize();
                w = Math.Max(w, m.X); h = Math.Max(h, m.Y);
            }
            return new(w, h);
        }
    }

    public class BoxContainer : Container
    {
        public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }
        public BoxContainer() { }
        public AlignmentMode Alignment { get; set; }
        internal virtual bool IsVertical => false;
        internal override Vector2 OwnMinimumSize()
        {
            var kids = GetChildren().OfType<Control>().Where(c => c.Visible).Select(c => c.GetCombinedMinimumSize()).ToList();
            if (kids.Count == 0) return Vector2.Zero;
            float sep = (Override<int>("constant", "separation") ?? 4) * (kids.Count - 1);
            return IsVertical ? new(kids.Max(k => k.X), kids.Sum(k => k.Y) + sep) : new(kids.Sum(k => k.X) + sep, kids.Max(k => k.Y));
        }
    }

    public class HBoxContainer : BoxContainer { public HBoxContainer() { } internal override bool IsVertical => false; }
    public class VBoxContainer : BoxContainer { public VBoxContainer() { } internal override bool IsVertical => true; }
    public class CenterContainer : Container { public CenterContainer() { } }
    /// <summary>
    /// Takes only the largest child minimum size, without the margin_* constants that Godot adds
    /// around it.
    /// </summary>
    public class MarginContainer : Container { public MarginContainer() { } }
    /// <summary>
    /// Adds no panel stylebox margins to the child minimum size, unlike Godot.
    /// </summary>
    public class PanelContainer : Container { public PanelContainer() { } }

    public class ScrollContainer : Container
    {
        public enum ScrollMode : long { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3, Reserve = 4 }
        public ScrollContainer() { }
        public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
        public bool FollowFocus { get; set; }
        internal override Vector2 OwnMinimumSize() => Vector2.Zero;
    }

    public class Label : Control
    {
        public Label() { MouseFilter = MouseFilterEnum.Ignore; }
        private string _text = "";
        public string Text { get => _text; set { _text = value ?? ""; Size = Size; } }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public TextServer.AutowrapMode AutowrapMode { get; set; }
        public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
        internal override Vector2 OwnMinimumSize() => TextSize(_text, Override<int>("font_size", "font_size") ?? 16, AutowrapMode != TextServer.AutowrapMode.Off);

        /// <summary>A plausible text extent (no font rendering here): half an em per character, 1.4 em per line.</summary>
        internal static Vector2 TextSize(string text, int fontSize, bool wraps)
        {
            var lines = text.Split('\n');
            return new(wraps ? 0 : lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.4f);
        }
    }

    public class TextServer : RefCounted
    {
        internal TextServer() { }
        public enum AutowrapMode : long { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }
        public enum OverrunBehavior : long { NoTrimming = 0, TrimChar = 1, TrimWord = 2, TrimEllipsis = 3, TrimWordEllipsis = 4 }
    }

    public class BaseButton : Control
    {
        public new class SignalName : Control.SignalName
        {
            public static readonly StringName Pressed = "pressed";
            public static readonly StringName Toggled = "toggled";
        }

        public delegate void ToggledEventHandler(bool toggledOn);
        public event Action Pressed { add => Connect(SignalName.Pressed, Callable.From(value)); remove => Disconnect(SignalName.Pressed, Callable.From(value)); }
        public event ToggledEventHandler Toggled { add => Connect(SignalName.Toggled, Callable.FromDelegate(value)); remove => Disconnect(SignalName.Toggled, Callable.FromDelegate(value)); }

        public BaseButton() { FocusMode = FocusModeEnum.All; }

        private bool _pressed;
        public bool Disabled { get; set; }
        public bool ToggleMode { get; set; }
        /// <summary>In toggle mode a change raises toggled.</summary>
        public bool ButtonPressed
        {
            get => _pressed;
            set
            {
                if (!ToggleMode) { _pressed = value; return; }
                if (_pressed == value) return;
                _pressed = value;
                EmitSignal(SignalName.Toggled, value);
            }
        }
        public void SetPressedNoSignal(bool pressed) => _pressed = pressed;

        /// <summary>A full click: toggles in toggle mode, then raises pressed. Nothing when disabled.</summary>
        internal bool Click()
        {
            if (Disabled) return false;
            if (ToggleMode) ButtonPressed = !_pressed;
            EmitSignal(SignalName.Pressed);
            return true;
        }

        internal override void EngineGuiInput(InputEvent @event)
        {
            if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } mb)
            {
                // A release counts as a click wherever the pointer is now, unlike Godot, which
                // drops the click when the button is released outside the control.
                if (mb.Pressed) { _armed = true; }
                else if (_armed) { _armed = false; Click(); }
                AcceptEvent();
            }
            else if (@event.IsActionPressed("ui_accept") && HasFocus()) { Click(); AcceptEvent(); }
        }
        [NonSerialized] private bool _armed;
    }

    public class Button : BaseButton
    {
        public Button() { }
        private string _text = "";
        public string Text { get => _text; set { _text = value ?? ""; Size = Size; } }
        public Texture2D Icon { get; set; }
        internal override Vector2 OwnMinimumSize() => Label.TextSize(_text, Override<int>("font_size", "font_size") ?? 16, false) + new Vector2(8, 8);
    }

    public class Range : Control
    {
        public Range() { }
        private double _max = 100, _value;
        /// <summary>
        /// Step is internal and there is no MinValue, so the lower bound is always 0, unlike Godot,
        /// where both are public properties and values round relative to MinValue.
        /// </summary>
        internal double Step = 1;
        public double MaxValue { get => _max; set { _max = value; Value = _value; } }
        /// <summary>Rounded to the step and kept within 0..MaxValue, as in Godot.</summary>
        public double Value { get => _value; set => _value = Math.Clamp(Step > 0 ? Math.Round(value / Step) * Step : value, 0, Math.Max(0, _max)); }
    }

    public class ProgressBar : Range
    {
        public ProgressBar() { Step = 0.01; }
        public bool ShowPercentage { get; set; } = true;
    }

    public class ColorRect : Control
    {
        public ColorRect() { }
        public Color Color { get; set; } = new(1, 1, 1);
    }

    public class TextureRect : Control
    {
        public enum ExpandModeEnum : long { KeepSize = 0, IgnoreSize = 1, FitWidth = 2, FitWidthProportional = 3, FitHeight = 4, FitHeightProportional = 5 }
        public enum StretchModeEnum : long { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }
        public TextureRect() { MouseFilter = MouseFilterEnum.Pass; }
        public Texture2D Texture { get; set; }
        public ExpandModeEnum ExpandMode { get; set; }
        public StretchModeEnum StretchMode { get; set; }
    }
}
