// Stand-in for the Godot engine's main loop (not Godot API): the host program drives frames, input and the user:// folder through GodotStandIn.Host.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Godot;

namespace GodotStandIn
{
    /// <summary>
    /// The engine's side of the stand-in. Call <see cref="Init"/> once on the host's main thread, then
    /// <see cref="Frame"/> once a frame. Everything the scene tree does happens inside those calls, on that thread.
    /// </summary>
    public static class Host
    {
        public const double DefaultDelta = 1.0 / 60.0;

        private static SceneTree? _tree;
        private static readonly object Gate = new();
        private static readonly Queue<Action> Deferred = new();
        private static readonly List<Node> DeleteQueue = new();
        private static readonly List<string> ErrorList = new();
        private static bool _inFrame;

        public static string UserDir { get; set; } = Path.Combine(Path.GetTempPath(), "godot-standin-user");
        public static string ResDir { get; set; } = AppContext.BaseDirectory;
        public static Thread? MainThread { get; private set; }
        public static FrameSyncContext? Context { get; private set; }
        public static long FrameCount { get; private set; }
        public static double LastDelta { get; private set; }
        public static ulong TicksUsec { get; private set; }
        public static bool InputHandled { get; internal set; }
        internal static Control? Hovered;

        /// <summary>Set by SceneTree.Quit(exitCode); the host program decides when to stop.</summary>
        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }
        internal static void RequestQuit(int exitCode) { QuitRequested = true; ExitCode = exitCode; }

        /// <summary>Where GD.Print lines and engine errors go (stdout and stderr by default).</summary>
        public static Action<string> Output { get; set; } = Console.WriteLine;
        public static Action<string> ErrorOutput { get; set; } = Console.Error.WriteLine;

        /// <summary>The scene tree (Engine.GetMainLoop()); made on first use if Init was not called.</summary>
        public static SceneTree Tree => _tree ?? Init(UserDir);

        /// <summary>
        /// Starts a fresh engine on the calling thread: user:// maps to <paramref name="userDir"/>, a new SceneTree with its
        /// root window is in place, the frame SynchronizationContext is installed, and time, TimeScale, pressed actions and audio
        /// are reset. The InputMap (like project settings) is kept.
        /// </summary>
        public static SceneTree Init(string userDir, string? resDir = null)
        {
            UserDir = Path.GetFullPath(userDir);
            if (resDir != null) ResDir = Path.GetFullPath(resDir);
            MainThread = Thread.CurrentThread;
            Context = new FrameSyncContext();
            SynchronizationContext.SetSynchronizationContext(Context);
            lock (Gate) { Deferred.Clear(); DeleteQueue.Clear(); ErrorList.Clear(); }
            FrameCount = 0; TicksUsec = 0; LastDelta = 0; Hovered = null; _inFrame = false; QuitRequested = false; ExitCode = 0;
            Engine.Reset(); AudioServer.Reset(); Godot.Input.Reset();
            RenderingServer.RenderLoopEnabled = true;
            _tree = new SceneTree();
            _tree.Start();
            return _tree;
        }

        /// <summary>Same as Init.</summary>
        public static SceneTree Start(string userDir, string? resDir = null) => Init(userDir, resDir);

        // ---------------- frames ----------------

        /// <summary>
        /// One frame of <paramref name="delta"/> real seconds: process_frame (ToSignal awaiters resume), deferred calls,
        /// _Process(delta × Engine.TimeScale) in tree order, deferred calls, timers and tweens, _Draw, QueueFree'd nodes
        /// freed, deferred calls, RenderingServer's frame_post_draw (while the render loop is on; nothing is drawn),
        /// then the continuations posted to the SynchronizationContext.
        /// </summary>
        public static void Frame(double delta = DefaultDelta)
        {
            var tree = Tree;
            if (_inFrame) throw new InvalidOperationException("Host.Frame called from inside a frame.");
            if (MainThread != Thread.CurrentThread) throw new InvalidOperationException("Host.Frame must run on the thread that called Host.Init.");
            _inFrame = true;
            try
            {
                FrameCount++;
                LastDelta = delta;
                TicksUsec += (ulong)Math.Max(0, Math.Round(delta * 1_000_000));
                tree.ProcessStep(delta * Engine.TimeScale, delta);
                FlushDelete();
                FlushDeferred();
                if (RenderingServer.RenderLoopEnabled) RenderingServer.Singleton.EmitSignal(RenderingServer.SignalName.FramePostDraw);
                Context?.Drain();
            }
            finally { _inFrame = false; }
        }

