namespace Backtrack;

using System.Reflection;
using Backtrack.Gui;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Assets;
using MegaCrit.Sts2.Core.Audio.Debug;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Multiplayer.Replay;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Audio;
using MegaCrit.Sts2.Core.Nodes.Rewards;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Validation;
using MegaCrit.Sts2.Core.Settings;

/// <summary>
/// Watching a fight again. The fight is played back action for action from its
/// own recording: the run is loaded again and the recording is fed move by move
/// through the game's synchronizers, which rebuild the fight as it went, with
/// the same hands, targets and messages, except that they never disagree with
/// what the recording says happened (the game's <c>ReplayMode</c>). The rest of the editing pieces
/// walk the recording in memory instead; carrying those steps out as real
/// actions is left to this. Speed, skipping turns and the side you watch are
/// the viewer's; the recording just has to be one that actually saw the fight
/// through, a player's.
/// </summary>
internal sealed class ReplayViewer
{
  /// <summary>The phases of the replay.</summary>
  internal enum Phase
  {
    /// <summary>Loading the recording, before the first action.</summary>
    Loading,

    /// <summary>Playing; the only phase that can be paused or skipped.</summary>
    Playing,

    /// <summary>The fight is over; it can be watched again or left.</summary>
    Ended,

    /// <summary>Tearing everything down; nothing can be asked any more.</summary>
    Leaving
  }

  private const double TurnStartBeat = 0.9;
  private const double ActionBeat = 0.5;
  private const double WatchStepTimeoutSeconds = 180;
  private static readonly double[] Speeds = [1.0, 2.0, 4.0];

  private readonly byte[] _recording;
  private readonly Font _font;
  private readonly Dictionary<int, TurnMark> _turnStarts = [];
  private readonly List<TurnMark> _points = [];
  private ReplaySandbox? _sandbox;
  private ReplayControls? _controls;
  private FastForward? _fast;
  private bool _fadedOut;
  private bool _exitRequested;
  private int _generation;
  private int _speedIndex;
  private int _actionsThisTurn;
  private bool _combatEnded;
  private bool _won;
  private bool _fedAll;

  /// <summary>Where this fight's run can be rewound to again.</summary>
  private RunIndex? _checkpoints;

  /// <summary>The checkpoint the fight started from.</summary>
  private CheckpointInfo? _fightStart;

  private ReplayViewer(ReplayRun run, FightReplayInfo fight, byte[] recording, Font font)
  {
    Run = run;
    Fight = fight;
    _recording = recording;
    _font = font;
    Seat = fight.LocalNetId;
  }

  /// <summary>The viewer of the replay in progress, if there is one.</summary>
  public static ReplayViewer? Current { get; private set; }

  /// <summary>Whether a replay is being watched right now.</summary>
  public static bool Active => Current != null;

  public ReplayRun Run { get; }
  public FightReplayInfo Fight { get; }

  /// <summary>Whose seat is being watched.</summary>
  public ulong Seat { get; private set; }

  public Phase State { get; private set; }

  /// <summary>The turn being played (1 is the first player turn).</summary>
  public int Turn { get; private set; }

  /// <summary>The fight's own turn number for it.</summary>
  public int TurnNumber { get; private set; }
  /// <summary>
  /// Playback can run past the recorded turn count, and the total then follows Turn.
  /// </summary>
  public int TotalTurns => Math.Max(Fight.Turns, Turn);

  /// <summary>When set, the replay is playing on to that turn at high speed.</summary>
  public int? Target { get; private set; }
  public bool Paused { get; private set; }
  public double Speed => Speeds[_speedIndex];

  /// <summary>Whether skipping to the next turn still means something.</summary>
  public bool CanSkipAhead => State == Phase.Playing && !_fedAll && (Target ?? Turn) < Fight.Turns;

  /// <summary>The ending's caption.</summary>
  public string EndTitle { get; private set; } = "";
  /// <summary>Why the replay ended there.</summary>
  public string EndDetail { get; private set; } = "";
  /// <summary>Why <see cref="PlayOn"/> isn't available, in one clause.</summary>
  public string PlayOnWhy { get; private set; } = "";

  /// <summary>The turn that <see cref="PlayOn"/> would resume at, or null.</summary>
  public int? PlayOnTurn =>
    _fightStart != null && State is Phase.Playing or Phase.Ended && Target == null && Turn > 0 && _turnStarts.ContainsKey(Turn) ? Turn : null;

