/*
 * Adds undo controls to the combat screen: a shrunken copy of the end turn button that rewinds a
 * turn, a row of Undo and Redo buttons for single moves, and a controller hint with a hold
 * progress bar. Attach builds these nodes once per combat UI and hangs a logic node under the turn
 * button. While in the tree, that node is the current instance, so the button handlers reach it
 * through Press. About every 0.2 seconds, or right after an action runs, Refresh rebuilds the
 * three stored actions and places the controls. Mouse, Ctrl keys and controller combos all run
 * those same stored actions.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.ControllerInput;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Screens.Capstones;
using MegaCrit.Sts2.Core.Nodes.Screens.Overlays;
using MegaCrit.Sts2.Core.Runs;

namespace Backtrack.Gui;

public sealed partial class UndoButtons : Node
{
    /// <summary>
    /// Attach looks for a child with this name so a second call on the same combat UI adds nothing.
    /// </summary>
    private const string NodeName = "BacktrackUndoTurn";

    /// <summary>
    /// Scale applied to the clone, around a pivot at its bottom centre; Refresh uses it again to
    /// find the scaled button's visible edges.
    /// </summary>
    private const float Shrink = 0.72f;
    /// <summary>
    /// Seconds the controller cancel button must be held to rewind the turn; also the progress
    /// bar's maximum, so its value can be set in seconds directly.
    /// </summary>
    private const double HoldSeconds = 0.8;

    private static readonly StringName ControllerCancel = "controller_face_button_east";
    /// <summary>
    /// If "controller_d_pad_left" is not in the input map but "controller_d_pad_west" is, the
    /// second name is used.
    /// </summary>
    private static readonly StringName ControllerLeft = ControllerInput("controller_d_pad_left", "controller_d_pad_west");
    private static readonly StringName ControllerRight = ControllerInput("controller_d_pad_right", "controller_d_pad_east");

    private Control? _turnButton;
    private Label? _turnLabel;
    private HBoxContainer? _moveRow;
    private Button? _undoButton;
    private Button? _redoButton;
    private HBoxContainer? _holdHint;
    private TextureRect? _holdGlyph;
    private ProgressBar? _holdBar;
    private TextureRect? _comboGlyph;
    /// <summary>
    /// Starting at double.MaxValue makes the first _Process refresh at once; every handler that
    /// runs an action resets it to MaxValue for the same effect.
    /// </summary>
    private double _sinceRefresh = double.MaxValue;
    /// <summary>
    /// Seconds the cancel button has been held; -1 means no hold is in progress.
    /// </summary>
    private double _held = -1;

    /// <summary>
    /// Rebuilt by each Refresh; null means that action is unavailable and its control is hidden.
    /// </summary>
    private Action? _turnAction;
    private Action? _undoAction;
    private Action? _redoAction;
    /// <summary>
    /// Static because the button callbacks are made in static Attach and must find whichever logic
    /// node is live when they fire.
    /// </summary>
    private static UndoButtons? _current;

    // The end turn button's own position as a share of the screen, read from the game; the
    // fallback is used when that field cannot be found.
    private static readonly Vector2 EndTurnSpot =
        (AccessTools.Field(typeof(NEndTurnButton), "_showPosRatio")?.GetValue(null) as Vector2?)
        ?? new Vector2(1604, 846) / new Vector2(1920, 1080);

    /// <summary>
    /// Does nothing if the end turn button is missing or the undo button already exists.
    /// </summary>
    internal static void Attach(NCombatUi ui)
    {
        var endTurn = ui.GetNodeOrNull<Control>("%EndTurnButton");
        if (endTurn == null)
        {
            Log.Warn("[Backtrack] Combat UI layout not recognised; no undo buttons");
            return;
        }

        if (ui.GetNodeOrNull(NodeName) != null)
            return;

        // The click handler ignores its argument and runs whatever turn action the latest Refresh
        // stored.
        var button = UiKit.ClonePlainButton(endTurn, "Undo Turn", _ => Press(b => b._turnAction));
        button.Name = NodeName;
        // The end-turn button's own parts that have no use on the clone.
        foreach (string stale in new[] { "Visuals/GlowVfx", "Visuals/Glow", "Visuals/ControllerIcon", "PlayerIconContainer", "Bar" })
        {
            if (button.GetNodeOrNull(stale) is { } node)
            {
                node.GetParent().RemoveChild(node);
                node.QueueFree();
            }
        }

        // Shown only once there is something to undo.
        button.Visible = false;

        ui.AddChild(button);
        // Placed right after the end turn button in the child order, so it draws just after it.
        ui.MoveChild(button, endTurn.GetIndex() + 1);

        // Bottom-centre pivot: scaling shrinks the clone toward its bottom edge, and its
        // horizontal centre stays put.
        button.PivotOffset = new Vector2(endTurn.Size.X / 2, endTurn.Size.Y);
        button.Scale = new Vector2(Shrink, Shrink);

        // The logic node owns all state; as a child of the button it leaves the tree when the
        // button goes, which clears _current.
        var logic = new UndoButtons { Name = "Logic", _turnButton = button, _turnLabel = button.FindChild("Label", true, false) as Label };
        var font = UiKit.FontFrom(endTurn);
        // Ignore keeps the container from taking clicks, while the buttons inside it still receive
        // theirs.
        logic._moveRow = new HBoxContainer { Name = "BacktrackUndoMoves", Visible = false, Theme = UiKit.WindowTheme(font), MouseFilter = Control.MouseFilterEnum.Ignore };
        logic._moveRow.AddThemeConstantOverride("separation", 10);
        logic._undoButton = SmallButton("BacktrackUndoMove", "Undo", () => Press(b => b._undoAction));
        logic._redoButton = SmallButton("BacktrackRedoMove", "Redo", () => Press(b => b._redoAction));
        logic._moveRow.AddChild(logic._undoButton);
        logic._moveRow.AddChild(logic._redoButton);
        ui.AddChild(logic._moveRow);

        logic._holdHint = new HBoxContainer { Name = "BacktrackUndoHold", Visible = false, Theme = UiKit.WindowTheme(font), MouseFilter = Control.MouseFilterEnum.Ignore };
        logic._holdHint.AddThemeConstantOverride("separation", 6);
        logic._holdHint.AddChild(UiKit.Text("Hold", 20, StsColors.cream, HorizontalAlignment.Left));
        logic._holdGlyph = GlyphRect();
        logic._holdHint.AddChild(logic._holdGlyph);
        ui.AddChild(logic._holdHint);

        logic._comboGlyph = GlyphRect();
        logic._comboGlyph.Name = "BacktrackUndoCombo";
        logic._comboGlyph.Visible = false;
        ui.AddChild(logic._comboGlyph);

        logic._holdBar = new ProgressBar
        {
            Name = "BacktrackUndoHoldBar",
            Visible = false,
            ShowPercentage = false,
            MaxValue = HoldSeconds,
            CustomMinimumSize = new Vector2(40, 8),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        logic._holdBar.AddThemeStyleboxOverride("background", UiKit.Box(new Color(0, 0, 0, 0.6f), Colors.Transparent, 0, 4));
        logic._holdBar.AddThemeStyleboxOverride("fill", UiKit.Box(StsColors.gold, Colors.Transparent, 0, 4));
        ui.AddChild(logic._holdBar);
        // Added last, after every field is set; the button is already in the tree, so _EnterTree
        // makes this node current at once.
        button.AddChild(logic);
    }

    /// <summary>
    /// FocusMode None keeps focus navigation from landing on these buttons; they start hidden until
    /// Refresh finds an action.
    /// </summary>
    private static Button SmallButton(string name, string text, Action pressed)
    {
        var button = new Button
        {
            Name = name,
            Text = text,
            Visible = false,
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(124, 46),
        };
        button.AddThemeFontSizeOverride("font_size", 21);
        button.AddThemeConstantOverride("icon_max_width", 40);
        button.Pressed += pressed;
        return button;
    }

    // The first of the given input actions that exists, or the first name when none does.
    private static StringName ControllerInput(params string[] names) =>
        names.FirstOrDefault(name => InputMap.HasAction(name)) ?? names[0];

    private static TextureRect GlyphRect() => new()
    {
        CustomMinimumSize = new Vector2(54, 54),
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    public override void _EnterTree() => _current = this;

    /// <summary>
    /// Only clears the slot if it still points here, so an older node leaving after a newer one
    /// entered does not blank it.
    /// </summary>
    public override void _ExitTree()
    {
        if (_current == this)
            _current = null;
    }

    /// <summary>
    /// Drops the press when there is no valid current node, a rewind is running, or the chosen
    /// action is null; otherwise runs it and forces a refresh on the next frame.
    /// </summary>
    private static void Press(Func<UndoButtons, Action?> which)
    {
        var ui = _current;
        if (ui == null || !GodotObject.IsInstanceValid(ui) || Rewinder.Busy)
            return;

        var action = which(ui);
        if (action == null)
            return;

        action();
        ui._sinceRefresh = double.MaxValue;
    }

    public override void _Process(double delta)
    {
        if (_held >= 0)
            Hold(delta);

        // Adding delta to MaxValue leaves it huge, so a forced refresh still passes the 0.2 second
        // check.
        _sinceRefresh += delta;
        if (_sinceRefresh < 0.2)
            return;
        _sinceRefresh = 0;
        Refresh();
    }

    private void Refresh()
    {
        string turn = "", move = "", redo = "";
        bool askedAlready = false;
        // Cleared first so every path that finds nothing leaves its control hidden.
        _turnAction = _undoAction = _redoAction = null;

        if (!Rewinder.Busy && CombatManager.Instance.IsInProgress)
        {
            // Clients build requests to the host; hosts and single player call TurnRewinder
            // directly.
            if (RunManager.Instance.NetService.Type == NetGameType.Client)
            {
                // A client cannot rewind itself; it asks the host.
                if (Coop.CanAskToUndo && Coop.ClientUndo is { } state)
                {
                    // True while a request awaits the host's answer; used below to dim and disable
                    // the controls.
                    askedAlready = Coop.AskingToUndo;
                    // state.Ask picks the tooltip wording, such as "Ask the host to take back ..."
                    // against "Have the host take back ...".
                    string ask = state.Ask ? "Ask the host to " : "Have the host ";

                    // An empty string means nothing of that kind to undo, so the action stays
                    // null.
                    if (state.Turn.Length > 0)
                    {
                        turn = state.Turn;
                        // The turn label is captured from this refresh's state, so the request
                        // names the turn the player saw.
                        _turnAction = () => Coop.AskToUndo("turn", state.Turn, "go back to the start of " + state.Turn);
                    }

                    if (state.Move.Length > 0)
                    {
                        move = ask + "take back " + state.Move + " (Ctrl+Z)";
                        _undoAction = () => Coop.AskToUndo("move", state.Move, "undo " + state.Move);
                    }

                    if (state.Redo.Length > 0)
                    {
                        redo = ask + "bring back " + state.Redo + " (Ctrl+Y)";
                        _redoAction = () => Coop.AskToUndo("redo", state.Redo, "redo " + state.Redo);
                    }
                }
            }
            else
            {
                if (TurnRewinder.Target(out _) is { } target)
                {
                    turn = target.Label;
                    _turnAction = () => TurnRewinder.Begin(target);
                }

                if (TurnRewinder.MoveTarget(out _) is { } moveTurn)
                {
                    // With no move name the tooltip reads "Take back the last move (Ctrl+Z)".
                    move = "Take back " + (moveTurn.Move ?? "the last move") + " (Ctrl+Z)";
                    _undoAction = TurnRewinder.BeginMove;
                }

                if (TurnRewinder.RedoTarget(out var redoMove, out _) != null)
                {
                    redo = "Bring back " + redoMove + " (Ctrl+Y)";
                    _redoAction = TurnRewinder.BeginRedo;
                }
            }
        }

        _turnButton!.Visible = _turnAction != null;
        // While a client waits for the host's answer the buttons are dimmed and disabled.
        _turnButton.Modulate = askedAlready ? new Color(1, 1, 1, 0.5f) : Colors.White;
        _undoButton!.Visible = _undoAction != null;
        _redoButton!.Visible = _redoAction != null;
        _undoButton.Disabled = _redoButton.Disabled = askedAlready;
        _undoButton.TooltipText = move;
        _redoButton.TooltipText = redo;
        _moveRow!.Visible = _undoButton.Visible || _redoButton.Visible;
        bool controller = UsingController();
        // The hold hint appears only when a turn can be undone and a controller is in use.
        bool holdAvailable = _turnAction != null && controller;
        _holdHint!.Visible = holdAvailable;
        _comboGlyph!.Visible = _moveRow.Visible && controller;
        // With a controller the buttons show the d-pad left and right glyphs that, with cancel
        // held, trigger them.
        _undoButton.Icon = _comboGlyph.Visible ? Glyph(MegaInput.left) : null;
        _redoButton.Icon = _comboGlyph.Visible ? Glyph(MegaInput.right) : null;
        if (_turnAction == null)
            CancelHold();

        var screen = _turnButton.GetViewport().GetVisibleRect().Size;
        float buttonHeight = _turnButton.Size.Y * Shrink;

        // Below the end turn button, kept on screen near the bottom edge.
        float top = Math.Min(EndTurnSpot.Y * screen.Y + _turnButton.Size.Y + DropBelow,
            screen.Y - buttonHeight - DropMargin);
        // Subtracting the shrunk-away height (100 × 0.28 = 28 in that example, giving 936) puts
        // the scaled button's visible top at 964.
        _turnButton.Position = new Vector2(EndTurnSpot.X * screen.X, top - _turnButton.Size.Y * (1 - Shrink));

        if (_turnLabel != null && turn.Length > 0)
            _turnLabel.Text = "Undo " + turn;

        float centre = _turnButton.Position.X + _turnButton.Size.X / 2;
        // Left edge of the scaled button: the centre does not move under the bottom-centre pivot,
        // so it is centre minus 72% of half the width.
        float left = centre - _turnButton.Size.X * Shrink / 2;

        if (_moveRow.Visible)
        {
            _moveRow.ResetSize();
            // Right-aligned RowGap pixels left of the scaled button and centred on its visible
            // height.
            _moveRow.Position = new Vector2(left - RowGap - _moveRow.Size.X, top + (buttonHeight - _moveRow.Size.Y) / 2);
        }

        if (_comboGlyph.Visible)
        {
            _comboGlyph.Texture = CancelGlyph();
            _comboGlyph.ResetSize();
            // Centred on the row's left edge, then moved Gap pixels further left.
            _comboGlyph.Position = new Vector2(_moveRow.Position.X - _comboGlyph.Size.X / 2 - Gap,
                _moveRow.Position.Y + (_moveRow.Size.Y - _comboGlyph.Size.Y) / 2);
        }

        if (holdAvailable)
        {
            // Right of the turn button, with the progress bar under it.
            _holdGlyph!.Texture = CancelGlyph();
            _holdHint.ResetSize();
            _holdHint.Position = new Vector2(centre + _turnButton.Size.X * Shrink / 2 + HoldGap,
                top + (buttonHeight - _holdHint.Size.Y) / 2 - 5);
            // The bar matches the hint's width and sits 2 pixels beneath it.
            _holdBar!.Size = new Vector2(_holdHint.Size.X, _holdBar.CustomMinimumSize.Y);
            _holdBar.Position = new Vector2(_holdHint.Position.X, _holdHint.Position.Y + _holdHint.Size.Y + 2);
        }
    }

    private const float DropBelow = 18;
    private const float DropMargin = 24;
    private const float Gap = 6;
    private const float RowGap = 8;
    private const float HoldGap = 2;

    public override void _UnhandledKeyInput(InputEvent e)
    {
        // Only fresh presses, not repeats, with Ctrl or Command held, and only while combat is
        // unobstructed.
        if (e is not InputEventKey { Pressed: true, Echo: false } key || !key.IsCommandOrControlPressed() || !Unobstructed())
            return;

        // Ctrl+Y and Ctrl+Shift+Z redo; plain Ctrl+Z undoes.
        Action? action = key.Keycode switch
        {
            Key.Y => _redoAction,
            Key.Z when key.ShiftPressed => _redoAction,
            Key.Z => _undoAction,
            _ => null,
        };
        if (action == null || Rewinder.Busy)
            return;

        // The key is marked handled only when an action actually runs.
        GetViewport().SetInputAsHandled();
        action();
        _sinceRefresh = double.MaxValue;
    }

    // Holding cancel rewinds the turn; cancel with left or right undoes or redoes a move.
    public override void _Input(InputEvent e)
    {
        if (e.IsActionPressed(ControllerCancel))
        {
            // A press starts timing only if a turn can be undone now; otherwise _held stays -1 and
            // _Process does not time a hold.
            _held = _turnAction != null && Unobstructed() && !CardInHand() ? 0 : -1;
            return;
        }

        if (e.IsActionReleased(ControllerCancel))
        {
            CancelHold();
            return;
        }

        // A d-pad press counts only while cancel is still down: left undoes a move, right redoes
        // one.
        if ((e.IsActionPressed(ControllerLeft) || e.IsActionPressed(ControllerRight)) && Input.IsActionPressed(ControllerCancel))
        {
            var action = e.IsActionPressed(ControllerLeft) ? _undoAction : _redoAction;
            if (action == null || Rewinder.Busy || !Unobstructed() || CardInHand())
                return;

            GetViewport().SetInputAsHandled();
            // Ends the hold so the same cancel press cannot also finish a turn rewind.
            CancelHold();
            action();
            _sinceRefresh = double.MaxValue;
        }
    }

    private void Hold(double delta)
    {
        // Rechecked every frame, so opening a screen, starting a card play or a rewind beginning
        // mid-hold abandons it.
        if (_turnAction == null || !Unobstructed() || CardInHand() || Rewinder.Busy)
        {
            CancelHold();
            return;
        }

        _held += delta;
        _holdBar!.Visible = true;
        _holdBar.Value = Math.Min(_held, HoldSeconds);
        if (_held >= HoldSeconds)
        {
            // Taken before the reset so the rewind fires once, with _held back at -1 before it
            // runs.
            var action = _turnAction;
            CancelHold();
            action();
            _sinceRefresh = double.MaxValue;
        }
    }

    private void CancelHold()
    {
        _held = -1;
        // Guards against a bar already freed along with the combat UI.
        if (GodotObject.IsInstanceValid(_holdBar))
            _holdBar!.Visible = false;
    }

    // Visible, with no modal, overlay or capstone screen open over combat.
    private bool Unobstructed()
    {
        // The combat UI that holds the turn button, not the button itself, which hides when there is
        // no turn to undo while a move can still be redone.
        return _turnButton != null
            && (_turnButton.GetParent() as CanvasItem)?.IsVisibleInTree() == true
            && NModalContainer.Instance?.OpenModal == null
            && NOverlayStack.Instance?.Peek() == null
            && NCapstoneContainer.Instance?.InUse != true;
    }

    /// <summary>
    /// Any failure counts as a card in play, which blocks controller actions.
    /// </summary>
    private static bool CardInHand()
    {
        try
        {
            return CardInPlay();
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Kept uninlined so a failure while compiling the game calls is raised at this call, inside
    /// the caller's try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool CardInPlay() =>
        NPlayerHand.Instance is { InCardPlay: true } or { IsInCardSelection: true }
        || NRun.Instance?.GlobalUi?.TargetManager is { IsInSelection: true };

    /// <summary>
    /// Any failure counts as mouse and keyboard mode, which hides the controller hints.
    /// </summary>
    private static bool UsingController()
    {
        try
        {
            return ControllerMode();
        }
        catch (Exception)
        {
            return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ControllerMode() => NControllerManager.Instance is { } manager && GameCompat.UsingController(manager);

    private static Texture2D? CancelGlyph() => Glyph(MegaInput.cancel);

    /// <summary>
    /// A failed lookup returns null, leaving the glyph or button icon blank.
    /// </summary>
    private static Texture2D? Glyph(string input)
    {
        try
        {
            return InputGlyph(input);
        }
        catch (Exception)
        {
            return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Texture2D? InputGlyph(string input) => NGame.Instance?.InputManager?.GetHotkeyIcon(input);
}
