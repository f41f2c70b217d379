using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MegaCrit.Sts2.Core.ControllerInput;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Nodes.Screens.ScreenContext;
using MegaCrit.Sts2.Core.Runs;

namespace Backtrack.Gui;

/// <summary>
/// The whole interface: a modal dialog listing checkpoints to rewind to. At the top, when there is
/// one, the fight in progress (turns to go back to, a restart with new draws), the fight a run was
/// left in, or <b>Take something else at an Ancient</b>: each Ancient's other offers. Then every
/// checkpoint of the current timeline, plus (opt-in) the abandoned ones.
///
/// From the main menu it also lists the runs to pick from, and a second tab of recorded fights to
/// watch again. Over a run in progress it shows only that run's checkpoints.
///
/// It is added to the game's modal container, like the game's own confirmations.
/// </summary>
public sealed partial class BacktrackScreen : Control, IScreenContext
{
    /// <summary>
    /// Raised from _ExitTree, after the hotkey bindings have been removed.
    /// </summary>
    internal static event Action? Closed;

    private static readonly Color PanelColor = UiKit.WindowPanel;
    private static readonly Color EdgeColor = UiKit.WindowEdge;
    private static readonly Color DimColor = UiKit.DimText;

    // Translucent rows, a little lighter under the pointer.
    private readonly StyleBoxFlat _rowStyle = UiKit.Box(
        new Color(1, 1, 1, 0.04f), Colors.Transparent, 2, 8, 16, 8);
    private readonly StyleBoxFlat _rowHoverStyle = UiKit.Box(
        new Color(1, 1, 1, 0.09f), Colors.Transparent, 2, 8, 16, 8);

    // Selecting fills the row with a gold tint and outlines it in gold.
    private readonly StyleBoxFlat _rowSelectedStyle = UiKit.Box(
        new Color(0.94f, 0.78f, 0.32f, 0.14f),
        StsColors.gold, 2, 8, 16, 8);

    private readonly Action _closeAction;

    private readonly List<(CheckpointInfo Checkpoint, PanelContainer Row)> _rows = [];
    private readonly List<(RunEntry Entry, PanelContainer Row)> _runRows = [];
    private readonly List<(TurnMark Turn, PanelContainer Row)> _turnRows = [];
    private readonly List<(PickChoice Choice, PanelContainer Row)> _pickRows = [];

    // The replay browser's rows, which Restyle paints along with the rest.
    private readonly List<(ReplayRun Run, PanelContainer Row)> _replayRunRows = [];
    private readonly List<(FightReplayInfo Fight, PanelContainer Row)> _fightRows = [];

    /// <summary>What the last menu open was showing, remembered for the next one.</summary>
    private static Tab _lastMenuTab = Tab.Checkpoints;

    /// <summary>
    /// Sentinel for the restart row in the selection code: _selected is a checkpoint and
    /// _selectedTurn a turn, so neither can hold "start the fight over".
    /// </summary>
    private static readonly object RestartItem = new();

    /// <summary>
    /// The take-something-else action, described so a row can hold it: the Ancient's choice and
    /// the other offer to take instead.
    /// </summary>
    private sealed record PickChoice(PickChanger.AncientPick Pick, PickChanger.Option Option);

    // The fight you are in, when there is one to rewind within. Null from the menu, or when the
    // recorded fight is not this run's.
    private FightRecord? _fight;

    // Whether that fight has turns to go back to, each with a row of its own.
    private bool _turnsUndoable;

    private TurnMark? _selectedTurn;

    // This fight from the start with a new shuffle. Its row and whether it is selected.
    private PanelContainer? _restartRow;
    private bool _restartSelected;

    // The fight a run was left in, from the menu: resuming the run resumes it there. Its row is
    // selected by default. Null when the run was not left mid-fight.
    private SavedFight? _saved;
    private PanelContainer? _savedRow;
    private bool _savedSelected;

    // What an Ancient offered that was not taken, when changing the pick is available. One row for
    // each other offer.
    private List<PickChanger.AncientPick>? _picks;
    private PickChoice? _selectedPick;

    // The menu's run picker. Null when the screen was opened over a run already in progress.
    private List<RunEntry>? _entries;
    private RunEntry? _entry;

    // null when the menu is offering runs to resume and there are none.
    private RunIndex? _run;
    private Font? _font;
    private CheckpointInfo? _selected;

    // Mouse-over state, kept apart from selection so hovering never resets what a controller or
    // keyboard has chosen. The click itself still selects the row.
    private object? _hovered;
    private bool _showAbandoned;
    private bool _deleteArmed;

    private VBoxContainer _list = null!;
    private VBoxContainer _runList = null!;
    private Label _subtitle = null!;
    private Label _hint = null!;
    private Button _rewindButton = null!;
    private Button _abandonedToggle = null!;
    private Button _setAsideButton = null!;
    private Button _deleteButton = null!;

    // Which of the two tabs the screen is showing.
    private Tab _tab;

    // The tab buttons, kept so switching can press the right one.
    private Button? _checkpointsTab;
    private Button? _replaysTab;

    // The replay browser.
    private List<ReplayRun> _replayRuns = null!;
    private ReplayRun? _replayRun;
    private FightReplayInfo? _selectedFight;

    public BacktrackScreen()
    {
        // One delegate instance, so the binding pushed in _Ready is the same one removed in
        // _ExitTree.
        _closeAction = Close;
    }

    public Control? DefaultFocusedControl =>
        _tab == Tab.Replays
            ? ReplaysFocus()
            : _runRows.FirstOrDefault(r => r.Entry == _entry).Row
              ?? (_turnRows.Count > 0 ? _turnRows[0].Row : _restartRow ?? (_rows.Count > 0 ? _rows[0].Row : (Control)_rewindButton));

    /// <summary>Opened from the main menu, with the run picker column. False over a run in progress.</summary>
    private bool MenuMode => _entries is not null;

    /// <summary>
    /// Opened over a run in progress: its checkpoints, and the fight being played when there is one.
    /// </summary>
    internal static void Open(RunIndex run, Node styleSource)
    {
        if (!CanOpen())
        {
            return;
        }

        // Only a fight recorded in this run (the same start time) is offered.
        FightRecord? own = TurnHistory.Current;
        // The start time identifies the run. A fight recorded in another run is not offered here.
        FightRecord? fight = own is not null && own.StartTime == run.StartTime ? own : null;

        // Turn rows need both recorded turns to undo and a turn rewind that is available right
        // now.
        bool turns = fight is not null
                     && fight.Undoable.Any()
                     && TurnRewinder.Available(out _);

        // A null from Unavailable means changing a pick is possible. Any non-null result hides the
        // pick rows entirely.
        List<PickChanger.AncientPick>? picks = PickChanger.Unavailable(run) is null ? PickChanger.Picks(run) : null;
        NModalContainer.Instance!.Add(new BacktrackScreen
        {
            Name = nameof(BacktrackScreen),
            _run = run,
            _fight = fight,
            _turnsUndoable = turns,
            _picks = picks,
            _font = UiKit.FontFrom(styleSource)
        });
    }

    /// <summary>
    /// Opened from the main menu: a picker for the saved runs and one for every fight any of them
    /// recorded. Nothing happens until one is picked.
    /// </summary>
    internal static void OpenMenu(Node styleSource)
    {
        if (!CanOpen())
        {
            return;
        }

        List<RunEntry> entries = RunCatalog.Load();
        List<ReplayRun> recordings = ReplayStore.AllRuns();
        // With neither runs nor recordings the screen is never added.
        if (entries.Count == 0 && recordings.Count == 0)
        {
            // Nothing to show.
            return;
        }

        NModalContainer.Instance!.Add(new BacktrackScreen
        {
            Name = nameof(BacktrackScreen),
            _entries = entries,
            _entry = entries.FirstOrDefault(),
            _run = entries.FirstOrDefault()?.Run,
            _replayRuns = recordings,
            _replayRun = recordings.FirstOrDefault(),

            // Whichever tab has something in it, else the one last shown.
            _tab = entries.Count == 0 ? Tab.Replays
                 : recordings.Count == 0 ? Tab.Checkpoints
                 : _lastMenuTab,
            _font = UiKit.FontFrom(styleSource)
        });
    }