  /// <summary>The fight's own turn number for a turn of the replay.</summary>
  public int TurnNumberOf(int turn) => _turnStarts.TryGetValue(turn, out var t) ? t.TurnNumber : turn;

  /// <summary>
  /// Starts watching a recorded fight. Does nothing when a run is in play or a
  /// rewind or another replay is in flight; says why when the recording can't
  /// be played back.
  /// </summary>
  public static void Watch(ReplayRun run, FightReplayInfo fight, Font font)
  {
    if (Active || Rewinder.Busy || RunManager.Instance.IsInProgress)
      return;

    if (!ReplayStore.CanPlay(fight, out var why))
    {
      Rewinder.ShowError("This fight can't be watched: it was " + why + ".");
      return;
    }

    byte[] bytes;
    try
    {
      bytes = ReplayStore.ReadBytes(run, fight);
      // The result is dropped: this is a parse check, so an unreadable recording is reported here,
      // before anything fades out or gets torn down.
      ReplayStore.Read(bytes);
    }
    catch (Exception e)
    {
      Log.Error($"[Backtrack] The recording of floor {fight.Floor} ({fight.File}) is unreadable: {e}");
      Rewinder.ShowError("This fight's recording couldn't be read.\n\n" + Rewinder.Sentence(e.Message));
      return;
    }

    var viewer = new ReplayViewer(run, fight, bytes, font);
    // Sets PlayOnWhy before the controls first show it.
    viewer.FindFightStart();
    Current = viewer;
    TaskHelper.RunSafely(viewer.Begin());
  }

  private async Task Begin()
  {
    Log.Info($"[Backtrack] Watching the fight on floor {Fight.Floor} "
      + $"of run {Run.StartTime}: {Fight.Encounter}, {Fight.OutcomeLabel}, {Fight.Events} events");
    try
    {
      Curtain.Show("Loading the replay…");
      await NGame.Instance!.Transition.FadeOut();
      _fadedOut = true;
      TurnRewinder.StopAudio();

      // The progress is swapped before any run is loaded.
      _sandbox = new ReplaySandbox();
      // Subscribed once per viewer, not per playthrough; unsubscribed only in Leave.
      CombatManager.Instance.TurnStarted += OnTurnStarted;
      CombatManager.Instance.CombatWon += OnCombatWon;
      CombatManager.Instance.CombatEnded += OnCombatEnded;
      _controls = ReplayControls.Create(this, _font);
    }
    catch (Exception e)
    {
      Log.Error($"[Backtrack] Could not start the replay: {e}");
      await Leave("The replay couldn't be started.\n\n" + Rewinder.Sentence(e.Message));
      return;
    }

    // Each playthrough keeps the generation it started with. Leave and StartOver raise the
    // counter, so an older playthrough throws OperationCanceledException at its next ThrowIfStale,
    // and Play's catch filter swallows it there.
    var generation = ++_generation;
    await Play(generation, 1);
  }

  /// <summary>Leaves the replay; while it is loading, as soon as the loading is done (a no-op while it is already leaving).</summary>
  public void Exit()
  {
    // Leaving mid-load would tear the run down under the loader, so the request is only noted;
    // Play checks it right after switching to Playing.
    if (State == Phase.Loading)
    {
      _exitRequested = true;
      return;
    }
    TaskHelper.RunSafely(Leave());
  }

