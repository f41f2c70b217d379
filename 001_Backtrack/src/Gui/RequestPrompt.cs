using Godot;
using StsColors = MegaCrit.Sts2.Core.Helpers.StsColors;

namespace Backtrack.Gui;

/// <summary>
/// What appears on the machine of a player somebody asked to undo: someone wants to take something back,
/// in a word, allow it, always allow it, or turn it down.
/// </summary>
public sealed partial class RequestPrompt : CanvasLayer
{
    public enum Answer
    {
        Allow,
        AlwaysAllow,
        TurnDown,
        // Nobody said: taken as a no.
        NoAnswer,
    }

    private static RequestPrompt? _open;

    private double _secondsLeft;
    private string _text = "";
    private System.Action<Answer>? _answered;

    private Label? _countdown;

    /// <summary>
    /// One at a time: a second request does not stack another card on top, it replaces the one
    /// already there without answering it.
    /// </summary>
    internal static void Show(string text, double seconds, System.Action<Answer> answered)
    {
        Close();
        // ProcessMode Always keeps the countdown running while the scene tree is paused.
        var prompt = new RequestPrompt
        {
            Name = "BacktrackRequestPrompt",
            Layer = 110,
            ProcessMode = ProcessModeEnum.Always,
            _text = text,
            _secondsLeft = seconds,
            _answered = answered,
        };
        _open = prompt;
        ((SceneTree)Engine.GetMainLoop()).Root.AddChild(prompt);
    }

    internal static void Close()
    {
        var open = _open;
        if (open != null && GodotObject.IsInstanceValid(open))
        {
            // A replaced card lives until the frame ends; with no callback it can no longer report
            // an answer.
            open._answered = null;
            open.QueueFree();
        }
        _open = null;
    }

    public override void _Ready()
    {
        var root = new Control
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Theme = UiKit.WindowTheme(),
        };
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(root);

        // Near the top of the screen.
        var veil = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        veil.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopWide);
        veil.AddThemeConstantOverride("margin_top", 150);
        root.AddChild(veil);
        var column = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        veil.AddChild(column);

        // Only the card catches clicks; everything around it passes them through to the game.
        var card = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop };
        card.AddThemeStyleboxOverride("panel", UiKit.Box(UiKit.WindowPanel, StsColors.gold, 2, 12, 26, 16));
        column.AddChild(card);
        var stack = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", 12);
        card.AddChild(stack);

        stack.AddChild(UiKit.Text(_text, 26, StsColors.cream));
        _countdown = UiKit.Text("", 17, UiKit.DimText);
        stack.AddChild(_countdown);

        var buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        buttons.AddThemeConstantOverride("separation", 12);
        stack.AddChild(buttons);

        AddButton(buttons, "RequestAllow", "Allow", Answer.Allow);
        AddButton(buttons, "RequestAlwaysAllow", "Always allow", Answer.AlwaysAllow);
        AddButton(buttons, "RequestTurnDown", "Turn down", Answer.TurnDown);

        UpdateCountdown();
    }

    private void AddButton(Container parent, string name, string text, Answer answer)
    {
        var button = new Button { Name = name, Text = text, CustomMinimumSize = new Vector2(170, 48), FocusMode = Control.FocusModeEnum.None };
        button.AddThemeFontSizeOverride("font_size", 20);
        button.Pressed += () => Finish(answer);
        parent.AddChild(button);
    }

    public override void _Process(double delta)
    {
        _secondsLeft -= delta;
        if (_secondsLeft <= 0)
        {
            // Too long to make up one's mind answers itself with the safest one.
            Finish(Answer.NoAnswer);
            return;
        }
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        // Null until _Ready has built the label.
        if (GodotObject.IsInstanceValid(_countdown))
        {
            // Rounded up, so 4.2 s left shows 5 and 0.3 s shows 1; 0 never shows because the card
            // closes first.
            _countdown!.Text = $"Allowing undoes it for everyone. Turned down by itself in {System.Math.Ceiling(_secondsLeft):0} s.";
        }
    }

    private void Finish(Answer answer)
    {
        var answered = _answered;
        // Cleared first because QueueFree only frees at the end of the frame. A button press and
        // the timeout in the same frame would otherwise both answer, so only the first gets
        // through.
        _answered = null;
        // Only the card still on show clears the slot, so a replaced card never clears the one
        // that took its place.
        if (ReferenceEquals(_open, this)) _open = null;
        QueueFree();
        // Called last, so a callback that opens a new request finds the slot free, and its new
        // card is not cleared afterwards.
        answered?.Invoke(answer);
    }
}