    /// <summary>
    /// Refuses while another modal is open, while a rewind is under way, or while a replay is
    /// playing. Each Open path returns without building anything when this is false.
    /// </summary>
    private static bool CanOpen()
    {
        NModalContainer? modals = NModalContainer.Instance;
        return modals is not null
               && modals.OpenModal is null
               && !Rewinder.Busy
               // Not from under a running replay.
               && !ReplayViewer.Active;
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The full-rect screen stops clicks so nothing under the modal receives them. The centring
        // container ignores them so they reach the screen itself.
        MouseFilter = MouseFilterEnum.Stop;
        Theme = UiKit.WindowTheme(_font);

        CenterContainer center = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        PanelContainer panel = new();
        panel.AddThemeStyleboxOverride("panel",
            UiKit.Box(PanelColor, EdgeColor, 2, 14, 34f, 26f));
        center.AddChild(panel);

        VBoxContainer outer = new();
        outer.AddThemeConstantOverride("separation", 12);
        panel.AddChild(outer);

        outer.AddChild(UiKit.Text("BACKTRACK", 44, StsColors.gold, HorizontalAlignment.Center));

        // From the menu one modal hosts both tabs, and can open straight onto the replays
        // (OpenReplays).
        if (MenuMode)
        {
            outer.AddChild(BuildTabs());
        }

        _subtitle = UiKit.Text("", 22, StsColors.cream, HorizontalAlignment.Center);
        outer.AddChild(_subtitle);

        _hint = UiKit.Text("", 18, DimColor, HorizontalAlignment.Center);
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;

        // Wider in the menu, where the panel gets a second column.
        _hint.CustomMinimumSize = new Vector2(MenuMode ? 1400 : 1000, 0);
        outer.AddChild(_hint);

        // The two lists sit side by side: from the menu the run picker, then the checkpoints; over
        // a run already in progress only the checkpoints.
        HBoxContainer columns = new();
        columns.AddThemeConstantOverride("separation", 20);
        outer.AddChild(columns);

        if (MenuMode)
        {
            ScrollContainer pickerScroll = new()
            {
                CustomMinimumSize = new Vector2(470, 600),
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,

                // So focused rows keep themselves on screen.
                FollowFocus = true
            };
            columns.AddChild(pickerScroll);

            _runList = new VBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            _runList.AddThemeConstantOverride("separation", 6);
            pickerScroll.AddChild(_runList);
        }

        ScrollContainer scroll = new()
        {
            CustomMinimumSize = new Vector2(MenuMode ? 910 : 1000, MenuMode ? 600 : 560),

            // Rows hold their widths and the text trims to fit.
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,

            // So focused rows keep themselves on screen.
            FollowFocus = true
        };
        columns.AddChild(scroll);

        _list = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _list.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_list);

        HBoxContainer footer = new();
        footer.AddThemeConstantOverride("separation", 14);
        outer.AddChild(footer);

        _abandonedToggle = new Button
        {
            Name = "AbandonedToggle",
            ToggleMode = true,
            CustomMinimumSize = new Vector2(0, 52)
        };
        _abandonedToggle.AddThemeFontSizeOverride("font_size", 18);
        _abandonedToggle.Toggled += on =>
        {
            _showAbandoned = on;
            UpdateAbandonedCaption();
            // Showing abandoned checkpoints changes which rows exist, so the list is rebuilt
            // rather than restyled.
            RebuildList();
        };
        footer.AddChild(_abandonedToggle);

        // Managing runs, from the menu only.
        if (MenuMode)
        {
            _setAsideButton = new Button
            {
                Name = "SetAsideButton",
                Text = "Set aside",
                CustomMinimumSize = new Vector2(150, 52)
            };
            _setAsideButton.AddThemeFontSizeOverride("font_size", 18);
            _setAsideButton.Pressed += SetAside;
            footer.AddChild(_setAsideButton);

            _deleteButton = new Button
            {
                Name = "DeleteRunButton",
                Text = "Delete run",
                CustomMinimumSize = new Vector2(150, 52)
            };
            _deleteButton.AddThemeFontSizeOverride("font_size", 18);
            _deleteButton.Pressed += DeleteRun;
            footer.AddChild(_deleteButton);
        }