  /// <summary>
  /// Tears the replay's run down and returns to the main menu, where the
  /// replays list is shown again (or <paramref name="error"/> is).
  /// </summary>
  private async Task Leave(string? error = null, Action? then = null)
  {
    // Leave can be reached from Exit, from errors and from PlayOn; only the first call does
    // anything.
    if (State == Phase.Leaving)
      return;
    State = Phase.Leaving;
    // Raising the generation makes any running playthrough quit at its next check instead of
    // feeding into the run being torn down.
    _generation++;

    var game = NGame.Instance!;
    Log.Info("[Backtrack] Leaving the replay");
    try
    {
      Curtain.Show("");
      _controls?.QueueFree();
      _controls = null;
      _fast?.Dispose();
      _fast = null;
      CombatManager.Instance.Pause();
      TurnRewinder.StopAudio();

      if (RunManager.Instance.IsInProgress)
      {
        RunManager.Instance.CleanUp(toMainMenu: true);
        // The old run's scene is swapped for an empty one before the leftover fight is drained.
        game.RootSceneContainer.SetCurrentScene(new Control { Name = "BacktrackReplayDone" });
      }
      await TurnRewinder.DrainOldFight();
    }
    catch (Exception e)
    {
      Log.Error($"[Backtrack] Tearing the replay down failed: {e}");
    }
    finally
    {
      CombatManager.Instance.TurnStarted -= OnTurnStarted;
      CombatManager.Instance.CombatWon -= OnCombatWon;
      CombatManager.Instance.CombatEnded -= OnCombatEnded;
      _sandbox?.Dispose();
      _sandbox = null;
      Current = null;
    }

    try
    {
      await game.ReturnToMainMenu();
    }
    catch (Exception e)
    {
      Log.Error($"[Backtrack] Returning to the main menu after the replay failed: {e}");
    }

    if (then != null)
    {
      then(); // the screen is put back in place before it is revealed again
      await Curtain.Hide();
    }
    else
    {
      await Curtain.Hide(); // so the replays list shows on the empty dark screen
      if (error != null)
        Rewinder.ShowError(error);
      else
        BacktrackScreen.OpenReplays(Run.StartTime, Fight.Seq, _font);
    }
  }

