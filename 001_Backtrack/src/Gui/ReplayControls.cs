/*
 * Draws the replay HUD over the game: a top bar with the turn position and playback buttons, an
 * end card for when nothing is left to replay, and a confirmation card before taking over. Each
 * button and hotkey calls into the ReplayViewer, which holds all playback state, and this layer
 * only reads that state back. Refresh rewrites every label, tooltip and enabled flag from the
 * viewer. It runs after each change this layer makes and every quarter second from _Process, so
 * presses handled by the viewer show up without any callback. Create must attach the layer before
 * _Ready can build the controls, and Refresh does nothing until then.
 */
using Godot;
using MegaCrit.Sts2.Core.Helpers;

namespace Backtrack.Gui;

/// <summary>
/// The on-screen bar while a fight is being replayed: where you are in it, the
/// playback buttons, and the "play on from here" actions.
///
/// A CanvasLayer so it draws over whatever the replay is showing, in the game's
/// window theme.
/// </summary>
public sealed partial class ReplayControls : CanvasLayer
{
	/// <summary>
	/// Set only by Create; every action, label and enabled flag reads from it.
	/// </summary>
	private ReplayViewer _viewer = null!;
	private Font _font = null!;
	private PanelContainer _bar = null!;
	private PanelContainer _end = null!;
	private Label _title = null!;
	private Label _turn = null!;
	private Label _status = null!;
	private Label _endTitle = null!;
	private Label _endDetail = null!;
	private Button _restart = null!;
	private Button _previous = null!;
	private Button _pause = null!;
	private Button _next = null!;
	private Button _speed = null!;
	/// <summary>
	/// Stays null unless the run has more than one player, so Refresh checks it before use.
	/// </summary>
	private Button _seat = null!;
	private Button _playOn = null!;
	private Button _endPlayOn = null!;
	private PanelContainer _confirm = null!;
	private Label _confirmDetail = null!;
	private Button _confirmButton = null!;
	/// <summary>
	/// Seconds since the last timed refresh; _Process resets it once it reaches 0.25.
	/// </summary>
	private double _sinceRefresh;

	internal static ReplayControls Create(ReplayViewer viewer, Font font)
	{
		// The fields are set in the initializer before AddChild, because _Ready builds the UI from
		// _viewer and _font. The layer starts hidden until ShowBar.
		var layer = new ReplayControls { Name = "BacktrackReplayControls", Layer = 100, Visible = false, _viewer = viewer, _font = font };
		((SceneTree)Engine.GetMainLoop()).Root.AddChild(layer);
		return layer;
	}

	public override void _Ready()
	{
		// Layout containers ignore the mouse so that only buttons take clicks; the window theme
		// set here is inherited by every child control.
		var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Theme = UiKit.WindowTheme(_font) };
		root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		AddChild(root);

