// Stands in for the game's common UI nodes: buttons, labels, modal/overlay/capstone containers, popups, hotkeys, audio and the transition.
using Godot;
using MegaCrit.Sts2.addons.mega_text;
using MegaCrit.Sts2.Core.Nodes.GodotExtensions;
using MegaCrit.Sts2.Core.Nodes.Screens.ScreenContext;

namespace MegaCrit.Sts2.addons.mega_text
{
    public partial class MegaLabel : Label
    {
        /// <summary>Sets the text; the game also shrinks the font to fit, which a text screen needn't.</summary>
        public void SetTextAutoSize(string text) => Text = text;
    }
}

namespace MegaCrit.Sts2.Core.Nodes.GodotExtensions
{
    /// <summary>A control the player clicks; it emits Released with itself when let go.</summary>
    public partial class NClickableControl : Control
    {
        public new class SignalName : Control.SignalName
        {
            public static readonly StringName Released = "released";
        }

        public bool IsEnabled { get; set; } = true;

        bool _down;

        /// <summary>Released fires when the left button is let go after a press on this control.</summary>
        public override void _GuiInput(InputEvent @event)
        {
            if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left } mouse) return;
            if (mouse.Pressed) _down = true;
            else if (_down) { _down = false; Press(); }
            AcceptEvent();
        }

        /// <summary>Emits Released (what a click ends in).</summary>
        public virtual void Press()
        {
            if (!IsEnabled || !IsVisibleInTree()) { Logging.Log.Info($"{Name} can't be pressed now"); return; }
            EmitSignal(SignalName.Released, this);
        }

        /// <summary>A left click delivered straight to a control, as if the pointer were on it: press, then release.</summary>
        public static bool ClickDirect(Control control)
        {
            if (!GodotObject.IsInstanceValid(control) || !control.IsVisibleInTree()) return false;
            foreach (var pressed in new[] { true, false })
            {
                var ev = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed, Position = control.Size / 2 };
                control.EmitSignal(Control.SignalName.GuiInput, ev);
                control._GuiInput(ev);
            }
            return true;
        }
    }

    public partial class NButton : NClickableControl
    {
        public string LabelText => GetNodeOrNull<Label>("Label")?.Text ?? "";
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.ScreenContext
{
    public interface IScreenContext
    {
        Control? DefaultFocusedControl { get; }
    }
}

namespace MegaCrit.Sts2.Core.Nodes
{
    /// <summary>Builds the plain nodes the game's screens are made of.</summary>
    public static class Ui
    {
        public static T Add<T>(Node parent, T child, string name, Node? owner = null) where T : Node
        {
            child.Name = name;
            parent.AddChild(child);
            if (owner != null) { child.Owner = owner; child.UniqueNameInOwner = true; }
            return child;
        }

        public static MegaLabel Label(Node parent, string name, string text, Node? owner = null) =>
            Add(parent, new MegaLabel { Text = text }, name, owner);

        /// <summary>A button (T) with a Label child; <paramref name="onPress"/> runs on Released.</summary>
        public static T Button<T>(Node parent, string name, string text, Action onPress, Node? owner = null) where T : NButton, new()
        {
            var b = new T { Name = name };
            b.AddChild(new MegaLabel { Name = "Label", Text = text });
            b.Connect(NClickableControl.SignalName.Released, Callable.From((NButton _) => onPress()));
            return Add(parent, b, name, owner);
        }

        public static NButton Button(Node parent, string name, string text, Action onPress, Node? owner = null) =>
            Button<NButton>(parent, name, text, onPress, owner);

        /// <summary>Runs a task from a button press; a failure is logged.</summary>
        public static void Run(Func<Task> work) => Helpers.TaskHelper.RunSafely(work());

        public static void Clear(Node node)
        {
            foreach (var c in node.GetChildren()) { node.RemoveChild(c); c.QueueFree(); }
        }
    }

    /// <summary>The fade between screens: the game waits for it to finish before and after a load.</summary>
    public partial class NTransition : ColorRect
    {
        public bool InTransition { get; private set; }

        public Task FadeOut(float time = 0.3f, string? material = null) => Fade(1f, time);
        public Task FadeIn(float time = 0.3f, string? material = null) => Fade(0f, time);

        async Task Fade(float to, float time)
        {
            InTransition = true;
            Visible = true;
            try
            {
                var tween = CreateTween();
                tween.TweenProperty(this, "modulate:a", to, time);
                await ToSignal(tween, Tween.SignalName.Finished);
            }
            finally
            {
                InTransition = false;
                Visible = to > 0f;
            }
        }
    }

    /// <summary>Holds the current screen (the main menu or the run).</summary>
    public partial class NSceneContainer : Node
    {
        public Node? CurrentScene { get; private set; }
        public void SetCurrentScene(Node scene)
        {
            if (CurrentScene != null && GodotObject.IsInstanceValid(CurrentScene))
            {
                RemoveChild(CurrentScene);
                CurrentScene.QueueFree();
            }
            CurrentScene = scene;
            AddChild(scene);
        }
    }

    public partial class NReactionContainer : Node
    {
        public Multiplayer.Game.INetGameService? NetService { get; private set; }
        /// <summary>Hands the run the net service it plays over.</summary>
        public void InitializeNetworking(Multiplayer.Game.INetGameService net)
        {
            NetService = net;
            Runs.RunManager.Instance.NetService = net;
        }
    }

    public partial class NInputManager : Node
    {
        public Texture2D? GetHotkeyIcon(string input) => null;
    }

    /// <summary>Lowers the frame rate when the window is in the background; the window never is here.</summary>
    public partial class NBackgroundModeHandler : Node
    {
        private int _savedMaxFps = 60;
    }
}

namespace MegaCrit.Sts2.Core.Nodes.CommonUi
{
    public partial class NModalContainer : Control
    {
        public static NModalContainer? Instance { get; private set; }
        public override void _EnterTree() => Instance = this;
        public override void _ExitTree() { if (Instance == this) Instance = null; }

        public IScreenContext? OpenModal => GetChildren().OfType<IScreenContext>().LastOrDefault();
        public void Add(Node modal) { AddChild(modal); Logging.Log.Info($"Modal opened: {modal.Name}"); }
        public void Clear() { foreach (var c in GetChildren()) { RemoveChild(c); c.QueueFree(); } }
    }

    /// <summary>A popup with a title, a message and an OK button.</summary>
    public partial class NErrorPopup : Control, IScreenContext
    {
        public Control? DefaultFocusedControl => GetNodeOrNull<Control>("OkButton");

        public static NErrorPopup? Create(string title, string body, bool showReportButton)
        {
            var popup = new NErrorPopup { Name = "ErrorPopup" };
            Core.Nodes.Ui.Label(popup, "Title", title);
            Core.Nodes.Ui.Label(popup, "Body", body);
            Core.Nodes.Ui.Button(popup, "OkButton", "OK", () => { popup.GetParent()?.RemoveChild(popup); popup.QueueFree(); });
            Logging.Log.Warn($"Error popup: {title}: {body}");
            return popup;
        }
    }

    public enum InputType { KeyboardAndMouse, Controller }

    public partial class NControllerManager : Node
    {
        public static NControllerManager? Instance { get; private set; }
        public override void _EnterTree() => Instance = this;
        public InputType InputType { get; set; } = InputType.KeyboardAndMouse;
    }

    /// <summary>Hotkey bindings of the open screens: the newest binding of a hotkey gets it.</summary>
    public partial class NHotkeyManager : Node
    {
        public static NHotkeyManager? Instance { get; private set; }
        readonly List<IScreenContext> _blocking = new();
        readonly List<(string Hotkey, IScreenContext Screen, Action Action)> _bindings = new();
        public override void _EnterTree() => Instance = this;

        public void AddBlockingScreen(IScreenContext screen) => _blocking.Add(screen);
        public void RemoveBlockingScreen(IScreenContext screen) => _blocking.Remove(screen);
        public void PushHotkeyPressedBinding(string hotkey, IScreenContext screen, Action action) => _bindings.Add((hotkey, screen, action));
        public void RemoveHotkeyPressedBinding(string hotkey, IScreenContext screen, Action action) =>
            _bindings.RemoveAll(b => b.Hotkey == hotkey && b.Screen == screen && b.Action == action);

        public override void _UnhandledInput(InputEvent @event)
        {
            for (int i = _bindings.Count - 1; i >= 0; i--)
                if (@event.IsActionPressed(_bindings[i].Hotkey))
                {
                    GetViewport().SetInputAsHandled();
                    _bindings[i].Action();
                    return;
                }
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Audio
{
    /// <summary>Sound: nothing is played; the volume and music state are only noted.</summary>
    public partial class NAudioManager : Node
    {
        public static NAudioManager? Instance { get; private set; }
        public override void _EnterTree() => Instance = this;
        public float MasterVolume { get; private set; } = 1f;
        public bool MusicPlaying { get; private set; }
        public void SetMasterVol(float volume) => MasterVolume = volume;
        public void PlayMusic() => MusicPlaying = true;
        public void StopMusic() => MusicPlaying = false;
    }

    public partial class NRunMusicController : Node
    {
        public static NRunMusicController? Instance { get; private set; }
        public override void _EnterTree() => Instance = this;
        public void StopMusic() => NAudioManager.Instance?.StopMusic();
    }
}

namespace MegaCrit.Sts2.Core.Audio.Debug
{
    public partial class NDebugAudioManager : Node
    {
        public static NDebugAudioManager? Instance { get; private set; }
        public override void _EnterTree() => Instance = this;
        public void StopAll() => Nodes.Audio.NAudioManager.Instance?.StopMusic();
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.Overlays
{
    /// <summary>Screens laid over the run (card rewards, inspect screens).</summary>
    public partial class NOverlayStack : Control
    {
        public static NOverlayStack? Instance { get; private set; }
        public override void _EnterTree() => Instance = this;
        public Node? Peek() => GetChildren().LastOrDefault();
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.Capstones
{
    /// <summary>Full screens over the run (deck view, settings).</summary>
    public partial class NCapstoneContainer : Control
    {
        public static NCapstoneContainer? Instance { get; private set; }
        public override void _EnterTree() => Instance = this;
        public bool InUse => GetChildren().Count > 0;
    }
}

// Namespaces the mod imports whose types it doesn't name.
namespace MegaCrit.Sts2.Core.Nodes.Rewards { public partial class NRewardsScreen : Godot.Control { } }
namespace MegaCrit.Sts2.Core.Nodes.Debug { public partial class NDebugInfo : Godot.Label { } }
namespace MegaCrit.Sts2.Core.Nodes.Events.Custom.CrystalSphere { public partial class NCrystalSphere : Godot.Control { } }
namespace MegaCrit.Sts2.Core.Nodes.Rooms.PlayerCombat { public partial class NPlayerCombatArea : Godot.Control { } }
namespace MegaCrit.Sts2.Core.Nodes.RunHistoryScreen.Timeline { public partial class NRunTimeline : Godot.Control { } }
namespace MegaCrit.Sts2.Core.Nodes.Screens.InspectScreens { public partial class NInspectScreen : Godot.Control { } }
namespace MegaCrit.Sts2.Core.Nodes.Screens.TreasureRoomRelic { public partial class NTreasureRoomRelic : Godot.Control { } }