  /// <summary>
  /// One playthrough: loads the recording's run, feeds the recording up to
  /// <paramref name="startTurn"/> at high speed (absorbing nothing: these steps
  /// are the game's own), then plays at normal speed to the end (or to the next
  /// skip target). A skip, a side switch or a restart cancels the in-flight
  /// playthrough through the generation counter and starts a fresh one.
  /// </summary>
  private async Task Play(int generation, int startTurn)
  {
    var game = NGame.Instance!;
    var runs = RunManager.Instance;
    State = Phase.Loading;

    ReplayFeeder.Pacing pacing;
    try
    {
      _controls?.HideEnd();
      Curtain.Show(startTurn > 1 ? $"Turn {startTurn}…" : "Loading the replay…");

      if (runs.IsInProgress)
      {
        CombatManager.Instance.Pause();
        _fast?.Dispose();
        _fast = null;
        TurnRewinder.StopAudio();
        runs.CleanUp(toMainMenu: true);
        game.RootSceneContainer.SetCurrentScene(new Control { Name = "BacktrackReplay" });
        await TurnRewinder.DrainOldFight();
      }

      EventFights.EndLeftoverEvents();

      // Everything one playthrough gathers starts over. Turn 0 means before the first player turn;
      // OnTurnStarted makes it 1.
      Turn = 0;
      TurnNumber = 0;
      _actionsThisTurn = 0;
      _turnStarts.Clear();
      _points.Clear();
      _fedAll = _combatEnded = _won = false;
      Paused = false;
      Target = startTurn > 1 ? startTurn : null;
      EndTitle = EndDetail = "";

      var replay = ReplayStore.Read(_recording);
      var save = replay.serializableRun;
      var state = RunState.FromSerializable(save);
      // The seat the recording was made from may be missing from the loaded run; the first player
      // is watched then.
      if (state.GetPlayer(Seat) == null)
        Seat = state.Players[0].NetId;

      GameCompat.SetUpReplay(runs, state, replay, Seat);
      // The replay's run must not save, record itself again, or compare checksums or state. All
      // four switches are set before Launch.
      AccessTools.Property(typeof(RunManager), nameof(RunManager.ShouldSave)).SetValue(runs, false);
      runs.CombatReplayWriter.IsEnabled = false;
      runs.ChecksumTracker.IsEnabled = false;
      runs.CombatStateSynchronizer.IsDisabled = true;

      if (Target != null)
        _fast = new FastForward(true);
      else
        Engine.TimeScale = Speed;

      await PreloadManager.LoadRunAssets(state.Players.Select(p => p.Character));
      await PreloadManager.LoadActAssets(state.Act);
      runs.Launch();
      game.RootSceneContainer.SetCurrentScene(NRun.Create(state));
      await runs.GenerateMap();

      // The recording names hooks by their order; the run has usually created
      // shop relics or rolled other hooks along the way, so start where the
      // game's own replay started too.
      runs.ActionQueueSet.FastForwardNextActionId(replay.nextActionId);
      runs.ActionQueueSynchronizer.FastForwardHookId(replay.nextHookId);
      runs.PlayerChoiceSynchronizer.FastForwardChoiceIds(replay.choiceIds);
      runs.RewardsSetSynchronizer.FastForwardRewardIds(replay.rewardIds);

      // When the fight is recorded with whatever its event did before it, the
      // run steps over the same screens on the same records, so no screen ever
      // waits for input and the load runs flat out, choices included.
      var eventChoices = Fight.EventChoices is { Count: > 0 } list ? list : null;
      // No event choices means nothing extra. Otherwise, while watching from the start, a Fast
      // (not Instant) FastForward is held over the load only; while already skipping,
      // EventFights.NotInstant is held instead of a second FastForward. The finally releases it
      // even when the load throws.
      IDisposable? accelerate = eventChoices == null ? null : _fast == null ? new FastForward(false) : EventFights.NotInstant();
      try
      {
        await runs.LoadIntoLatestMapCoord(AbstractRoom.FromSerializable(save.PreFinishedRoom!, state));
        if (eventChoices != null)
          await EventFights.ChooseAgain(eventChoices, () => ThrowIfStale(generation));
      }
      finally
      {
        accelerate?.Dispose();
      }

      // The FastForward(false) just disposed left the time scale at 8.0, so the watcher's speed is
      // put back here.
      if (eventChoices != null && _fast == null)
        Engine.TimeScale = Speed; // the skipping ahead keeps its own pace
      // A newer playthrough may have started during the awaits above; this one then stops without
      // touching any state.
      if (generation != _generation)
        return;

      State = Phase.Playing;
      if (_exitRequested)
      {
        await Leave();
        return;
      }
      _controls?.ShowBar();

      // While skipping, the curtain stays up until Arrive.
      if (Target == null)
        await Reveal(); // watching the fight begins with its opening

      pacing = new ReplayFeeder.Pacing
      {
        Paused = () => Paused,
        ThrowIfStopped = () =>
        {
          ThrowIfStale(generation);
          // Stops feeding once the fight is over, even with recorded steps left.
          if (_combatEnded)
            throw new ReplayFeeder.FightOverException();
        },
        BeforePlayerAction = (action, index) => BeforePlayerAction(generation, action, index),
        StepTimeoutSeconds = WatchStepTimeoutSeconds
      };
      await ReplayFeeder.Feed(
        replay,
        state,
        () => Turn,
        pacing
      );

      // From here skipping ahead is refused (see CanSkipAhead).
      _fedAll = true;
      await WaitForTheEnd(generation);

      // The fight ended before the skip target was reached; Arrive lifts the curtain and restores
      // the speed.
      if (Target != null)
        await Arrive(); // skipping ahead ended with the fight
      if (_combatEnded)
        await Beat(1.2, generation); // let the celebration get going

      Finish();
    }
    catch (OperationCanceledException) when (generation != _generation)
    {
      // A skip, a side switch or a restart took over; the newer one reports.
    }
    catch (Exception e) when (generation == _generation)
    {
      Log.Error($"[Backtrack] The replay of floor {Fight.Floor} failed (turn {Turn}): {e}");
      // Nothing has been shown yet, so the replay is left rather than ended on screen.
      if (State == Phase.Loading)
      {
        await Leave("The replay couldn't be played.\n\n" + Rewinder.Sentence(e.Message));
        return;
      }
      if (Target != null || _fast != null)
        await Arrive(); // a skip waits for this step; don't leave it waiting
      Finish(e.Message);
    }
  }

  private void ThrowIfStale(int generation)
  {
    if (generation != _generation)
      throw new OperationCanceledException();
  }

  /// <summary>
  /// Asks, for each step the recording performed for a player: does this
  /// playthrough stop to watch it, or is it being skipped past? Watching a
  /// player's actions happens at normal speed throughout.
  /// </summary>
  private async Task BeforePlayerAction(int generation, GameAction action, int index)
  {
    if (_combatEnded)
      throw new ReplayFeeder.FightOverException();

    // The previous move must have finished, so the waiting state and fingerprint NoteMove takes
    // describe the settled fight.
    await ReplayFeeder.WaitUntil(
        () => !RunManager.Instance.ActionExecutor.IsRunning,
        "the last move to finish",
        pacing: new ReplayFeeder.Pacing
        {
          Paused = () => Paused,
          ThrowIfStopped = () => ThrowIfStale(generation),
          StepTimeoutSeconds = WatchStepTimeoutSeconds
        });
    NoteMove(action, index);

    if (Target is { } until)
    {
      // While skipping, moves before the target turn pass through with no beat.
      if (Turn < until)
        return;
      try
      {
        await ReplayFeeder.WaitUntil(
          ReplayFeeder.AtPlayerTurn,
          $"the start of turn {until}",
          pacing: new ReplayFeeder.Pacing { ThrowIfStopped = () => ThrowIfStale(generation) }
        );
      }
      catch (TimeoutException) { } // a player-less stretch; Arrive follows either way
      await Arrive();
    }

    // A pause before each move, longer before a turn's first.
    await Beat(_actionsThisTurn == 0 ? TurnStartBeat : ActionBeat, generation);
    _actionsThisTurn++;
  }