		var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopWide);
		// Pushes the whole stack 152 pixels down from the top edge of the screen.
		margin.AddThemeConstantOverride("margin_top", 152);
		root.AddChild(margin);

		var stack = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		stack.AddThemeConstantOverride("separation", 10);
		margin.AddChild(stack);

		var barFrame = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		stack.AddChild(barFrame);

		_bar = new PanelContainer();
		_bar.AddThemeStyleboxOverride("panel", UiKit.Box(new Color(0.08f, 0.07f, 0.06f, 0.9f), UiKit.WindowEdge, 2, 10, 16, 8));
		barFrame.AddChild(_bar);

		var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 10);
		_bar.AddChild(row);

		row.AddChild(UiKit.Text("REPLAY", 18, StsColors.gold, HorizontalAlignment.Left, 0));
		_title = UiKit.Text("", 20, StsColors.cream, HorizontalAlignment.Left, 0);
		row.AddChild(_title);
		_turn = UiKit.Text("", 20, StsColors.gold, HorizontalAlignment.Center, 130);
		row.AddChild(_turn);

		_restart = AddButton(row, "ReplayRestart", "Restart", "Watch from the start (R)", () => _viewer.Restart());
		_previous = AddButton(row, "ReplayPrevious", "« Turn", "Back to the start of this turn, or the one before (Left)", () => _viewer.PreviousTurn());
		_pause = AddButton(row, "ReplayPause", "Pause", "Pause or carry on (Space)", () => _viewer.TogglePause());
		_next = AddButton(row, "ReplayNext", "Turn »", "Skip to the next turn (Right)", () => _viewer.NextTurn());
		_speed = AddButton(row, "ReplaySpeed", "1x", "Playback speed (Up/Down)", () => _viewer.CycleSpeed());
		// Which seat to watch from - a co-op run's only.
		if (_viewer.Run.Players is { Count: > 1 })
		{
			_seat = AddButton(row, "ReplaySeat", "Seat", "Watch from another player's seat, from the start of this turn", () => _viewer.SwitchSeat());
		}
		// Play on - going back to this fight, or the event before it, at the
		// start of the turn you're watching.
		_playOn = AddButton(row, "ReplayPlayOn", "Play from here", "Take over: the run goes back to this fight, at the start of this turn", AskToPlayOn);
		AddButton(row, "ReplayExit", "Exit", "Back to the Backtrack window (Esc)", () => _viewer.Exit());
		_status = UiKit.Text("", 18, UiKit.DimText, HorizontalAlignment.Center, 80);
		row.AddChild(_status);

		// The "over" card, shown instead of the bar when there's nothing left to replay.
		var endFrame = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		stack.AddChild(endFrame);

		_end = new PanelContainer { Visible = false };
		_end.AddThemeStyleboxOverride("panel", UiKit.Box(UiKit.WindowPanel, UiKit.WindowEdge, 2, 14, 30, 20));
		endFrame.AddChild(_end);

		var endColumn = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		endColumn.AddThemeConstantOverride("separation", 10);
		_end.AddChild(endColumn);

		_endTitle = UiKit.Text("", 34, StsColors.gold, HorizontalAlignment.Center);
		endColumn.AddChild(_endTitle);
		_endDetail = UiKit.Text("", 20, StsColors.cream, HorizontalAlignment.Center);
		_endDetail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_endDetail.CustomMinimumSize = new Vector2(620, 0);
		endColumn.AddChild(_endDetail);

		var endRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
		endRow.AddThemeConstantOverride("separation", 14);
		endColumn.AddChild(endRow);
		AddButton(endRow, "ReplayAgain", "Watch again", "", () => _viewer.Restart(), 200);
		_endPlayOn = AddButton(endRow, "ReplayEndPlayOn", "Play from here", "Take over: the run goes back to this fight, at the start of its last turn", AskToPlayOn, 200);
		AddButton(endRow, "ReplayBack", "Back", "Back to the Backtrack window", () => _viewer.Exit(), 200);

		// "Play on from here?", asked before going back to this fight, since
		// taking over means actually playing it.
		var confirmFrame = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		stack.AddChild(confirmFrame);

		_confirm = new PanelContainer { Visible = false };
		_confirm.AddThemeStyleboxOverride("panel", UiKit.Box(UiKit.WindowPanel, StsColors.gold, 2, 14, 30, 20));
		confirmFrame.AddChild(_confirm);

		var confirmColumn = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		confirmColumn.AddThemeConstantOverride("separation", 10);
		_confirm.AddChild(confirmColumn);

		confirmColumn.AddChild(UiKit.Text("Play on from here?", 30, StsColors.gold, HorizontalAlignment.Center));
		_confirmDetail = UiKit.Text("", 20, StsColors.cream, HorizontalAlignment.Center);
		_confirmDetail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_confirmDetail.CustomMinimumSize = new Vector2(700, 0);
		confirmColumn.AddChild(_confirmDetail);
		var confirmRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
		confirmRow.AddThemeConstantOverride("separation", 14);
		confirmColumn.AddChild(confirmRow);
		// The only place that calls _viewer.PlayOn; AskToPlayOn sets this button's text to the
		// chosen turn.
		_confirmButton = AddButton(confirmRow, "ReplayConfirmPlayOn", "Play", "", () => _viewer.PlayOn(), 240);
		AddButton(confirmRow, "ReplayCancelPlayOn", "Keep watching", "", CloseConfirm, 240);

		// Fills the labels from the viewer before the first frame, instead of waiting for the
		// first timed refresh.
		Refresh();
	}

	/// <summary>Asks before taking over - playing on means playing the fight
	/// for real, and an event as well.</summary>
	private void AskToPlayOn()
	{
		// A null PlayOnTurn means taking over isn't possible right now, so no card opens.
		if (_viewer.PlayOnTurn is not { } at) return;

		// Stop the playback while asking.
		if (_viewer.State == ReplayViewer.Phase.Playing && !_viewer.Paused)
		{
			_viewer.TogglePause();
		}
		string where = $"Turn {_viewer.TurnNumberOf(at)}";
		string what = _viewer.Fight.EventChoices != null
			? "the event on " + _viewer.Fight.FloorLabel + " (its choices are made again for you)"
			: "the start of this fight on " + _viewer.Fight.FloorLabel;
		// The co-op text names a minimum version for friends' copies, and that version depends on
		// whether the fight has event choices to redo.
		_confirmDetail.Text = (_viewer.Run.Multiplayer
			? $"The run goes back to {what}, and your co-op lobby opens there. Once your friends have joined (with Spire Save Manager {(_viewer.Fight.EventChoices != null ? "0.6" : "0.3")} or later), the fight is replayed to the start of {where} for everyone."
			: $"The run goes back to {what}, and the fight is replayed to the start of {where}: same hand, same draws, same enemy intents. Then it's yours to play.") + " Everything played since stays among the checkpoints, on an abandoned timeline.";
		_confirmButton.Text = "Play from " + where;
		// Only one card shows at a time; CloseConfirm brings the end card back if the replay is
		// over.
		_end.Visible = false;
		_confirm.Visible = true;
		Refresh();
	}

	private void CloseConfirm()
	{
		_confirm.Visible = false;
		// A non-empty end title means ShowEnd has already run, so there is an end card to restore.
		if (_viewer.State == ReplayViewer.Phase.Ended && _endTitle.Text.Length > 0)
		{
			_end.Visible = true;
		}
		Refresh();
	}

	private static Button AddButton(Container parent, string name, string text, string tip, System.Action pressed, float width = 0)
	{
		// FocusMode None keeps keyboard focus off the buttons, so Space and the arrow keys reach
		// Hotkey instead of pressing a focused button. Width 0 lets the text set the width; height
		// is fixed at 44.
		var button = new Button { Name = name, Text = text, TooltipText = tip, FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(width, 44) };
		button.AddThemeFontSizeOverride("font_size", 19);
		button.Pressed += pressed;
		parent.AddChild(button);
		return button;
	}

	internal void ShowBar()
	{
		Visible = true;
		Refresh();
	}

	/// <summary>Replaces the bar with the "over" card, showing <paramref name="title"/>
	/// and <paramref name="detail"/>.</summary>
	internal void ShowEnd(string title, string detail)
	{
		_endTitle.Text = title;
		_endDetail.Text = detail;
		// While the confirmation is open the end card stays hidden; the title is still stored so
		// CloseConfirm can show it later.
		_end.Visible = !_confirm.Visible;
		Refresh();
	}

	internal void HideEnd()
	{
		// The validity checks cover calls made before _Ready has built the panels or after they
		// have been freed.
		if (GodotObject.IsInstanceValid(_end)) _end.Visible = false;
		if (GodotObject.IsInstanceValid(_confirm)) _confirm.Visible = false;
	}

	internal void Refresh()
	{
		// Before _Ready the labels and buttons are still null.
		if (!IsNodeReady()) return;

		var viewer = _viewer;
		FightReplayInfo fight = viewer.Fight;
		_title.Text = fight.Encounter.Length > 0 ? fight.FloorLabel + " · " + fight.Encounter : fight.FloorLabel;
		// With a skip target of 5 this reads "→ Turn 5". Otherwise Turn 0 shows "Start", and Turn
		// 3 of 12 shows "Turn 3 of 12".
		_turn.Text = viewer.Target is { } goal
			? "→ Turn " + goal
			: viewer.Turn != 0 ? $"Turn {viewer.Turn} of {viewer.TotalTurns}" : "Start";

		// Pause works only during normal playback, not while skipping towards a target turn.
		bool playing = viewer.State == ReplayViewer.Phase.Playing && viewer.Target == null;
		// The `or` belongs to the pattern, so this reads (Playing or Ended) and no skip target, as the
		// viewer's own guards accept. Restart, previous turn and seat switching are allowed only then.
		bool idle = viewer.State is ReplayViewer.Phase.Playing or ReplayViewer.Phase.Ended && viewer.Target == null;

		_restart.Disabled = !idle;
		// Turn 0 is the start, so there is no earlier turn to go back to.
		_previous.Disabled = !idle || viewer.Turn < 1;
		_pause.Disabled = !playing;
		_pause.Text = viewer.Paused ? "Play" : "Pause";
		_next.Disabled = !viewer.CanSkipAhead;
		// The "0.#" format drops a whole number's decimal: 1.0 shows "1x" and 1.5 shows "1.5x".
		_speed.Text = viewer.Speed.ToString("0.#") + "x";
		if (_seat != null)
		{
			_seat.Disabled = !idle;
			string player = viewer.Run.PlayerLabel(viewer.Seat);
			_seat.Text = player.Length > 0 ? "Seat: " + player : "Seat";
		}
		// Paused takes priority over Over when both apply.
		_status.Text = viewer.Paused ? "Paused" : viewer.State == ReplayViewer.Phase.Ended ? "Over" : "";

		bool canPlayOn = viewer.PlayOnTurn != null;
		_playOn.Disabled = !canPlayOn;
		// Three cases: the turn that would be taken over, the viewer's reason why taking over
		// isn't possible, or a general hint when the viewer gives no reason.
		_playOn.TooltipText = canPlayOn ? $"Take over: the run goes back to this fight, at the start of Turn {viewer.TurnNumberOf(viewer.PlayOnTurn!.Value)}" : viewer.PlayOnWhy.Length > 0 ? "Can't play on from here: " + viewer.PlayOnWhy : "Take over from the start of a turn (once it has started)";
		// On the end card the button is hidden rather than disabled when taking over isn't
		// possible.
		_endPlayOn.Visible = canPlayOn;
		_endPlayOn.Text = canPlayOn ? $"Play from Turn {viewer.TurnNumberOf(viewer.PlayOnTurn!.Value)}" : "Play from here";
		// If taking over becomes impossible while the card is open, the card closes so Play can't
		// be pressed for a turn that no longer qualifies.
		if (_confirm.Visible && !canPlayOn)
		{
			_confirm.Visible = false;
		}
	}

	public override void _Process(double delta)
	{
		_sinceRefresh += delta;
		// Throttles refreshes; at 60 frames per second this is about one refresh every 15 frames.
		if (_sinceRefresh < 0.25) return;
		_sinceRefresh = 0;
		Refresh();
	}

	public override void _Input(InputEvent e)
	{
		// Pointer movement goes through, and so do clicks on the bar and the
		// cards, so their buttons work; everything else is kept from the fight
		// underneath.
		if (e is InputEventMouseMotion) return;
		if (e is InputEventMouseButton mouse)
		{
			// Clicks on a visible panel return here so their buttons receive them; any other click
			// falls through and is marked handled.
			if (Over(_bar, mouse.Position) || Over(_end, mouse.Position) || Over(_confirm, mouse.Position)) return;
		}
		else if (e is InputEventKey key && key.Pressed && !key.Echo)
		{
			// Pressed && !Echo fires once per key press, so holding a key doesn't repeat the
			// action.
			Hotkey(key.Keycode);
		}
		// Reached by every event that didn't return early, including keys that Hotkey ignores, so
		// none of them reach the fight underneath.
		GetViewport().SetInputAsHandled();
	}

	/// <summary>
	/// Hidden panels, or the layer itself being hidden, never let a click through, even where the
	/// panel's rectangle would contain the point.
	/// </summary>
	private bool Over(Control panel, Vector2 position) =>
		Visible && GodotObject.IsInstanceValid(panel) && panel.IsVisibleInTree() && panel.GetGlobalRect().HasPoint(position);

	private void Hotkey(Key key)
	{
		switch (key)
		{
			case Key.Space: _viewer.TogglePause(); break;
			case Key.Right: _viewer.NextTurn(); break;
			case Key.Left: _viewer.PreviousTurn(); break;
			case Key.R: _viewer.Restart(); break;
			// The arrow keys step the speed up or down, while the speed button cycles through the
			// speeds.
			case Key.Up: _viewer.ChangeSpeed(+1); break;
			case Key.Down: _viewer.ChangeSpeed(-1); break;
			case Key.Escape:
				// Esc first closes an open confirmation, and exits the replay only when none is
				// showing.
				if (_confirm.Visible) CloseConfirm(); else _viewer.Exit();
				break;
		}
	}
}