        // The expanding spacer pushes Cancel and Rewind to the right edge.
        footer.AddChild(new Control
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore
        });

        Button cancel = new()
        {
            Name = "CancelButton",
            Text = "Cancel",
            CustomMinimumSize = new Vector2(150, 52)
        };
        cancel.Pressed += Close;
        footer.AddChild(cancel);

        _rewindButton = new Button
        {
            Name = "RewindButton",

            // Wider than Cancel, for the longer action labels.
            Text = "Rewind",
            CustomMinimumSize = new Vector2(300, 52),
            Disabled = true
        };
        _rewindButton.Pressed += Confirm;
        footer.AddChild(_rewindButton);

        if (_tab == Tab.Replays)
        {
            ShowReplays();
        }
        else
        {
            if (MenuMode)
            {
                RebuildRunList();
            }

            // From the menu the latest checkpoint or saved fight starts selected. Over a run in
            // progress nothing is, so Rewind starts disabled.
            ShowRun(_entry, MenuMode);
        }

        NHotkeyManager.Instance?.AddBlockingScreen(this);
        NHotkeyManager.Instance?.PushHotkeyPressedBinding(MegaInput.cancel, this, _closeAction);
    }

    public override void _ExitTree()
    {
        NHotkeyManager.Instance?.RemoveHotkeyPressedBinding(MegaInput.cancel, this, _closeAction);
        NHotkeyManager.Instance?.RemoveBlockingScreen(this);
        // Raised on any way out of the tree: Clear, QueueFree, or a parent being freed.
        Closed?.Invoke();
    }

    /// <summary>
    /// Fills the left column with the runs to pick from.
    /// </summary>
    private void RebuildRunList()
    {
        // _runList is only built in menu mode, so over a run in progress this returns.
        if (_runList is null || _entries is null)
        {
            return;
        }

        foreach (Node child in _runList.GetChildren())
        {
            _runList.RemoveChild(child);
            // Detached first so the rows waiting to be freed no longer take part in layout or
            // GetChildren this frame.
            child.QueueFree();
        }

        _runRows.Clear();

        foreach (RunEntry entry in _entries)
        {
            PanelContainer row = BuildRunRow(entry);
            _runList.AddChild(row);
            _runRows.Add((entry, row));
        }

        Restyle();
    }

    private PanelContainer BuildRunRow(RunEntry entry)
    {
        RunIndex run = entry.Run;
        PanelContainer row = NewRow();

        VBoxContainer column = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        column.AddThemeConstantOverride("separation", 2);
        row.AddChild(column);

        HBoxContainer line = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        line.AddThemeConstantOverride("separation", 12);
        column.AddChild(line);

        // The deck's given name is what tells two runs with the same character apart.
        Label name = UiKit.Text(run.Title.Length > 0 ? run.Title : "Run", 23, StsColors.gold);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        line.AddChild(name);

        CheckpointInfo? latest = run.Latest;
        if (latest is not null)
        {
            line.AddChild(UiKit.Text(latest.FloorLabel, 21, StsColors.cream, HorizontalAlignment.Right));
        }

        // Finished runs are green only when their status text is "Victory". Any other outcome is
        // dimmed.
        Color color = entry.Status switch
        {
            RunStatus.InProgress => StsColors.aqua,
            RunStatus.SetAside => StsColors.gold,
            _ => entry.StatusText == "Victory" ? StsColors.green : DimColor
        };

        HBoxContainer meta = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        meta.AddThemeConstantOverride("separation", 10);
        column.AddChild(meta);
        meta.AddChild(UiKit.Text(entry.StatusText, 17, color));

        List<string> parts = [];
        if (run.Ascension > 0)
        {
            parts.Add($"A{run.Ascension}");
        }

        parts.Add(Ago(run.LastCapturedAt));

        // A run that is not finished may have been left mid-fight.
        if (entry.Status != RunStatus.Finished)
        {
            SavedFight? mid = FightKeeper.ResumableFrom(run);
            if (mid is not null)
            {
                parts.Add("mid-fight, " + mid.Label);
            }
        }

        Label detail = UiKit.Text("·  " + string.Join("  ·  ", parts), 17, DimColor);
        detail.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        detail.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        meta.AddChild(detail);

        if (run.Multiplayer)
        {
            string companions = run.Companions;
            Label co = UiKit.Text(companions.Length > 0 ? "Co-op with " + companions : "Co-op", 17, DimColor);
            co.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            column.AddChild(co);
        }

        WireRow(row, entry, () => SelectRun(entry), null);
        return row;
    }

    private void SelectRun(RunEntry entry)
    {
        // Clicking the run already chosen keeps the current row selection instead of resetting it
        // to the latest checkpoint.
        if (_entry == entry)
        {
            return;
        }

        _entry = entry;
        // Both are per run. An armed delete or an open abandoned view must not carry over to
        // another run.
        _deleteArmed = false;
        _showAbandoned = false;
        ShowRun(entry, preselectLatest: true);
    }

    /// <param name="preselectLatest">
    /// True to select the run's latest checkpoint (or the fight it was left in); false to start
    /// with nothing selected.
    /// </param>
    private void ShowRun(RunEntry? entry, bool preselectLatest)
    {
        if (entry is not null)
        {
            _run = entry.Run;
        }

        // Only from the menu, and only for a run that is not finished.
        _saved = MenuMode && _entry is not null && _entry.Status != RunStatus.Finished
            ? FightKeeper.ResumableFrom(_run)
            : null;

        // A run left mid-fight defaults to resuming that fight; otherwise to its latest checkpoint.
        if (preselectLatest && _saved is not null)
        {
            _savedSelected = true;
            _selected = null;
        }
        else
        {
            _savedSelected = false;
            _selected = preselectLatest ? _run.Latest : null;
        }

        _subtitle.Text = RunSummary();

        // Checkpoints left off the current timeline by earlier rewinds. Example: 12 checkpoints
        // with 9 on the timeline gives "Show abandoned timelines (3)". The toggle is hidden at 0.
        int hidden = _run.Checkpoints.Count - _run.CurrentTimeline().Count;
        _abandonedToggle.Visible = hidden > 0;
        // No signal, because Toggled would rebuild the list, and the RebuildList call below
        // already does that.
        _abandonedToggle.SetPressedNoSignal(_showAbandoned);
        UpdateAbandonedCaption();

        RebuildList();
    }

    /// <summary>The toggle's caption: how many checkpoints it would show, or that it hides them.</summary>
    private void UpdateAbandonedCaption() =>
        _abandonedToggle.Text = _showAbandoned
            ? "Hide abandoned timelines"
            : $"Show abandoned timelines ({_run!.Checkpoints.Count - _run.CurrentTimeline().Count})";

    /// <summary>
    /// Sets the selected run in progress aside, so a new one can be started or hosted.
    /// </summary>
    private void SetAside()
    {
        RunEntry? entry = _entry;
        // Only a run in progress can be set aside, and never during a rewind.
        if (entry is null || entry.Status != RunStatus.InProgress || Rewinder.Busy)
        {
            return;
        }

        if (Rewinder.SetAside(entry.Run.Multiplayer, out string problem))
        {
            // Reloaded entries are new objects, so the run is found again by start time.
            Reload(entry.Run.StartTime); // stays on it, now set aside
            _hint.Text = entry.Run.Multiplayer
                ? "Set aside. You can host a new co-op run now, and resume this one here anytime."
                : "Set aside. You can start a new run now, and resume this one here anytime.";
            return;
        }

        _hint.Text = "Couldn't set this run aside. " + problem;
    }

    /// <summary>
    /// Two presses, because the run's checkpoints and fight replays are removed for good.
    /// </summary>
    private void DeleteRun()
    {
        RunEntry? entry = _entry;
        // The run in progress cannot be deleted here, only set aside.
        if (entry is null || entry.Status == RunStatus.InProgress || Rewinder.Busy)
        {
            return;
        }

        // First press only arms. SelectRun, SwitchTab and Reload all disarm, so the confirming
        // press must follow on the same run.
        if (!_deleteArmed)
        {
            _deleteArmed = true;
            UpdateButtons();
            return;
        }

        try
        {
            // Checkpoints go first. If that throws, the replays are left in place and the hint
            // shows the message.
            CheckpointStore.DeleteRun(entry.Run);
            ReplayStore.DeleteRun(entry.Run.StartTime);
        }
        catch (Exception e)
        {
            _hint.Text = "Couldn't delete this run: " + e.Message;
            return;
        }

        Reload(keepStartTime: null);
        // The last run was deleted. The screen closes even if recordings remain to watch.
        if (_entries is { Count: 0 })
        {
            Close();
        }
    }

    /// <param name="keepStartTime">The run to keep selected, or null to take the first of what is left.</param>
    private void Reload(long? keepStartTime)
    {
        _entries = RunCatalog.Load();
        // A null start time matches no entry, so this falls back to the first run, or to null when
        // none are left.
        _entry = _entries.FirstOrDefault(e => e.Run.StartTime == keepStartTime) ?? _entries.FirstOrDefault();
        _deleteArmed = false;
        RebuildRunList();
        // With no runs left, ShowRun is not called.
        if (_entry is not null)
        {
            ShowRun(_entry, preselectLatest: true);
        }
    }

    private string RunSummary()
    {
        List<string> parts = [];
        if (_run!.Title.Length > 0)
        {
            parts.Add(_run.Title);
        }

        if (_run.Ascension > 0)
        {
            parts.Add($"Ascension {_run.Ascension}");
        }

        if (_run.Multiplayer && _run.Companions.Length > 0)
        {
            parts.Add("with " + _run.Companions);
        }

        // StartTime is in Unix seconds. It is shown in local time as month, day, hour and minute.
        parts.Add($"run started {DateTimeOffset.FromUnixTimeSeconds(_run.StartTime).ToLocalTime():MMM d, h:mm tt}");

        return string.Join("  ·  ", parts);
    }

    private void RebuildList()
    {
        foreach (Node child in _list.GetChildren())
        {
            _list.RemoveChild(child);
            child.QueueFree();
        }

        _rows.Clear();
        _turnRows.Clear();
        _pickRows.Clear();
        _restartRow = null;
        _savedRow = null;
        // Without this, a new row built for the same item object would be painted hovered with no
        // pointer over it. The freed row will never raise MouseExited to clear it.
        _hovered = null; // the rows this pointed at have just been freed

        // Above the checkpoints: the fight in progress, or the fight the run was left in, or the
        // Ancients' other offers.
        if (_fight is not null)
        {
            string heading = _fight.Encounter.Length > 0 ? "This fight: " + _fight.Encounter : "This fight";
            _list.AddChild(SectionLabel(heading));

            if (_turnsUndoable)
            {
                foreach (TurnMark turn in _fight.Undoable)
                {
                    PanelContainer row = BuildTurnRow(turn);
                    _list.AddChild(row);
                    _turnRows.Add((turn, row));
                }
            }

            _restartRow = BuildRestartRow();
            _list.AddChild(_restartRow);
            _list.AddChild(SectionLabel("Checkpoints"));
        }
        else if (_saved is not null)
        {
            string heading = _saved.Encounter.Length > 0 ? "Fight in progress: " + _saved.Encounter : "Fight in progress";
            _list.AddChild(SectionLabel(heading));
            _savedRow = BuildSavedRow(_saved);
            _list.AddChild(_savedRow);
            _list.AddChild(SectionLabel("Checkpoints"));
        }
        else if (_picks is { Count: > 0 })
        {
            _list.AddChild(SectionLabel("Take something else at an Ancient"));
            foreach (PickChanger.AncientPick pick in _picks)
            {
                foreach (PickChanger.Option option in pick.Others)
                {
                    PickChoice choice = new(pick, option);
                    PanelContainer row = BuildPickRow(choice);
                    _list.AddChild(row);
                    _pickRows.Add((choice, row));
                }
            }

            _list.AddChild(SectionLabel("Checkpoints"));
        }

        // Entries abandoned by an earlier rewind only show when asked for.
        List<CheckpointInfo> timeline = _run!.CurrentTimeline();
        // Seqs on the current timeline, used to mark every other shown checkpoint as abandoned.
        HashSet<int> onTimeline = timeline.Select(c => c.Seq).ToHashSet();

        // The abandoned view lists every checkpoint newest first by Seq. Otherwise the timeline is
        // shown in the order CurrentTimeline returns.
        IEnumerable<CheckpointInfo> shown = _showAbandoned ? _run.Checkpoints.OrderByDescending(c => c.Seq) : timeline;
        foreach (CheckpointInfo cp in shown)
        {
            PanelContainer row = BuildRow(cp, onTimeline.Contains(cp.Seq),
                isHead: cp.Seq == _run.Head);
            _list.AddChild(row);
            _rows.Add((cp, row));
        }

        if (_rows.Count == 0)
        {
            _list.AddChild(UiKit.Text(
                "No checkpoints yet. One is recorded every time the game saves: entering a room, winning a fight.",
                20, DimColor));
        }

        // Keep the fight in progress selected when it is the choice.
        if (_savedSelected && _savedRow is not null)
        {
            // The saved fight was the default choice, so it is reselected on the new row. Select
            // below would otherwise find no checkpoint and leave the row unlit.
            SelectSaved();
            return;
        }

        // Select(null) clears only the checkpoint. A turn, pick or restart chosen before the
        // rebuild stays chosen. A checkpoint that is no longer listed, such as an abandoned one
        // after the toggle is turned off, is dropped.
        Select(_rows.Any(r => r.Checkpoint == _selected) ? _selected : null);
    }

    private PanelContainer BuildRow(CheckpointInfo cp, bool onTimeline, bool isHead)
    {
        PanelContainer row = NewRow();

        VBoxContainer column = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        column.AddThemeConstantOverride("separation", 2);
        row.AddChild(column);

        HBoxContainer line = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        line.AddThemeConstantOverride("separation", 16);
        column.AddChild(line);

        line.AddChild(UiKit.Text(cp.FloorLabel, 26, StsColors.gold, width: 120));
        Label room = UiKit.Text(cp.RoomLabel, 24, StsColors.cream);
        room.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        room.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        line.AddChild(room);
        line.AddChild(UiKit.Text($"{cp.Hp}/{cp.MaxHp} HP", 22, StsColors.red,
            HorizontalAlignment.Right, width: 150));
        line.AddChild(UiKit.Text($"{cp.Gold} gold", 22, StsColors.gold,
            HorizontalAlignment.Right, width: 130));

        List<string> parts = [];
        if (!onTimeline)
        {
            parts.Add("abandoned timeline");
        }
        else if (isHead)
        {
            // Where the game resumes, or, with a fight in progress, where that fight (or the event
            // it began in) starts.
            parts.Add(_saved is null ? "latest"
                : _saved.EventChoices is not null ? "start of the event before the fight in progress"
                : "start of the fight in progress");
        }

        parts.Add(cp.ActTitle);
        parts.Add(Ago(cp.CapturedAt));
        // Only co-op checkpoints list more than one player. A single entry adds nothing.
        if (cp.Players is { Count: > 1 } party)
        {
            // The first entry is the local player, already on the line above.
            parts.AddRange(party.Skip(1).Select(p => $"{p.Character} {p.Hp}/{p.MaxHp} HP"));
        }

        parts.Add(cp.Potions.Count == 0 ? "no potions" : string.Join(", ", cp.Potions));
        parts.Add(cp.DeckSize == 1 ? "1 card" : $"{cp.DeckSize} cards");
        parts.Add(cp.RelicCount == 1 ? "1 relic" : $"{cp.RelicCount} relics");

        Label detail = UiKit.Text(string.Join("  ·  ", parts), 17, DimColor);
        detail.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        column.AddChild(detail);

        if (!onTimeline)
        {
            // Faded rather than switched off: reachable, just not a thing the run would carry on
            // from.
            row.Modulate = new Color(1, 1, 1, 0.6f);
        }

        WireRow(row, cp, () => Select(cp), Confirm);
        return row;
    }

    /// <summary>A heading above a group of rows: small and grey.</summary>
    private Label SectionLabel(string text)
    {
        Label label = UiKit.Text(text.ToUpperInvariant(), 17, DimColor);
        label.CustomMinimumSize = new Vector2(0, 34);
        label.VerticalAlignment = VerticalAlignment.Bottom;
        return label;
    }

    private PanelContainer BuildTurnRow(TurnMark turn)
    {
        PanelContainer row = NewRow();

        VBoxContainer column = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        column.AddThemeConstantOverride("separation", 2);
        row.AddChild(column);

        HBoxContainer line = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        line.AddThemeConstantOverride("separation", 16);
        column.AddChild(line);

        line.AddChild(UiKit.Text(turn.Label, 26, StsColors.gold, width: 120));

        Label action = UiKit.Text("Start of the turn", 24, StsColors.cream);
        action.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.AddChild(action);

        line.AddChild(UiKit.Text($"{turn.Hp}/{turn.MaxHp} HP", 22, StsColors.red,
            HorizontalAlignment.Right, width: 150));
        line.AddChild(UiKit.Text(turn.Energy == 1 ? "1 energy" : $"{turn.Energy} energy", 22,
            StsColors.gold, HorizontalAlignment.Right, width: 130));

        List<string> detail = [];
        // The undo target is the turn being played, or the last turn once the fight or the run has
        // ended.
        if (turn == _fight?.UndoTarget)
        {
            detail.Add(_fight!.Ended || RunManager.Instance.IsGameOver ? "last turn" : "this turn");
        }

        // _fight is never null when turn rows are built, because RebuildList only builds them
        // under a fight.
        detail.Add($"Floor {_fight?.Floor}");
        detail.Add(turn.HandSize == 1 ? "1 card in hand" : $"{turn.HandSize} cards in hand");

        if (turn.Block > 0)
        {
            detail.Add($"{turn.Block} block");
        }

        Label description = UiKit.Text(string.Join("  ·  ", detail), 17, DimColor);
        description.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        column.AddChild(description);

        WireRow(row, turn, () => SelectTurn(turn), Confirm);
        return row;
    }

    /// <summary>
    /// A row for going back to the beginning of the fight with a new shuffle: one thing to click,
    /// whichever of the two steps it comes out to is
    /// Rewinder's business.
    /// </summary>
    private PanelContainer BuildRestartRow()
    {
        PanelContainer row = NewRow();

        VBoxContainer column = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        column.AddThemeConstantOverride("separation", 2);
        row.AddChild(column);

        HBoxContainer line = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        line.AddThemeConstantOverride("separation", 16);
        column.AddChild(line);

        // A fight that began inside an event restarts from the event's choices, not the fight's
        // first turn.
        bool fromEvent = _fight?.EventChoices is not null;
        line.AddChild(UiKit.Text("New draws", 26, StsColors.gold, width: 120));

        Label action = UiKit.Text(fromEvent ? "Start the event over with a new shuffle"
            : "Start the fight over with a new shuffle", 24, StsColors.cream);
        action.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.AddChild(action);

        string detail = fromEvent
            ? $"Floor {_fight?.Floor}  ·  back to the event's choices; pick the fight again for a different hand and different draws"
            : $"Floor {_fight?.Floor}  ·  same enemies, a different hand and different draws  ·  HP and potions as the fight began";

        Label description = UiKit.Text(detail, 17, DimColor);
        description.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        column.AddChild(description);

        WireRow(row, RestartItem, SelectRestart, Confirm);
        return row;
    }

    private PanelContainer BuildPickRow(PickChoice choice)
    {
        PanelContainer row = NewRow();

        VBoxContainer column = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        column.AddThemeConstantOverride("separation", 2);
        row.AddChild(column);

        HBoxContainer line = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        line.AddThemeConstantOverride("separation", 16);
        column.AddChild(line);

        line.AddChild(UiKit.Text(choice.Option.Title, 26, StsColors.gold, width: 120));

        Label taken = UiKit.Text($"instead of {choice.Pick.Chosen.Title}", 24, StsColors.cream);
        taken.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        taken.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        line.AddChild(taken);
        line.AddChild(UiKit.Text($"{choice.Pick.Ancient}, floor {choice.Pick.Floor}", 22, DimColor,
            HorizontalAlignment.Right));

        if (choice.Option.Description.Length > 0)
        {
            Label detail = UiKit.Text(choice.Option.Description, 17, DimColor);
            detail.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            column.AddChild(detail);
        }

        WireRow(row, choice, () => SelectPick(choice), Confirm);
        return row;
    }

    private PanelContainer BuildSavedRow(SavedFight saved)
    {
        PanelContainer row = NewRow();

        VBoxContainer column = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        column.AddThemeConstantOverride("separation", 2);
        row.AddChild(column);

        TurnMark point = saved.Point;

        HBoxContainer line = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        line.AddThemeConstantOverride("separation", 16);
        column.AddChild(line);

        line.AddChild(UiKit.Text(point.Label, 26, StsColors.gold, width: 120));

        // TurnOpen means the save was taken at the start of a turn. Otherwise play resumes partway
        // through it.
        string action = saved.TurnOpen ? "Start of the turn" : "Mid-turn, where you left it";
        Label label = UiKit.Text(action, 24, StsColors.cream);
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.AddChild(label);

        line.AddChild(UiKit.Text($"{point.Hp}/{point.MaxHp} HP", 22, StsColors.red,
            HorizontalAlignment.Right, width: 150));
        line.AddChild(UiKit.Text(point.Energy == 1 ? "1 energy" : $"{point.Energy} energy", 22,
            StsColors.gold, HorizontalAlignment.Right, width: 130));

        List<string> detail = [$"Floor {saved.Floor}", $"saved {Ago(saved.SavedAt)}"];
        detail.Add(point.HandSize == 1 ? "1 card in hand" : $"{point.HandSize} cards in hand");

        if (point.Block > 0)
        {
            detail.Add($"{point.Block} block");
        }

        Label description = UiKit.Text(string.Join("  ·  ", detail), 17, DimColor);
        description.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        column.AddChild(description);

        WireRow(row, saved, SelectSaved, Confirm);
        return row;
    }

    /// <summary>
    /// Only a real checkpoint clears the other kinds of selection. Select(null) is what RebuildList
    /// calls to drop a checkpoint that is no longer shown.
    /// </summary>
    private void Select(CheckpointInfo? cp)
    {
        _selected = cp;
        if (cp is not null)
        {
            _selectedTurn = null;
            _restartSelected = false;
            _savedSelected = false;
            _selectedPick = null;
        }

        UpdateButtons();
        Restyle();
    }

    private void SelectPick(PickChoice choice)
    {
        _selectedPick = choice;
        _selected = null;
        _selectedTurn = null;
        _restartSelected = false;
        _savedSelected = false;
        UpdateButtons();
        Restyle();
    }

    private void SelectRestart()
    {
        _selectedPick = null;
        _restartSelected = true;
        _savedSelected = false;
        _selectedTurn = null;
        _selected = null;
        UpdateButtons();
        Restyle();
    }

    private void SelectSaved()
    {
        _selectedPick = null;
        _savedSelected = true;
        _restartSelected = false;
        _selectedTurn = null;
        _selected = null;
        UpdateButtons();
        Restyle();
    }

    private void SelectTurn(TurnMark turn)
    {
        _selectedPick = null;
        _selectedTurn = turn;
        _selected = null;
        _restartSelected = false;
        _savedSelected = false;
        UpdateButtons();
        Restyle();
    }

    private void UpdateButtons()
    {
        if (_tab == Tab.Replays)
        {
            UpdateReplayButtons();
            return;
        }

        if (_rewindButton is not null)
        {
            // A selected saved fight counts only while _saved still exists. It is cleared for
            // finished runs and when opened over a run.
            _rewindButton.Disabled = _selected is null && _selectedTurn is null
                                     && _selectedPick is null && !_restartSelected
                                     && !(_savedSelected && _saved is not null);
            // The Select methods keep at most one of these set, so the order of checks here only
            // matters as a fallback. The disabled test above accepts exactly the same set of
            // choices.
            _rewindButton.Text = _selectedPick is { } pick ? "Take " + pick.Option.Title
                : _selectedTurn is { } turn ? "Back to " + turn.Label
                : _restartSelected ? "Restart with new draws"
                : _savedSelected && _saved is not null ? SavedActionLabel(_saved)
                : _selected is { } cp ? ActionLabel(cp)
                : "Rewind";
        }

        _hint.Text = HintText();

        // Set aside is offered for the run in progress, delete for any other.
        if (_setAsideButton is not null)
        {
            // Set aside needs the run in progress. Delete is shown for every other run.
            _setAsideButton.Visible = _entry?.Status == RunStatus.InProgress;
        }

        if (_deleteButton is not null)
        {
            _deleteButton.Visible = _entry is not null && _entry.Status != RunStatus.InProgress;
            _deleteButton.Text = _deleteArmed ? "Really delete?" : "Delete run";
            _deleteButton.AddThemeColorOverride("font_color",
                _deleteArmed ? StsColors.red : StsColors.cream);
        }
    }

    /// <summary>
    /// Names what taking the row does. Over a run in progress it is a rewind (through the lobby
    /// when co-op cannot rewind in place). From the menu: hosting, for co-op; restarting the fight
    /// or event the run was left in; continuing or resuming at the latest checkpoint; or
    /// rewinding to an earlier one.
    /// </summary>
    private string ActionLabel(CheckpointInfo cp)
    {
        // The head is the checkpoint the run resumes from. From the menu, with a saved fight,
        // choosing it restarts that fight or event.
        bool head = cp.Seq == _run!.Head;

        if (!MenuMode)
        {
            // Co-op that cannot rewind in place goes back through the lobby instead, and the label
            // says so.
            return !_run.Multiplayer || Coop.CanRewindInPlace(out _) ? "Rewind to " + cp.FloorLabel : "Rewind to " + cp.FloorLabel + " via lobby";
        }

        if (_saved is not null && head)
        {
            string what = _saved.EventChoices is not null ? "event" : "fight";
            return _run.Multiplayer
                ? $"Host at {cp.FloorLabel}, {what} restarted"
                : $"Restart the {what} on {cp.FloorLabel}";
        }

        // From the menu co-op always hosts. Single-player continues or resumes at the head, and
        // rewinds anywhere else.
        return _run.Multiplayer ? "Host at " + cp.FloorLabel
            : _entry?.Status switch
            {
                RunStatus.InProgress when head => "Continue at " + cp.FloorLabel,
                RunStatus.SetAside when head => "Resume at " + cp.FloorLabel,
                _ => "Rewind to " + cp.FloorLabel
            };
    }

    /// <summary>
    /// Names resuming the fight the run was left in.
    /// </summary>
    private string SavedActionLabel(SavedFight saved)
    {
        if (!_run!.Multiplayer)
        {
            return _entry?.Status == RunStatus.SetAside
                ? "Resume at " + saved.Label
                : "Continue at " + saved.Label;
        }

        return "Host at " + saved.Label;
    }

    private string HintText()
    {
        // Over a run in progress: what the selected row does.
        if (!MenuMode)
        {
            if (_selectedPick is { } swap)
            {
                CheckpointInfo? head = _run!.Find(_run.Head);
                string back = head is not null ? $"{head.FloorLabel} ({head.RoomLabel})" : "the latest checkpoint";
                return $"Back at {swap.Pick.Ancient} you take {swap.Option.Title} instead of " +
                       $"{swap.Pick.Chosen.Title}, then come straight back to {back}. " +
                       $"{swap.Option.Title} does what it would have done there " +
                       "(if it asks for cards, you pick them first). Everything since stays as it " +
                       "went: fights and their rewards, the map, and every random roll still to come.";
            }

            if (_selectedTurn is { } turn)
            {
                return _run.Multiplayer
                    ? "Everyone's fight goes back to the start of " + turn.Label
                    + " together: same hands, same draws, same enemy intents."
                    : "The fight goes back to the start of " + turn.Label
                    + ": same hand, same draws, same enemy intents.";
            }

            if (_restartSelected)
            {
                string restartWhat = _run.Multiplayer
                    ? _fight?.EventChoices is not null
                        ? "Everyone goes back to the start of the event this fight began in, with a new shuffle: pick the fight again for the same enemies, different hands and different draws."
                        : "Everyone's fight starts over from the beginning with a new shuffle: the same enemies, different hands and different draws."
                    : _fight?.EventChoices is not null
                        ? "Back to the start of the event this fight began in, with a new shuffle: pick the fight again for the same enemies, a different opening hand and different draws."
                        : "The fight starts over from the beginning with a new shuffle: the same enemies, a different opening hand and different draws.";
                // The co-op blocker is explained, and the restart goes through the menu and lobby
                // instead.
                return !_run.Multiplayer || Coop.CanRewindInPlace(out string restartBlocker)
                    ? restartWhat + " HP, potions and everything else go back to how they were when it began."
                    : restartWhat + " " + Rewinder.Sentence(restartBlocker) + " Everyone returns to the menu and "
                      + "your lobby reopens; friends rejoin from Multiplayer → Join.";
            }

            bool fromEvent = _fight?.EventChoices is not null; // whether the start-over hints speak of the event or the fight
            if (_fight is not null && _turnsUndoable)
            {
                return fromEvent
                    ? "Pick a turn of this fight to go back to its start, start the event it began in over with new draws, or pick a checkpoint to rewind to. HP, gold, deck, relics and potions all go back to how they were."
                    : "Pick a turn of this fight to go back to its start, start it over with new draws, or pick a checkpoint to rewind to. HP, gold, deck, relics and potions all go back to how they were.";
            }

            // In co-op, a fight in progress says why the turn rows are absent, when there is
            // something to say.
            if (_run.Multiplayer && TurnHistory.Current is not null
                && !TurnRewinder.Available(out string reason) && reason.Length > 0)
            {
                string restart = fromEvent ? "Start the event over with new draws" : "Start the fight over with new draws";
                return ("Undo turn isn't available: " + reason + ". " + (Coop.CanRewindInPlace(out _)
                        ? restart + ", or pick a checkpoint: everyone's run goes back together."
                        : "")).TrimEnd();
            }

            if (_fight is not null)
            {
                return fromEvent
                    ? "Start the event this fight began in over with new draws, or pick a checkpoint to rewind to. HP, gold, deck, relics and potions all go back to how they were."
                    : "Start this fight over with new draws, or pick a checkpoint to rewind to. HP, gold, deck, relics and potions all go back to how they were.";
            }

            if (!_run.Multiplayer)
            {
                return _pickRows.Count > 0
                    ? "Pick a checkpoint to rewind to: " +
                      "HP, gold, deck, relics and potions all go back to how they were." +
                      " Or pick something else an Ancient offered, to have taken that instead and stay where you are."
                    : "Pick a checkpoint to rewind to. HP, gold, deck, relics and potions all go back to how they were.";
            }

            return !Coop.CanRewindInPlace(out string blocker)
                ? Rewinder.Sentence(blocker) + " Everyone returns to the menu and "
                  + "your lobby reopens at the checkpoint; friends rejoin from Multiplayer → Join."
                : "Pick a checkpoint. Everyone's run goes back to it together.";
        }

        // From the menu: what picking the run or the row does.
        if (_entry is null)
        {
            return "Pick a run, then a checkpoint to resume from or rewind to.";
        }

        if (_deleteArmed)
        {
            return "Deleting removes this run's checkpoints and fight replays for good. Press again to confirm.";
        }

        // The null-conditional compare is false when _saved is null, which gives "a fight".
        string encounter = _saved?.Encounter.Length > 0 ? "the fight against " + _saved.Encounter : "a fight";
        string lead;
        if (_saved is { } saved && _savedSelected)
        {
            lead = $"The run was left in {encounter}, at {saved.Label}. It picks up right there" +
                   (_run!.Multiplayer ? " once everyone has joined (they need Spire Save Manager " +
                    (saved.EventChoices is not null ? "0.6" : "0.3") + " or later)" : "") + ".";
        }
        else if (_saved is { } left && _selected?.Seq == _run!.Head) // the row under the fight
        {
            lead = left.EventChoices is null
                ? $"The run was left in {encounter}, at {left.Label}. This checkpoint starts that fight " +
                  $"over from its beginning instead (same draws)."
                : $"The run was left in {encounter}, at {left.Label}. This checkpoint goes back to the " +
                  $"start of the event that fight began in instead.";
        }
        else
        {
            lead = _entry.Status switch
            {
                RunStatus.InProgress => _run!.Multiplayer
                    ? "Your current co-op run. Pick a checkpoint to host it from, or set it aside to host a new run."
                    : "Your current run. Pick a checkpoint to rewind to, or set it aside to start a new run.",
                RunStatus.SetAside => "Set aside. Resume it from its latest checkpoint, or rewind further back.",
                _ => _entry.StatusText + ". Rewind to any checkpoint to play on from there."
            };
        }

        string hint = lead;

        if (_run!.Multiplayer)
        {
            hint += " Your lobby opens at the checkpoint; friends join from Multiplayer → Join.";
        }

        if (_entry.Status != RunStatus.InProgress)
        {
            // Only a run of the same kind, single-player or co-op, is set aside when another is
            // resumed.
            RunEntry? current = _entries?.FirstOrDefault(e => e.Status == RunStatus.InProgress
                                                              && e.Run.Multiplayer == _run.Multiplayer);
            if (current is not null)
            {
                hint += $" Your current {(_run.Multiplayer ? "co-op " : "")}run ({current.Run.Title}, " +
                        $"{current.Run.Latest?.FloorLabel}) will be set aside.";
            }
        }

        return hint;
    }

    /// <summary>A clickable, focusable row.</summary>
    private static PanelContainer NewRow()
    {
        return new PanelContainer
        {
            FocusMode = FocusModeEnum.All,

            // Stop, so the row takes its own clicks and hover.
            MouseFilter = MouseFilterEnum.Stop,
            MouseDefaultCursorShape = CursorShape.PointingHand
        };
    }

    private void WireRow(PanelContainer row, object item, Action select, Action? confirm)
    {
        row.GuiInput += e =>
        {
            // A left press always selects. On a double-click it also confirms. Accepting the event
            // keeps the click from reaching the scroll container and the screen behind.
            if (e is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left && mouse.Pressed)
            {
                select();
                if (mouse.DoubleClick)
                {
                    confirm?.Invoke();
                }

                row.AcceptEvent();
                return;
            }

            // Keyboard/controller accept: on a row that is already the choice it confirms,
            // otherwise it selects the row.
            if (e.IsActionPressed("ui_accept"))
            {
                // Rows are matched to the selection by reference, a pick by value because a rebuild
                // makes a new choice for the same offer. The restart row's sentinel and
                // the saved fight need their flags checked too: nothing else holds the sentinel,
                // and _saved stays set while a checkpoint is the choice. Without those flags,
                // accept on either row would confirm straight away instead of selecting it.
                bool alreadyChosen = item == _selected || item == _entry || item == _selectedTurn
                                  || Equals(item, _selectedPick) || item == _replayRun || item == _selectedFight
                                  || (item == RestartItem && _restartSelected)
                                  || (_savedSelected && item == _saved);
                if (alreadyChosen)
                {
                    confirm?.Invoke();
                }
                else
                {
                    select();
                }

                row.AcceptEvent();
            }
        };

        // Focus selects. Controller or keyboard navigation moves the selection with it, and
        // GrabFocus on DefaultFocusedControl selects that row as well.
        row.FocusEntered += () => select();

        // Hover only repaints. It never changes the selection.
        row.MouseEntered += () =>
        {
            _hovered = item;
            Restyle();
        };
        row.MouseExited += () =>
        {
            // Only cleared when still ours, because entering the next row may already have set
            // _hovered before this exit arrives.
            if (_hovered == item)
            {
                _hovered = null;
            }

            Restyle();
        };
    }

    /// <summary>
    /// Paints every row: selected, hovered or resting.
    /// </summary>

    private void Restyle()
    {
        foreach ((CheckpointInfo cp, PanelContainer row) in _rows)
        {
            row.AddThemeStyleboxOverride("panel",
                cp == _selected ? _rowSelectedStyle
                : cp == _hovered ? _rowHoverStyle
                : _rowStyle);
        }

        foreach ((RunEntry entry, PanelContainer row) in _runRows)
        {
            row.AddThemeStyleboxOverride("panel",
                entry == _entry ? _rowSelectedStyle
                : entry == _hovered ? _rowHoverStyle
                : _rowStyle);
        }

        foreach ((TurnMark turn, PanelContainer row) in _turnRows)
        {
            row.AddThemeStyleboxOverride("panel",
                turn == _selectedTurn ? _rowSelectedStyle
                : turn == _hovered ? _rowHoverStyle
                : _rowStyle);
        }

        foreach ((PickChoice choice, PanelContainer row) in _pickRows)
        {
            row.AddThemeStyleboxOverride("panel",
                choice == _selectedPick ? _rowSelectedStyle
                : choice == _hovered ? _rowHoverStyle
                : _rowStyle);
        }

        _restartRow?.AddThemeStyleboxOverride("panel",
            _restartSelected ? _rowSelectedStyle
            : RestartItem == _hovered ? _rowHoverStyle
            : _rowStyle);

        if (_saved is not null)
        {
            _savedRow?.AddThemeStyleboxOverride("panel",
                _savedSelected ? _rowSelectedStyle
                : _saved == _hovered ? _rowHoverStyle
                : _rowStyle);
        }

        RestyleReplays();
    }

    private void Confirm()
    {
        if (_tab == Tab.Replays)
        {
            WatchSelected();
            return;
        }

        // Every action branch also checks Rewinder.Busy, so nothing starts while a rewind is under
        // way.
        if (_selectedTurn is { } turn && !Rewinder.Busy)
        {
            Close();
            TurnRewinder.Begin(turn);
            return;
        }

        if (_selectedPick is { } pick && !Rewinder.Busy)
        {
            // Read into a local first so nothing on the screen is touched after Close.
            RunIndex run = _run!;
            Close();
            PickChanger.Begin(run, pick.Pick, pick.Option);
            return;
        }

        // Restarting needs the running fight, so the restart flag alone is not enough.
        if (_restartSelected && _fight is { } running && !Rewinder.Busy)
        {
            Close();
            Rewinder.RestartFight(running);
            return;
        }

        // Resume the fight the run was left in rather than rewinding to a row.
        if (_savedSelected && _saved is not null && _run?.Find(_run.Head) is { } head && !Rewinder.Busy)
        {
            RunIndex run = _run;
            Close();
            Rewinder.Begin(run, head, resumeFight: true);
            return;
        }

        CheckpointInfo? cp = _selected;
        if (cp is null || Rewinder.Busy)
        {
            return;
        }

        RunIndex target = _run!;
        Close();
        Rewinder.Begin(target, cp);
    }

    private void Close()
    {
        // Close can be reached twice, for example by the cancel hotkey and a button in the same
        // frame, or by DeleteRun after an action. The second call does nothing.
        if (IsQueuedForDeletion())
        {
            return;
        }

        NModalContainer? modals = NModalContainer.Instance;
        // When this is the container's open modal, the container clears it. Otherwise the node
        // only frees itself.
        if (modals is not null && modals.OpenModal == this)
        {
            modals.Clear();
        }
        else
        {
            QueueFree();
        }
    }

    private static string Ago(long unixSeconds)
    {
        // Example: 90 seconds gives "1 min ago", 3 h 20 min gives "3 h ago", and a day or more
        // gives the local date and time. A timestamp in the future has a negative span and reads
        // "just now".
        TimeSpan span = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        if (span.TotalMinutes < 1)
        {
            return "just now";
        }
        if (span.TotalHours < 1)
        {
            return $"{(int)span.TotalMinutes} min ago";
        }
        if (span.TotalDays < 1)
        {
            return $"{(int)span.TotalHours} h ago";
        }

        return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().ToString("MMM d, h:mm tt");
    }

    // Opened straight onto the replays tab, naming the fight to land on.
    internal static void OpenReplays(long startTime, int seq, Font font)
    {
        if (!CanOpen())
        {
            return;
        }

        List<RunEntry> entries = RunCatalog.Load();
        List<ReplayRun> recordings = ReplayStore.AllRuns();
        if (recordings.Count == 0)
        {
            return; // nothing to land on
        }

        // An unknown start time falls back to the first recording. A seq not in its fights leaves
        // _selectedFight null, and ShowReplayRun then picks the latest fight.
        ReplayRun run = recordings.FirstOrDefault(r => r.StartTime == startTime) ?? recordings[0];
        NModalContainer.Instance!.Add(new BacktrackScreen
        {
            Name = nameof(BacktrackScreen),
            _entries = entries,
            _entry = entries.FirstOrDefault(),
            _run = entries.FirstOrDefault()?.Run,
            _replayRuns = recordings,
            _replayRun = run,
            _selectedFight = run.Fights.FirstOrDefault(f => f.Seq == seq),
            _tab = Tab.Replays,
            _font = font
        });
    }

    // The tab row that sits under the title, from the menu.
    private Control BuildTabs()
    {
        HBoxContainer tabs = new()
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        tabs.AddThemeConstantOverride("separation", 10);

        // No runs left means nothing to rewind, which still leaves the replays to watch.
        _checkpointsTab = TabButton("Checkpoints", Tab.Checkpoints);
        // Also disabled when _entries is null. The replays tab is always enabled.
        _checkpointsTab.Disabled = _entries is not { Count: > 0 };
        tabs.AddChild(_checkpointsTab);

        _replaysTab = TabButton("Replays", Tab.Replays);
        tabs.AddChild(_replaysTab);

        return tabs;
    }

    private Button TabButton(string text, Tab tab)
    {
        Button button = new()
        {
            Name = $"{tab}Tab",
            Text = text,
            ToggleMode = true,
            CustomMinimumSize = new Vector2(200, 46)
        };
        button.AddThemeFontSizeOverride("font_size", 20);
        button.SetPressedNoSignal(_tab == tab);
        button.Pressed += () => SwitchTab(tab);
        return button;
    }

    /// <summary>
    /// Switches both columns between the checkpoints and the replays.
    /// </summary>
    private void SwitchTab(Tab tab)
    {
        // Set before the early return. Pressing the current tab's toggle button would otherwise
        // leave it unpressed.
        _checkpointsTab?.SetPressedNoSignal(tab == Tab.Checkpoints);
        _replaysTab?.SetPressedNoSignal(tab == Tab.Replays);
        if (_tab == tab)
        {
            return;
        }

        _tab = tab;
        _lastMenuTab = tab;
        _hovered = null;
        _deleteArmed = false;

        if (tab == Tab.Replays)
        {
            ShowReplays();
            return;
        }

        // Both columns are rebuilt: the replay rows went into them.
        _replayRunRows.Clear();
        _fightRows.Clear();
        RebuildRunList();
        ShowRun(_entry, preselectLatest: true);
        DefaultFocusedControl?.GrabFocus();
    }

    // The replays tab's two lists: every recording, then the chosen one's fights.
    private void ShowReplays()
    {
        // The checkpoint rows share these columns. The rebuilds below free them, so their lists
        // are emptied first.
        _rows.Clear();
        _turnRows.Clear();
        _runRows.Clear();
        _restartRow = null;
        _savedRow = null;
        // The abandoned toggle has nothing to act on here.
        _abandonedToggle.Visible = false;

        RebuildReplayRunList();
        ShowReplayRun(_replayRun, _selectedFight);
    }

    private void RebuildReplayRunList()
    {
        if (_runList is null)
        {
            return;
        }

        foreach (Node child in _runList.GetChildren())
        {
            _runList.RemoveChild(child);
            child.QueueFree();
        }

        _replayRunRows.Clear();
        // _replayRuns is only assigned from the menu paths.
        foreach (ReplayRun run in _replayRuns ?? [])
        {
            PanelContainer row = BuildReplayRunRow(run);
            _runList.AddChild(row);
            _replayRunRows.Add((run, row));
        }

        if (_replayRunRows.Count == 0)
        {
            Label empty = UiKit.Text("No fights recorded yet.", 20, DimColor);
            empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _runList.AddChild(empty);
        }

        Restyle();
    }

    private PanelContainer BuildReplayRunRow(ReplayRun run)
    {
        PanelContainer row = NewRow();

        VBoxContainer column = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        column.AddThemeConstantOverride("separation", 2);
        row.AddChild(column);

        HBoxContainer line = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        line.AddThemeConstantOverride("separation", 12);
        column.AddChild(line);

        // The deck's given name, same as the runs column: it is what tells two runs apart.
        Label name = UiKit.Text(run.Title.Length > 0 ? run.Title : "Run", 23, StsColors.gold);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        line.AddChild(name);

        // Where the run got to.
        FightReplayInfo? latest = run.Latest;
        if (latest is not null)
        {
            line.AddChild(UiKit.Text(latest.FloorLabel, 21, StsColors.cream, HorizontalAlignment.Right));
        }

        // The run's outcome, from the runs list while the run is still there.
        RunEntry? entry = _entries?.FirstOrDefault(e => e.Run.StartTime == run.StartTime);
        // The catalog is asked when the run is no longer in the list. A run known to neither gets
        // no outcome part.
        string outcome = entry?.StatusText ?? RunCatalog.Outcome(run.StartTime) ?? "";

        Label meta = UiKit.Text(string.Join("  ·  ", new[]
        {
            outcome.Length > 0 ? outcome : null,
            run.Ascension > 0 ? $"A{run.Ascension}" : null,
            run.Fights.Count == 1 ? "1 fight" : $"{run.Fights.Count} fights",
            Ago(run.LastRecordedAt)
        }.Where(s => s is not null)!), 17, DimColor);
        meta.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        column.AddChild(meta);

        if (run.Multiplayer)
        {
            string companions = run.Companions;
            Label co = UiKit.Text(companions.Length > 0 ? "Co-op with " + companions : "Co-op", 17, DimColor);
            co.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            column.AddChild(co);
        }

        WireRow(row, run, () => SelectReplayRun(run), null);
        return row;
    }

    private void SelectReplayRun(ReplayRun run)
    {
        // Clicking the run already shown keeps the fight chosen in it.
        if (_replayRun == run)
        {
            return;
        }

        ShowReplayRun(run, null);
    }

    private void ShowReplayRun(ReplayRun? run, FightReplayInfo? fight)
    {
        _replayRun = run;
        // No fight named means the latest one is chosen.
        _selectedFight = fight ?? run?.Latest;
        _subtitle.Text = run is null ? "Replays" : ReplayRunSummary(run);

        foreach (Node child in _list.GetChildren())
        {
            _list.RemoveChild(child);
            child.QueueFree();
        }

        _fightRows.Clear();
        _hovered = null;

        if (run is null)
        {
            Label hint = UiKit.Text(
                "Every fight you finish from now on, won or lost, is kept here to watch again.",
                20, DimColor);
            hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _list.AddChild(hint);
        }
        else
        {
            // Latest first: the fight to be watching again is the one just played.
            foreach (FightReplayInfo fightInfo in run.Fights.OrderByDescending(f => f.Seq))
            {
                PanelContainer fightRow = BuildFightRow(run, fightInfo);
                _list.AddChild(fightRow);
                _fightRows.Add((fightInfo, fightRow));
            }
        }

        UpdateButtons();
        Restyle();
    }

    private static string ReplayRunSummary(ReplayRun run)
    {
        List<string> parts = [];
        if (run.Title.Length > 0)
        {
            parts.Add(run.Title);
        }

        if (run.Ascension > 0)
        {
            parts.Add($"Ascension {run.Ascension}");
        }

        if (run.Multiplayer && run.Companions.Length > 0)
        {
            parts.Add("with " + run.Companions);
        }

        parts.Add($"run started {DateTimeOffset.FromUnixTimeSeconds(run.StartTime).ToLocalTime():MMM d, h:mm tt}");

        return string.Join("  ·  ", parts);
    }

    private PanelContainer BuildFightRow(ReplayRun run, FightReplayInfo fight)
    {
        bool playable = ReplayStore.CanPlay(fight, out string reason);

        // A later recording of the same fight on the same floor makes this one an earlier attempt.
        bool retried = run.Fights.Any(f => f.Seq > fight.Seq && f.Floor == fight.Floor
                                           && f.EncounterId == fight.EncounterId);

        PanelContainer row = NewRow();

        VBoxContainer column = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        column.AddThemeConstantOverride("separation", 2);
        row.AddChild(column);

        HBoxContainer line = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        line.AddThemeConstantOverride("separation", 16);
        column.AddChild(line);

        line.AddChild(UiKit.Text(fight.FloorLabel, 26, StsColors.gold, width: 120));

        Label name = UiKit.Text(fight.Encounter.Length > 0 ? fight.Encounter : "Fight", 24, StsColors.cream);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        line.AddChild(name);

        line.AddChild(UiKit.Text(fight.OutcomeLabel, 22, fight.Won ? StsColors.green : StsColors.red,
            HorizontalAlignment.Right, width: 190));
        line.AddChild(UiKit.Text($"{fight.HpBefore} → {fight.HpAfter} HP", 22, StsColors.red,
            HorizontalAlignment.Right, width: 170));

        List<string> parts = [];

        // The game's own words for the room, where RoomType carries one (elite, boss).
        parts.Add(fight.RoomType switch { "Elite" => "Elite", "Boss" => "Boss", _ => "Fight" });
        if (retried)
        {
            parts.Add("earlier attempt");
        }

        parts.Add(fight.ActTitle);
        parts.Add(Ago(fight.RecordedAt));

        // Co-op only: which seat the replay was recorded from.
        if (run.Multiplayer && run.PlayerLabel(fight.LocalNetId) is { Length: > 0 } label)
        {
            parts.Add("seen as " + label);
        }

        if (!playable)
        {
            parts.Add(reason);
        }

        // Empty parts are dropped, such as a blank reason.
        Label detail = UiKit.Text(string.Join("  ·  ", parts.Where(s => s.Length > 0)), 17,
            playable ? DimColor : StsColors.red);
        detail.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        column.AddChild(detail);

        if (!playable || retried)
        {
            // The same fade as abandoned checkpoints: still there to pick, just not the one to.
            row.Modulate = new Color(1, 1, 1, playable ? 0.75f : 0.6f);
        }

        WireRow(row, fight, () => SelectFight(fight), WatchSelected);
        return row;
    }

    private void SelectFight(FightReplayInfo fight)
    {
        _selectedFight = fight;
        UpdateButtons();
        Restyle();
    }

    private void UpdateReplayButtons()
    {
        // Checked again at selection time, so Watch is enabled only for a fight that can be
        // played.
        bool playable = _selectedFight is not null && ReplayStore.CanPlay(_selectedFight, out _);

        if (_rewindButton is not null)
        {
            _rewindButton.Disabled = !playable;
            _rewindButton.Text = _selectedFight is not null ? "Watch " + _selectedFight.FloorLabel : "Watch";
        }

        _abandonedToggle.Visible = false;
        if (_setAsideButton is not null)
        {
            _setAsideButton.Visible = false;
        }

        if (_deleteButton is not null)
        {
            _deleteButton.Visible = false;
        }

        _hint.Text = _selectedFight is not null && !ReplayStore.CanPlay(_selectedFight, out string reason)
            ? "This fight was " + reason + "."
            : _replayRun?.Multiplayer == true
                ? "Pick a fight to watch it again from the start, from any player's seat. Space pauses, Left and Right skip between turns, Esc comes back here. Watching changes nothing in your saves."
                : "Pick a fight to watch it again from the start. Space pauses, Left and Right skip between turns, Esc comes back here. Watching changes nothing in your saves.";
    }

    private void WatchSelected()
    {
        // WatchSelected repeats every check itself, because a double-click confirms without going
        // through the button.
        if (_replayRun is not { } run || _selectedFight is not { } fight || !ReplayStore.CanPlay(fight, out _)
            || Rewinder.Busy)
        {
            return;
        }

        // The next menu open returns to the replays tab.
        _lastMenuTab = Tab.Replays;

        // Close before watching.
        Font? font = _font;
        Close();
        ReplayViewer.Watch(run, fight, font);
    }

    /// <summary>The replay rows' colours, the counterpart of Restyle for the replays tab.</summary>
    private void RestyleReplays()
    {
        foreach ((ReplayRun run, PanelContainer row) in _replayRunRows)
        {
            row.AddThemeStyleboxOverride("panel",
                run == _replayRun ? _rowSelectedStyle
                : run == _hovered ? _rowHoverStyle
                : _rowStyle);
        }

        foreach ((FightReplayInfo fight, PanelContainer row) in _fightRows)
        {
            row.AddThemeStyleboxOverride("panel",
                fight == _selectedFight ? _rowSelectedStyle
                : fight == _hovered ? _rowHoverStyle
                : _rowStyle);
        }
    }

    /// <summary>Where the controller belongs on the replays tab: a fight to watch, else a run, else the one button.</summary>
    private Control ReplaysFocus()
    {
        // The same default-tuple fallback: the selected fight, then the selected run, then the
        // button.
        return _fightRows.FirstOrDefault(r => r.Fight == _selectedFight).Row
               ?? _replayRunRows.FirstOrDefault(r => r.Run == _replayRun).Row
               // Never null: the button is always there.
               ?? (Control)_rewindButton;
    }

    private enum Tab
    {
        Checkpoints,
        Replays
    }
}