  /// <summary>Records a turn's first move as that turn's start, and, while the
  /// players are waiting for input, each new point of the fight that can be
  /// resumed from.</summary>
  private void NoteMove(GameAction action, int index)
  {
    // Moves before the first player turn belong to no turn and are not marked.
    if (Turn == 0)
      return;

    var move = TurnHistory.MoveName(action);
    var waiting = TurnHistory.WaitingForPlayers();

    TurnMark Mark() => new()
    {
      Ordinal = Turn,
      TurnNumber = TurnNumber,
      Boundary = index,
      Fingerprint = waiting ? TurnHistory.Fingerprint() : null,
      Move = move
    };

    // Only a turn's first move marks its start; a new playthrough clears the marks first.
    if (!_turnStarts.ContainsKey(Turn))
    {
      var first = Mark();
      TurnHistory.Describe(first);
      _turnStarts[Turn] = first;
    }

    // A resumable point is only taken while players are waiting, and never twice at the same event
    // index.
    if (waiting && (_points.LastOrDefault() is not { } last || last.Boundary != index))
    {
      var mark = Mark();
      TurnHistory.Describe(mark);
      _points.Add(mark);
    }
  }

  private async Task Beat(double seconds, int generation)
  {
    var tree = (SceneTree)Engine.GetMainLoop();
    var elapsed = 0.0;
    // The process delta is scaled by Engine.TimeScale, so a 0.9 beat lasts 0.45 real seconds at
    // 2x. Paused frames don't count, and the loop ends at once while a skip target is set.
    while (elapsed < seconds && Target == null)
    {
      ThrowIfStale(generation);
      await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
      if (!Paused)
        elapsed += tree.Root.GetProcessDeltaTime();
    }
  }

  /// <summary>After the last of the recorded steps there is nothing to feed, but the game still has calculations to run.</summary>
  private async Task WaitForTheEnd(int generation)
  {
    var tree = (SceneTree)Engine.GetMainLoop();
    var idle = 0.0;
    var waited = 0.0;
    // Wall-clock time, unlike Beat, so the 1.5 s idle and the 180 s cap are real seconds whatever
    // the speed; paused frames count for neither.
    var last = DateTime.UtcNow;
    while (!_combatEnded)
    {
      ThrowIfStale(generation);
      await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
      var now = DateTime.UtcNow;
      var delta = (now - last).TotalSeconds;
      last = now;
      if (Paused)
        continue;
      // Idle time only builds up while a player turn is showing; any other frame starts it over.
      idle = ReplayFeeder.AtPlayerTurn() ? idle + delta : 0;
      waited += delta;
      if (idle > 1.5 || waited > WatchStepTimeoutSeconds)
        break; // the remaining mid-turn interactions are the game's own
    }
  }

  /// <summary>Takes down the fade once the caught-up stretch has been revealed.</summary>
  private async Task Reveal()
  {
    if (_fadedOut)
    {
      _fadedOut = false;
      await NGame.Instance!.Transition.FadeIn();
    }
    await Curtain.Hide();
  }

  private async Task Arrive()
  {
    // _fast is disposed before the speed is set, because its Dispose leaves the time scale at 8.0.
    _fast?.Dispose();
    _fast = null;
    Target = null;
    Engine.TimeScale = Speed;
    _actionsThisTurn = 0;
    if (Turn > 0)
      TurnRewinder.ReplaceBanners(TurnNumber, true);
    await Reveal();
    _controls?.Refresh();
  }

