// Stand-in for Godot's C# API (GodotSharp 4.4.1): MainLoop, SceneTree, timers, viewports and windows.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot
{
    public class MainLoop : GodotObject
    {
        public MainLoop() { }
        public new class SignalName : GodotObject.SignalName { }
    }

    public class SceneTree : MainLoop
    {
        public delegate void NodeAddedEventHandler(Node node);

        public new class SignalName : MainLoop.SignalName
        {
            public static readonly StringName ProcessFrame = "process_frame";
            public static readonly StringName NodeAdded = "node_added";
        }

        public event NodeAddedEventHandler NodeAdded { add => Connect(SignalName.NodeAdded, Callable.FromDelegate(value)); remove => Disconnect(SignalName.NodeAdded, Callable.FromDelegate(value)); }
        public event Action ProcessFrame { add => Connect(SignalName.ProcessFrame, Callable.From(value)); remove => Disconnect(SignalName.ProcessFrame, Callable.From(value)); }

        private readonly Window _root;
        [NonSerialized] internal double ProcessDelta;
        [NonSerialized] internal readonly List<SceneTreeTimer> Timers = new();
        [NonSerialized] internal readonly List<Tween> Tweens = new();

        public SceneTree()
        {
            _root = new Window { Name = "root" };
        }

        internal void Start() => _root.EnterAsRoot(this);
        internal Node RootNodeAbove => _root;

        public Window Root => _root;
        public bool Paused { get; set; }
        public Node CurrentScene { get; set; }
        public void Quit(int exitCode = 0) => GodotStandIn.Host.RequestQuit(exitCode);

        internal void OnNodeAdded(Node node) => EmitSignal(SignalName.NodeAdded, node);

        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
        {
            // The processInPhysics argument is ignored here: every timer counts down in
            // ProcessStep. In Godot, a timer made with processInPhysics true ticks during the
            // physics step instead.
            var t = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways, IgnoreTimeScale = ignoreTimeScale };
            Timers.Add(t);
            return t;
        }

        public Tween CreateTween()
        {
            var t = new Tween();
            Tweens.Add(t);
            return t;
        }

        private List<Node> AllNodes()
        {
            var all = new List<Node>();
            _root.CollectTreeOrder(all);
            return all;
        }

        public Array<Node> GetNodesInGroup(StringName group) => new(AllNodes().Where(n => n.IsInGroup(group)));

        /// <summary>One frame's process step (called by GodotStandIn.Host.Frame).</summary>
        internal void ProcessStep(double scaled, double unscaled)
        {
            ProcessDelta = scaled;
            EmitSignal(SignalName.ProcessFrame);
            GodotStandIn.Host.FlushDeferred();
            foreach (var n in AllNodes())
            {
                if (!IsInstanceValid(n) || n.TreeRef != this || !n.IsNodeReady() || !n.IsProcessing() || !n.CanProcess()) continue;
                try { n._Process(scaled); }
                catch (Exception e) { GD.PushError($"{n.GetType().Name}._Process: {e}"); }
            }
            GodotStandIn.Host.FlushDeferred();
            foreach (var t in Timers.ToArray())
            {
                if (Paused && !t.ProcessAlways) continue;
                t.TimeLeft -= t.IgnoreTimeScale ? unscaled : scaled;
                if (t.TimeLeft > 0) continue;
                t.TimeLeft = 0;
                Timers.Remove(t);
                t.EmitSignal(SceneTreeTimer.SignalName.Timeout);
            }
            foreach (var t in Tweens.ToArray())
                if (!t.Advance(scaled, Paused)) Tweens.Remove(t);
            if (RenderingServer.RenderLoopEnabled) CanvasItem.RunPendingDraws();
        }
    }

    public class SceneTreeTimer : RefCounted
    {
        public new class SignalName : RefCounted.SignalName
        {
            public static readonly StringName Timeout = "timeout";
        }
        public event Action Timeout { add => Connect(SignalName.Timeout, Callable.From(value)); remove => Disconnect(SignalName.Timeout, Callable.From(value)); }
        internal SceneTreeTimer() { }
        public double TimeLeft { get; set; }
        internal bool ProcessAlways;
        internal bool IgnoreTimeScale;
    }

    public class Viewport : Node
    {
        internal Viewport() { }
        [NonSerialized] private ViewportTexture? _texture;
        [NonSerialized] internal Control? FocusOwner;

        public bool TransparentBg { get; set; }
        public bool Disable3D { get; set; }
        public bool GuiDisableInput { get; set; }

        internal virtual Vector2 ViewportSize => new(1920, 1080);

        public ViewportTexture GetTexture() => _texture ??= new ViewportTexture { Viewport = this };
        public Rect2 GetVisibleRect() => new(Vector2.Zero, ViewportSize);
        public void SetInputAsHandled() => GodotStandIn.Host.InputHandled = true;
        public Control GuiGetFocusOwner() => FocusOwner != null && IsInstanceValid(FocusOwner) && FocusOwner.IsInsideTree() ? FocusOwner : null!;
    }

    public class Window : Viewport
    {
        public Window() { }
        public Vector2I Size { get; set; } = new(1920, 1080);
        internal override Vector2 ViewportSize => Size;
    }

    public class SubViewport : Viewport
    {
        public enum UpdateMode : long { Disabled = 0, Once = 1, WhenVisible = 2, WhenParentVisible = 3, Always = 4 }
        public SubViewport() { }
        public Vector2I Size { get; set; } = new(512, 512);
        public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
        internal override Vector2 ViewportSize => Size;
    }
}