        public static void RunFrames(int count, double delta = DefaultDelta)
        {
            for (int i = 0; i < count; i++) Frame(delta);
        }

        /// <summary>Runs frames until <paramref name="done"/> is true (checked before each frame); false if maxFrames ran out first.</summary>
        public static bool RunUntil(Func<bool> done, int maxFrames = 100_000, double delta = DefaultDelta)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                Frame(delta);
            }
            return done();
        }

        /// <summary>Runs frames until the task ends, then returns its result or throws its exception. Never blocks the main thread.</summary>
        public static void Wait(Task task, int maxFrames = 100_000, double delta = DefaultDelta)
        {
            if (!RunUntil(() => task.IsCompleted, maxFrames, delta)) throw new TimeoutException($"Task not finished after {maxFrames} frames.");
            task.GetAwaiter().GetResult();
        }

        public static T Wait<T>(Task<T> task, int maxFrames = 100_000, double delta = DefaultDelta)
        {
            Wait((Task)task, maxFrames, delta);
            return task.Result;
        }

        internal static void Defer(Action action) { lock (Gate) Deferred.Enqueue(action); }

        /// <summary>Runs the queued deferred calls, including those queued while it runs (as the engine's message queue does).</summary>
        public static void FlushDeferred()
        {
            for (int guard = 0; guard < 1_000_000; guard++)
            {
                Action? next;
                lock (Gate) { if (!Deferred.TryDequeue(out next)) return; }
                try { next(); }
                catch (Exception e) { GD.PushError($"Error calling deferred method: {e}"); }
            }
        }

        internal static void QueueDelete(Node node) { lock (Gate) DeleteQueue.Add(node); }

        private static void FlushDelete()
        {
            while (true)
            {
                Node[] batch;
                lock (Gate) { if (DeleteQueue.Count == 0) return; batch = DeleteQueue.ToArray(); DeleteQueue.Clear(); }
                foreach (var n in batch)
                    if (GodotObject.IsInstanceValid(n)) n.Free();
            }
        }

        // ---------------- input ----------------

        /// <summary>
        /// Dispatches an event as the window would: Input state, then _Input (last node first), then GUI input (the control
        /// under the mouse, or the focused control for keys and actions; GuiInput signal, _GuiInput, the control's own handling,
        /// then up to its parent controls), then (keys) _UnhandledKeyInput, then _UnhandledInput.
        /// Handling stops at SetInputAsHandled/AcceptEvent.
        /// </summary>
        public static void Input(InputEvent @event) => Dispatch(@event, null);

        private static void Dispatch(InputEvent @event, Control? mouseTarget)
        {
            var tree = Tree;
            Godot.Input.Track(@event);
            InputHandled = false;
            var nodes = new List<Node>();
            tree.Root.CollectTreeOrder(nodes);
            nodes.Reverse();
            bool Live(Node n) => GodotObject.IsInstanceValid(n) && n.TreeRef == tree && n.IsNodeReady() && n.CanProcess();

            foreach (var n in nodes)
            {
                if (!Live(n)) continue;
                Guard(n, "_Input", () => n._Input(@event));
                if (InputHandled) return;
            }

            if (!tree.Root.GuiDisableInput) Gui(tree, @event, mouseTarget);
            if (InputHandled) return;

            if (@event is InputEventKey)
                foreach (var n in nodes)
                {
                    if (!Live(n)) continue;
                    Guard(n, "_UnhandledKeyInput", () => n._UnhandledKeyInput(@event));
                    if (InputHandled) return;
                }
            foreach (var n in nodes)
            {
                if (!Live(n)) continue;
                Guard(n, "_UnhandledInput", () => n._UnhandledInput(@event));
                if (InputHandled) return;
            }
        }

        private static void Guard(Node n, string what, Action a)
        {
            try { a(); }
            catch (Exception e) { GD.PushError($"{n.GetType().Name}.{what}: {e}"); }
        }

        private static void Gui(SceneTree tree, InputEvent ev, Control? mouseTarget)
        {
            if (ev is InputEventMouse mouse)
            {
                var target = mouseTarget ?? ControlAt(tree, mouse.Position);
                if (target != Hovered)
                {
                    var old = Hovered;
                    Hovered = target;
                    if (old != null && GodotObject.IsInstanceValid(old)) old.EmitSignal(Control.SignalName.MouseExited);
                    target?.EmitSignal(Control.SignalName.MouseEntered);
                }
                if (target == null) return;
                if (ev is InputEventMouseButton { Pressed: true } && target.FocusMode != Control.FocusModeEnum.None) target.GrabFocus();
                for (Control? c = target; c != null; c = c.GetParent() as Control)
                {
                    if (c.MouseFilter == Control.MouseFilterEnum.Ignore) continue;
                    var local = (InputEventMouse)ev.MemberwiseCopy();
                    local.Position = mouse.Position - c.GlobalPosition;
                    Deliver(c, local);
                    if (InputHandled) return;
                    if (c.MouseFilter == Control.MouseFilterEnum.Stop) { InputHandled = true; return; }
                }
                return;
            }
            var focus = tree.Root.GuiGetFocusOwner();
            for (Control? c = focus; c != null && !InputHandled; c = c.GetParent() as Control) Deliver(c, ev);
        }

        private static void Deliver(Control c, InputEvent ev)
        {
            if (!GodotObject.IsInstanceValid(c) || !c.IsInsideTree() || !c.CanProcess()) return;
            c.EmitSignal(Control.SignalName.GuiInput, ev);
            if (InputHandled || !c.IsInsideTree()) return;
            Guard(c, "_GuiInput", () => c._GuiInput(ev));
            if (InputHandled || !c.IsInsideTree()) return;
            c.EngineGuiInput(ev);
        }

        /// <summary>The topmost visible control under a point: highest canvas layer first, then last in tree order.</summary>
        public static Control? ControlAt(SceneTree tree, Vector2 point)
        {
            var nodes = new List<Node>();
            tree.Root.CollectTreeOrder(nodes);
            return nodes.Select((n, i) => (n, i))
                .Where(x => x.n is Control c && c.MouseFilter != Control.MouseFilterEnum.Ignore && c.IsVisibleInTree() && c.GetGlobalRect().HasPoint(point))
                .OrderByDescending(x => LayerOf(x.n)).ThenByDescending(x => x.i)
                .Select(x => (Control)x.n).FirstOrDefault();
        }

        private static int LayerOf(Node n)
        {
            for (Node? p = n; p != null; p = p.GetParent()) if (p is CanvasLayer l) return l.Layer;
            return 0;
        }

        /// <summary>A key press and its release, with modifiers.</summary>
        public static void SendKey(Key key, bool ctrl = false, bool shift = false, bool alt = false)
        {
            Input(new InputEventKey { Keycode = key, Pressed = true, CtrlPressed = ctrl, ShiftPressed = shift, AltPressed = alt });
            Input(new InputEventKey { Keycode = key, Pressed = false, CtrlPressed = ctrl, ShiftPressed = shift, AltPressed = alt });
        }

        /// <summary>Same as SendKey.</summary>
        public static void PressKey(Key key, bool ctrl = false, bool shift = false, bool alt = false) => SendKey(key, ctrl, shift, alt);

        /// <summary>An InputEventAction: press then release, or only the given state.</summary>
        public static void SendAction(string action, bool? pressed = null)
        {
            if (pressed != false) Input(new InputEventAction { Action = action, Pressed = true });
            if (pressed != true) Input(new InputEventAction { Action = action, Pressed = false });
        }

        /// <summary>A left click at a point of the window (press and release).</summary>
        public static void ClickAt(Vector2 position)
        {
            Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = position });
            Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = position });
        }

        /// <summary>A left click in the middle of a control, given to that control (no hit testing, so its size and what lies
        /// on top don't matter); unhandled, it goes up to the parent controls as usual. False (no click) when not visible in the tree.
        /// Use ClickAt to click through hit testing.</summary>
        public static bool Click(Control control)
        {
            if (!GodotObject.IsInstanceValid(control) || !control.IsVisibleInTree()) return false;
            var at = control.GetGlobalRect().Position + control.Size / 2;
            Dispatch(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at }, control);
            Dispatch(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at }, control);
            return true;
        }

        /// <summary>
        /// Presses a button the way a user would: only if it is in the tree, visible, enabled and processing.
        /// Raises button_down, toggled (toggle mode), pressed, button_up. Returns whether it was pressed.
        /// </summary>
        public static bool Press(BaseButton button)
        {
            if (!GodotObject.IsInstanceValid(button) || !button.IsVisibleInTree() || !button.CanProcess()) return false;
            return button.Click();
        }

        // ---------------- output and errors ----------------

        public static IReadOnlyList<string> Errors { get { lock (Gate) return ErrorList.ToList(); } }
        public static void ClearErrors() { lock (Gate) ErrorList.Clear(); }

        internal static void ReportError(string message)
        {
            lock (Gate) ErrorList.Add(message);
            ErrorOutput(message);
        }

        internal static void PrintLine(string line) => Output(line);
        internal static void PrintErrorLine(string line) => ErrorOutput(line);

        // ---------------- inspection ----------------

        /// <summary>
        /// The tree below <paramref name="from"/> (default: root), one node a line, indented by depth:
        /// <c>Name (Class) "text" [hidden] [disabled]</c>. With visibleOnly, hidden branches are left out.
        /// </summary>
        public static string DumpTree(Node? from = null, bool visibleOnly = false)
        {
            var sb = new StringBuilder();
            void Walk(Node n, int depth)
            {
                bool hidden = n is CanvasItem { Visible: false } || n is CanvasLayer { Visible: false };
                if (visibleOnly && hidden) return;
                sb.Append(' ', depth * 2).Append((string)n.Name).Append(" (").Append(n.GetType().Name).Append(')');
                var text = TextOf(n);
                if (!string.IsNullOrEmpty(text)) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
                if (hidden) sb.Append(" [hidden]");
                if (n is BaseButton { Disabled: true }) sb.Append(" [disabled]");
                if (n is BaseButton { ToggleMode: true, ButtonPressed: true }) sb.Append(" [on]");
                sb.Append('\n');
                foreach (var c in n.GetChildren()) Walk(c, depth + 1);
            }
            Walk(from ?? Tree.Root, 0);
            return sb.ToString();
        }

        /// <summary>The text a node shows: a public string Text property (Label, Button, or a game class), else null.</summary>
        public static string? TextOf(Node node)
            => node.GetType().GetProperty("Text", BindingFlags.Public | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null)?.GetValue(node) as string;

        /// <summary>All nodes under <paramref name="from"/> (default root) in tree order.</summary>
        public static IEnumerable<Node> AllNodes(Node? from = null)
        {
            var list = new List<Node>();
            (from ?? Tree.Root).CollectTreeOrder(list);
            return list;
        }

        /// <summary>The first node in tree order with that name (any depth), or null.</summary>
        public static Node? Find(string name, Node? from = null) => AllNodes(from).FirstOrDefault(n => (string)n.Name == name);
    }

    /// <summary>The main thread's context: Post queues (from any thread); the host's Frame runs the queue at the end of each frame.</summary>
    public sealed class FrameSyncContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback callback, object? state)> _queue = new();

        public override void Post(SendOrPostCallback d, object? state) => _queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (Thread.CurrentThread == Host.MainThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Exception? error = null;
            Post(_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
            done.Wait();
            if (error != null) throw error;
        }

        public override SynchronizationContext CreateCopy() => this;

        public int Pending => _queue.Count;

        /// <summary>Runs queued continuations, including those queued meanwhile.</summary>
        public void Drain()
        {
            while (_queue.TryDequeue(out var item))
            {
                try { item.callback(item.state); }
                catch (Exception e) { GD.PushError($"Unhandled exception in a continuation: {e}"); }
            }
        }
    }
}