  private void Finish(string? stuck = null)
  {
    State = Phase.Ended;
    Paused = false;
    // The game is unpaused so the ending plays on even if it was paused.
    CombatManager.Instance.Unpause();

    var outcome = Fight.Won ? "won" : "lost";
    if (stuck != null)
    {
      // Turn is still 0 when playback fails before the first player turn.
      EndTitle = $"The replay stopped on turn {Math.Max(Turn, 1)}";
      EndDetail = Rewinder.Sentence(stuck) + " The recording doesn't play back the way it was recorded from here.";
    }
    else if (!_combatEnded)
    {
      EndTitle = "End of the recording";
      EndDetail = $"The recording ends on turn {Math.Max(TurnNumber, 1)}." +
        $" The fight was {outcome} in the game, but the replay didn't get there.";
    }
    else
    {
      EndTitle = _won ? "Victory" : "Defeat";
      EndDetail = _won
        ? $"{Fight.Encounter} " + (TurnNumber == 1 ? "fell on turn 1" : $"fell in {TurnNumber} turns") + "."
        : $"Fell to {Fight.Encounter} on turn {Math.Max(TurnNumber, 1)}.";
      if (_won != Fight.Won)
        EndDetail += $" (In the game, this fight was {outcome}: the replay didn't play out exactly as it went.)";
    }
    Log.Info($"[Backtrack] Replay ended: {EndTitle}. {EndDetail}");
    _controls?.ShowEnd(EndTitle, EndDetail);
  }

  public void TogglePause()
  {
    // Not while skipping, which has to run to its target.
    if (State != Phase.Playing || Target != null)
      return;
    Paused = !Paused;
    if (Paused)
      CombatManager.Instance.Pause();
    else
      CombatManager.Instance.Unpause();
    _controls?.Refresh();
  }

  public void ChangeSpeed(int step)
  {
    // Clamped to 0..2, so 4x stays 4x on a further step up.
    _speedIndex = Math.Clamp(_speedIndex + step, 0, Speeds.Length - 1);
    if (Target == null && State is Phase.Playing or Phase.Ended)
      Engine.TimeScale = Speed; // the skipping ahead keeps its own pace
    _controls?.Refresh();
  }

  /// <summary>Cycles the speed, back down to the slowest when pressed at the top.</summary>
  public void CycleSpeed() => ChangeSpeed(_speedIndex == Speeds.Length - 1 ? -_speedIndex : 1);

  public void NextTurn()
  {
    if (!CanSkipAhead)
      return;
    if (Paused)
    {
      Paused = false;
      CombatManager.Instance.Unpause();
    }
    // Counts from the pending target, so each press adds a turn. From turn 3, two quick presses
    // aim at 5, capped at Fight.Turns.
    Target = Math.Min(Fight.Turns, (Target ?? Turn) + 1);
    // Only one FastForward at a time; later presses just move the target.
    if (_fast == null)
    {
      Curtain.Show($"Turn {Target}…");
      _fast = new FastForward();
    }
    _controls?.Refresh();
  }

  /// <summary>
  /// Plays the previous turn again from its own beginning.
  /// </summary>
  public void PreviousTurn()
  {
    if (State is not (Phase.Playing or Phase.Ended) || Target != null)
      return;
    // With moves already made this turn, or after the end, the current turn plays again; otherwise
    // the one before. Turn 4 with no moves gives 3, with two moves gives 4.
    var turn = State == Phase.Ended || _actionsThisTurn > 0 ? Turn : Turn - 1;
    StartOver(Math.Max(1, turn));
  }

  /// <summary>Plays the fight again from its own beginning.</summary>
  public void Restart() => StartOver(1);

  /// <summary>Switches whose seat is watched and plays the same turn again from there.</summary>
  public void SwitchSeat()
  {
    if (State is not (Phase.Playing or Phase.Ended) || Target != null || Run.Players is not { Count: > 1 } players)
      return;
    // A seat not among the players gives -1, and (-1 + 1) % n picks the first player.
    var i = players.FindIndex(p => p.NetId == Seat);
    Seat = players[(i + 1) % players.Count].NetId;
    StartOver(Math.Max(1, Turn));
  }

  /// <summary>Plays the fight again from <paramref name="turn"/>'s own beginning.</summary>
  private void StartOver(int turn)
  {
    if (State is not (Phase.Playing or Phase.Ended))
      return;
    Paused = false;
    var generation = ++_generation;
    TaskHelper.RunSafely(Play(generation, turn));
  }

  /// <summary>
  /// Keeps the fight as it stands at the start of the current turn and goes
  /// back into the real run from the checkpoint the fight started from, to
  /// play on from there.
  /// </summary>
  public void PlayOn()
  {
    if (PlayOnTurn is not { } turn || _checkpoints is not { } run || _fightStart is not { } start || Rewinder.Busy)
      return;

    // PlayOnTurn being set guarantees this turn has a start mark.
    var point = _turnStarts[turn];
    try
    {
      var replay = ReplayStore.Read(_recording);
      var saved = new SavedFight
      {
        StartTime = run.StartTime,
        RoomHash = start.Hash,
        Multiplayer = run.Multiplayer,
        Floor = Fight.Floor,
        Encounter = Fight.Encounter,
        Point = point,
        TurnOpen = true,
        Turns = [.. _turnStarts.Values.Where(t => t.Ordinal < turn).OrderBy(t => t.Ordinal)],
        Points = [.. _points.Where(p => p.Boundary <= point.Boundary)],
        EventChoices = Fight.EventChoices?.ToList(),
        SavedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        GameVersion = replay.version ?? ""
      };
      saved.ModelIdHash = replay.modelIdHash;
      FightKeeper.Write(saved, replay);
      Log.Info($"[Backtrack] Playing on from {point.Label} of the fight on floor {Fight.Floor} "
        + $"(run {run.StartTime}, checkpoint #{start.Seq}, {point.Boundary} events)");
    }
    catch (Exception e)
    {
      Log.Error($"[Backtrack] Could not set up playing on from turn {turn}: {e}");
      Rewinder.ShowError("Playing on from here didn't work, so nothing was changed.\n\n" + Rewinder.Sentence(e.Message));
      return;
    }
    // Rewinder.Begin runs once the main menu is back and before the curtain lifts.
    TaskHelper.RunSafely(Leave(then: () => Rewinder.Begin(run, start, resumeFight: true)));
  }

  /// <summary>
  /// Reads the run's checkpoints and picks out the one this fight began from:
  /// the one the fight's record names, or else the only checkpoint that matches
  /// the recording's start.
  /// </summary>
  private void FindFightStart()
  {
    try
    {
      var run = CheckpointStore.LoadRun(Run.StartTime);
      if (run == null || run.Checkpoints.Count == 0)
      {
        PlayOnWhy = Run.Multiplayer
          ? "only the host of this co-op run keeps its checkpoints"
          : "this run's checkpoints are gone";
        return;
      }

      // The fight's record names the checkpoint it started from; where it
      // doesn't, the only checkpoint matching the recording's start is used.
      var startHash = Fight.RoomHash;
      if (startHash == null)
      {
        var start = CheckpointInfo.Describe(ReplayStore.Read(_recording).serializableRun);
        var candidates = run.Checkpoints
          .Where(c => c.FinishedRoomType == null
            && c.ActIndex == start.ActIndex && c.Floor == start.Floor && c.PointType == start.PointType
            && c.Hp == start.Hp && c.MaxHp == start.MaxHp && c.Gold == start.Gold
            && c.DeckSize == start.DeckSize && c.RelicCount == start.RelicCount
            && c.Potions.SequenceEqual(start.Potions))
          .Select(c => c.Hash).Distinct().ToList();
        // Two or more matching checkpoints give none, so playing on is refused rather than
        // guessed.
        startHash = candidates.Count == 1 ? candidates[0] : null;
      }
      _fightStart = startHash == null
        ? null
        : run.Checkpoints.Where(c => c.Hash == startHash).MaxBy(c => c.Seq);
      _checkpoints = _fightStart == null ? null : run;
      PlayOnWhy = _fightStart == null
        ? "the checkpoint this fight started from isn't kept any more"
        : "";
    }
    catch (Exception e)
    {
      Log.Warn($"[Backtrack] Could not find where the fight on floor {Fight.Floor} started: {e.Message}");
      PlayOnWhy = "the checkpoint this fight started from couldn't be found";
    }
  }

  private void OnTurnStarted(CombatState combat)
  {
    // Enemy turns don't count toward Turn.
    if (combat.CurrentSide != CombatSide.Player || State == Phase.Leaving)
      return;
    Turn++;
    // Falls back to the replay's own count when the local player's turn number is missing.
    TurnNumber = LocalContext.GetMe(combat)?.PlayerCombatState?.TurnNumber ?? Turn;
    _actionsThisTurn = 0;
    _controls?.Refresh();
  }

  private void OnCombatWon(CombatRoom room)
  {
    _won = true;
  }

  private void OnCombatEnded(CombatRoom room)
  {
    _combatEnded = true;
  }

  /// <summary>Keeps the replay from changing the player's progress, and puts the
  /// game's speed and sound back afterwards.</summary>
  private sealed class ReplaySandbox : IDisposable
  {
    private readonly ProgressState _progress;
    private readonly object _progressFiles;
    private readonly FieldInfo _saveStoreField;
    private readonly object _realStore;
    private readonly FastModeType _fastMode;
    private readonly double _timeScale;
    private readonly bool _muted;
    private bool _disposed;

    public ReplaySandbox()
    {
      var saves = SaveManager.Instance;
      _fastMode = saves.PrefsSave.FastMode;
      _timeScale = Engine.TimeScale;
      _muted = AudioServer.IsBusMute(0);

      // Everything a finished fight changes in the player's own progress: the
      // replay runs the same code the real run does, over a throwaway copy
      // whose store is never written to.
      object progressFiles = AccessTools.Field(typeof(SaveManager), "_progressSaveManager")?.GetValue(saves)
        ?? throw new MissingMemberException("SaveManager._progressSaveManager");
      _progressFiles = progressFiles;
      _saveStoreField = AccessTools.Field(progressFiles.GetType(), "_saveStore")
        ?? throw new MissingMemberException("ProgressSaveManager._saveStore");
      _realStore = _saveStoreField.GetValue(progressFiles)!;
      var real = _realStore as ISaveStore
        ?? throw new InvalidOperationException("the progress file's store wasn't found");
      // A JSON round trip gives a separate copy of the progress, so what the replayed fight
      // changes lands on the copy.
      var copy = JsonSerializationUtility.FromJson<SerializableProgress>(
          JsonSerializationUtility.ToJson(saves.Progress.ToSerializable())) is { Success: true } r ? r.SaveData : null!;
      if (copy == null)
        throw new InvalidOperationException("the progress couldn't be copied");
      _progress = saves.Progress;
      // The file store is wrapped so nothing reaches the real progress file; Dispose puts back the
      // original.
      _saveStoreField.SetValue(progressFiles, ReadOnlySaveStore.Wrap(real));
      saves.Progress = ProgressState.FromSerializable(copy, new DeserializationContext());
    }

    public void Dispose()
    {
      // Dispose runs from Leave's finally, possibly more than once over a replay's life; only the
      // first call restores.
      if (_disposed) return;
      _disposed = true;
      var saves = SaveManager.Instance;
      saves.Progress = _progress;
      _saveStoreField.SetValue(_progressFiles, _realStore);
      saves.PrefsSave.FastMode = _fastMode;
      Engine.TimeScale = _timeScale;
      NDebugAudioManager.Instance?.StopAll();
      AudioServer.SetBusMute(0, _muted);
      NAudioManager.Instance?.SetMasterVol(saves.SettingsSave.VolumeMaster);
    }
  }

  /// <summary>
  /// Plays at high speed with the sound off while the replay skips ahead: the
  /// game's fast mode and the engine's time scale both go up until disposed.
  /// </summary>
  private sealed class FastForward : IDisposable
  {
    private readonly FastModeType _mode;
    private readonly bool _muted;

    /// <summary>
    /// Field initializers run before the constructor body, so the curtain is rushed before fast
    /// mode changes.
    /// </summary>
    private readonly IDisposable _rush = Curtain.Rush();
    private bool _disposed;

    public FastForward(bool instant = true)
    {
      _mode = SaveManager.Instance.PrefsSave.FastMode;
      _muted = AudioServer.IsBusMute(0);
      SaveManager.Instance.PrefsSave.FastMode = Enum.Parse<FastModeType>(instant ? "Instant" : "Fast");
      // Dispose puts the fast mode and the sound back but never the time scale, so every caller
      // sets Engine.TimeScale itself afterwards (Arrive, the line after the event load,
      // ReplaySandbox.Dispose).
      Engine.TimeScale = 8.0;
      NAudioManager.Instance?.SetMasterVol(0f);
      AudioServer.SetBusMute(0, true);
    }

    public void Dispose()
    {
      if (_disposed) return;
      _disposed = true;
      _rush.Dispose();
      SaveManager.Instance.PrefsSave.FastMode = _mode;
      NDebugAudioManager.Instance?.StopAll();
      AudioServer.SetBusMute(0, _muted);
      NAudioManager.Instance?.SetMasterVol(SaveManager.Instance.SettingsSave.VolumeMaster);
    }
  }
}
