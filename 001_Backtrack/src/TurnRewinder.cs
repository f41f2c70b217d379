using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Assets;
using MegaCrit.Sts2.Core.Audio.Debug;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Multiplayer;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Multiplayer.Replay;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Audio;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Settings;
using Backtrack.Gui;

namespace Backtrack;

/// <summary>
/// Goes back to the start of a player turn and replays the fight from there.
///
/// <para>The fight's room is loaded again from the save the game wrote when entering it,
/// and the recorded events are fed back up to the chosen point. In co-op the host does
/// this for everyone.</para>
/// </summary>
internal static class TurnRewinder
{
	/// <summary>Having given up replaying to the turn itself, how long to keep going back through earlier ones.</summary>
	const double FallbackBudgetSeconds = 60;

	/// <summary>How much faster the game runs while the fight is being replayed.</summary>
	private static double ReplayTimeScale => 8;

	/// <summary>Whether an undo can be started, and if not, the sentence to say why.</summary>
	public static bool Available(out string why)
	{
		why = "";
		if (TurnHistory.Current == null)
		{
			why = "This fight can't be undone.";
			return false;
		}
		// Only a host has co-op conditions to meet. Any other game type goes on when a fight is
		// recorded.
		if (RunManager.Instance.NetService.Type == NetGameType.Host
			&& !Coop.CanUndoInPlace(out why, TurnHistory.Current.EventChoices != null))
		{
			return false;
		}
		return true;
	}

	/// <summary>The turn Undo would go back to, or null.</summary>
	public static TurnMark? Target(out string why)
	{
		if (!Available(out why)) return null;
		var turn = TurnHistory.Current!.UndoTarget;
		if (turn == null)
		{
			why = "Nothing to undo yet.";
			return null;
		}
		return turn;
	}

	/// <summary>The point Undo Move would go back to - the last move.</summary>
	public static TurnMark? MoveTarget(out string why)
	{
		if (!Available(out why)) return null;
		var fight = TurnHistory.Current!;
		var turn = fight.MoveUndoTarget(fight.Replay!.events.Count);
		if (turn == null)
		{
			why = "Nothing to undo yet.";
			return null;
		}
		return turn;
	}

	/// <summary>The point Redo would go to, the move it brings back, and what stops it.</summary>
	public static TurnMark? RedoTarget(out string move, out string why)
	{
		move = "";
		if (!Available(out why)) return null;
		var fight = TurnHistory.Current!;
		var ahead = fight.Replay!.events.Count;
		// The redo point is the first one past the events recorded so far.
		var turn = fight.Redo?.After(ahead);
		if (turn == null) { why = "Nothing to redo."; return null; }
		move = fight.Redo!.MoveAt(ahead) ?? "the next move";
		return turn;
	}

	/// <summary>Starts an undo, put back to <paramref name="turn"/>.</summary>
	public static void Begin(TurnMark turn)
	{
		if (Rewinder.Busy) return;
		var fight = TurnHistory.Current;
		// The turn must belong to this fight and have been recorded in full.
		if (fight == null || !fight.Turns.Contains(turn) || !turn.IsClosed || !Available(out _)) return;
		Start(fight, turn, Undo(fight, "Going back to " + turn.Label, "Back to " + turn.Label + "…",
			where: null, banner: true));
	}

	/// <summary>Starts an undo one move back.</summary>
	public static void BeginMove()
	{
		if (Rewinder.Busy) return;
		var fight = TurnHistory.Current;
		if (fight == null) return;
		if (MoveTarget(out _) is not { } point) return;

		var move = point.Move ?? "the last move";
		var going = "Undoing " + move;
		// Only a turn recorded in full has a banner to put back.
		var banner = fight.Turns.Any(t => t.IsClosed && t.Boundary == point.Boundary);
		Start(fight, point, Undo(fight, going, "Undoing " + move + "…", point.Label + ", before " + move, banner));
	}

	/// <summary>Starts a redo: the last undone move, played again.</summary>
	public static void BeginRedo()
	{
		if (Rewinder.Busy) return;
		var fight = TurnHistory.Current;
		if (fight?.Redo == null || RedoTarget(out var move, out _) is not { } point) return;

		var going = "Redoing " + move;
		var future = fight.Redo!;
		// A banner follows a turn that was recorded in full.
		var banner = future.Turns.Any(t => t.IsClosed && t.Boundary == point.Boundary);
		Start(fight, point, new Landing
		{
			Going = going,
			Curtain = "Redoing " + move + "…",
			Where = point.Label + ", after " + move,
			Source = future.Replay!,
			Fallbacks = future.Turns,
			Banner = banner,
			AtPoint = (live, at) => TurnHistory.Restore(fight, live, at, future.Turns, future.Points),
		});
	}

	/// <summary>
	/// The landing for an undo of <paramref name="fight"/>: what is undone is kept for a redo,
	/// and the history is restored to the point reached.
	/// </summary>
	private static Landing Undo(
		FightRecord fight, string going, string curtain, string? where, bool banner)
	{
		// These run while the landing is built, which happens before Start sets Busy.
		TurnHistory.Watch();
		TurnHistory.KeepForRedo(fight);

		// The turns and points are copied into new lists now, so changes to the history during the
		// rewind do not alter the fallbacks or what Restore receives.
		var turns = fight.Turns.ToList();
		var points = fight.Points.ToList();
		return new Landing
		{
			Going = going,
			Curtain = curtain,
			Where = where,
			Source = fight.Replay!,
			Fallbacks = turns,
			Banner = banner,
			AtPoint = (live, at) => TurnHistory.Restore(fight, live, at, turns, points),
		};
	}

	/// <summary>
	/// Starts a rewind of <paramref name="fight"/> to <paramref name="point"/> only when none
	/// is running. Returns whether it was started.
	/// </summary>
	internal static bool BeginResume(FightRecord fight, TurnMark point, Landing landing)
	{
		if (Rewinder.Busy) return false;
		Start(fight, point, landing);
		return true;
	}

	private static void Start(FightRecord fight, TurnMark point, Landing landing)
	{
		// Busy is set before the task starts, so a second request arriving meanwhile returns
		// early.
		Rewinder.Busy = true;
		TaskHelper.RunSafely(Run(fight, point, landing));
	}

	private static async Task Run(FightRecord fight, TurnMark point, Landing landing)
	{
		try
		{
			await Rewind(fight, point, landing);
		}
		finally
		{
			// The history resumes and Busy clears even when Rewind throws.
			TurnHistory.Suspended = false;
			Rewinder.Busy = false;
		}
	}

	/// <summary>
	/// Moves the fight <paramref name="fight"/> back to the start of <paramref name="turn"/>.
	/// Whether the history is then cut back to that point, and named for it, is the landing's
	/// decision: an undo does, and a move redone does not.
	/// </summary>
	private static async Task Rewind(FightRecord fight, TurnMark turn, Landing landing)
	{
		var game = NGame.Instance;
		var runs = RunManager.Instance;
		var net = runs.NetService;
		var coop = net.Type == NetGameType.Host;
		// A landing with GaveUp set is already a last attempt. If reading fails it gives up and
		// shows a notice instead of an error box.
		var desperate = landing.GaveUp != null;
		// Run time never goes backwards: it is the larger of the live run time and the landing's.
		var runTime = Math.Max(runs.RunTime, landing.RunTime);
		var going = landing.Going;

		// The recording cut down to a point, starting from the fight's room save where one was kept.
		CombatReplay ReplayTo(TurnMark point)
		{
			var copy = Truncated(landing.Source, point, runTime);
			if (fight.RoomHash != null)
			{
				var room = CheckpointStore.ReadSave(fight.StartTime, fight.RoomHash);
				if (room != null)
				{
					room.RunTime = runTime;
					copy.serializableRun = room;
				}
			}
			return copy;
		}

		CombatReplay replay;
		RunIndex? run;
		try
		{
			// Everything needed to play back is read and copied before anything is changed.
			replay = ReplayTo(turn);
			// Both reads happen before anything is changed, so a failure here leaves the fight as
			// it was.
			run = CheckpointStore.LoadRun(fight.StartTime);
		}
		catch (Exception e)
		{
			Log.Error($"[Backtrack] Can't replay to {turn.Label} (event {turn.Boundary}): {e}");
			if (desperate)
			{
				landing.GaveUp!.Invoke();
				Curtain.HideNow();
				Notice.Show(going + " didn't work, so it starts over.\n" + Rewinder.Sentence(e.Message), 10);
				return;
			}
			Rewinder.ShowError(going + " didn't work, so nothing was changed.\n\n" + Rewinder.Sentence(e.Message));
			return;
		}

		Log.Info(
			$"[Backtrack] {going} ({turn.Label}, player turn {turn.Ordinal}) of {fight.Encounter}{(coop ? " for everyone" : "")}: replaying {turn.Boundary} of {landing.Source.events.Count} recorded events");

		var started = DateTime.UtcNow;
		// Whether the point lies past what the fight has recorded so far.
		var ahead = turn.Boundary > fight.Replay!.events.Count;
		if (desperate) Curtain.Show(landing.Curtain);
		else Curtain.Rewind(landing.Curtain,
			ahead ? RewindTape.Ahead(turn.Boundary) : RewindTape.Reel(turn.Boundary),
			ahead);

		TurnHistory.Suspended = true;
		Exception? failure = null;
		try
		{
			CombatManager.Instance.Pause();

			// What the restored state is meant to be, and so what the landing is checked against.
			string? landed = null;
			var reached = turn;
			if (coop)
			{
				await Coop.HostUndoInPlace(replay, turn.Ordinal, turn.TurnNumber, turn.Label, turn.Fingerprint,
					() => Revive(fight, run, replay),
					() => landed = Arrived(fight, turn, coop, landing),
					landing.Where, fight.EventChoices, !landing.Banner,
					desperate ? null : turn.Boundary, ahead);
			}
			else
			{
				await game.Transition.FadeOut(0.05f, "res://materials/transitions/fade_transition_mat.tres");
				TurnRewinder.StopAudio();
				// The turn itself first, then earlier closed turns, latest first.
				var attempts = landing.Fallbacks.Where(t => t.IsClosed && t.Boundary < turn.Boundary)
					.OrderByDescending(t => t.Boundary).Prepend(turn).ToList();
				for (var i = 0; i < attempts.Count; i++)
				{
					var attempt = attempts[i];
					// Nothing may still be running from the fight being left behind.
					runs.CleanUp(true);
					game.RootSceneContainer.SetCurrentScene(new Control { Name = "BacktrackRewinding" });
					await DrainOldFight();
					await Rewinder.PendingSave();
					// Revive runs only before the first attempt. Later attempts reuse the room
					// save it put in place.
					if (i == 0) Revive(fight, run, replay);

					try
					{
						// Building a fallback's replay can throw. That happens inside this try, so
						// it counts as that attempt failing.
						var attemptReplay = i == 0 ? replay : ReplayTo(attempt);
						// The save the game itself wrote when it entered this fight, so the replay
						// starts from the same place as the original.
						var save = attemptReplay.serializableRun;
						var state = RunState.FromSerializable(save);
						await runs.SetUpSavedSingleplayer(state, save);

						game.ReactionContainer.InitializeNetworking(new NetSingleplayerGameService());
						// The mode is disposed on leaving this block, after Arrived. So the
						// landing and fingerprint are taken while replay mode is still in place.
						using var mode = await LoadAndReplay(state, attemptReplay, attempt.Ordinal, attempt.Label, null, fight.EventChoices);
						landed = Arrived(fight, attempt, coop, landing);
						reached = attempt;
						break;
					}
					catch (Exception ex) when (ex is not EventFights.ChoiceException
						&& i + 1 < attempts.Count
						&& (DateTime.UtcNow - started).TotalSeconds < FallbackBudgetSeconds)
					{
						Log.Error($"[Backtrack] Replaying to {attempt.Label} (event {attempt.Boundary}) failed, trying {attempts[i + 1].Label}: {ex}");
						// Only the first failure is kept. It is the one reported, even when a
						// later turn is reached.
						failure ??= ex;
						Curtain.Show("Back to " + attempts[i + 1].Label + "…");
					}
				}
			}

			await Landed(reached.Label, reached.TurnNumber, reached.Fingerprint, landed, started,
				banner: landing.Banner || !ReferenceEquals(reached, turn));

			if (failure != null)
			{
				SaveForDiagnosis(landing.Source);
				Notice.Show($"{going} didn't work, so this is the start of {reached.Label} instead.\n" +
					Rewinder.Sentence(failure.Message), 10);
			}
		}
		catch (Exception failed)
		{
			// The run can't be carried on from here, so it goes to the main menu, from where
			// it is loaded again.
			Log.Error($"[Backtrack] {going} failed: {failed}");
			SaveForDiagnosis(landing.Source);
			landing.GaveUp?.Invoke();
			TurnHistory.Suspended = false;
			Curtain.HideNow();
			// A co-op host drops the connection before going to the main menu.
			if (coop && net.IsConnected)
			{
				net.Disconnect(GameCompat.Error("Quit"), false);
			}
			var why = Rewinder.Sentence((failure ?? failed).Message);
			var outcome = fight.EventChoices != null
				? "goes back to the start of the event before this fight"
				: "restarts this fight from the beginning";
			var lead = coop
				? $"{going} didn't work. Loading the co-op run from Multiplayer {outcome}.\n\n{why}"
				: $"{going} didn't work. Continue {outcome}.\n\n{why}";
			await Rewinder.RecoverToMainMenu(lead);
		}
	}

	/// <summary>
	/// Puts the fight's start-of-room save back in place - and, where the game kept one,
	/// the run's history - before anything reloads from disk.
	/// </summary>
	private static void Revive(FightRecord fight, RunIndex? run, CombatReplay replay)
	{
		// A run history is revived only where the game kept one. Without checkpoints that case
		// throws.
		if (GameSaves.HistoryExists(fight.StartTime))
			Rewinder.ReviveRunHistory(GameSaves.Store, SaveManager.Instance.CurrentProfileId,
				run ?? throw new InvalidOperationException("the run has no checkpoints"));

		CheckpointStore.RewindHeadTo(fight.StartTime, replay.serializableRun);
	}

	/// <summary>
	/// Hands the replayed fight's recording to the landing and returns the fingerprint of
	/// the state reached.
	/// </summary>
	private static string? Arrived(FightRecord fight, TurnMark turn, bool coop, Landing landing)
	{
		var live = TurnHistory.LiveReplay()
			?? throw new InvalidOperationException("the game stopped recording the fight");
		// A count that differs is only logged, and the landing goes ahead.
		if (live.events.Count != turn.Boundary)
			Log.Warn(
				$"[Backtrack] The replayed fight recorded {live.events.Count} events, expected {turn.Boundary}");

		// What the history becomes depends on what the move did - an undo cuts it back to
		// the point, a redo does not - so the landing decides.
		landing.AtPoint(live, turn);
		RewindTape.Rewound(turn.Boundary);

		// Later rewinds read the room save from the slot the replayed fight now uses.
		fight.RoomHash = CheckpointStore.SlotHash(coop);
		// Recording resumes before the fingerprint is taken.
		TurnHistory.Suspended = false;
		return TurnHistory.Fingerprint();
	}

	/// <summary>
	/// Loads the run the way the game loads a saved one, enters the fight's room and feeds
	/// the recorded events until the player turn at <paramref name="ordinal"/> has begun.
	/// </summary>
	/// <returns>
	/// The replay mode, which the caller disposes once the run is up: while it is in place the
	/// game runs fast and silent, and its networking goes through the replay's proxy.
	/// </returns>
	internal static async Task<IDisposable> LoadAndReplay(
		RunState state, CombatReplay replay, int ordinal, string label,
		INetGameService? coop, IReadOnlyList<string>? eventChoices)
	{
		var game = NGame.Instance;
		var runs = RunManager.Instance;
		var save = replay.serializableRun;

		EventFights.EndLeftoverEvents();

		await PreloadManager.LoadRunAssets(state.Players.Select(p => p.Character));
		await PreloadManager.LoadActAssets(state.Act);

		runs.Launch();
		// Buffering stays on until the replay mode is disposed.
		coop?.SetBufferMessages(true);

		game.RootSceneContainer.SetCurrentScene(NRun.Create(state));
		await runs.GenerateMap();
		if (runs.MapDrawingsToLoad != null)
		{
			NRun.Instance?.GlobalUi.MapScreen.Drawings.LoadDrawings(runs.MapDrawingsToLoad);
			runs.MapDrawingsToLoad = null;
		}

		// Ids are moved on to where the recording left them, so replayed actions, hooks, choices
		// and rewards get the ids they were recorded with.
		runs.ActionQueueSet.FastForwardNextActionId(replay.nextActionId);
		runs.ActionQueueSynchronizer.FastForwardHookId(replay.nextHookId);
		runs.PlayerChoiceSynchronizer.FastForwardChoiceIds(replay.choiceIds);
		runs.RewardsSetSynchronizer.FastForwardRewardIds(replay.rewardIds);

		// Player turns are counted as they begin; the replay stops once the turn at
		// `ordinal` has begun.
		int playerTurns = 0;
		Action<CombatState> count = combat =>
		{
			if (combat.CurrentSide == CombatSide.Player) playerTurns++;
		};
		CombatManager.Instance.TurnStarted += count;
		var mode = new ReplayMode(runs, coop);
		var rush = Curtain.Rush();
		try
		{
			Log.Debug($"[Backtrack] Replay to {label}: entering the fight's room");
			// A null in a using statement is allowed and disposes nothing, so outside events this
			// adds no scope.
			using (eventChoices != null ? EventFights.NotInstant() : null)
			{
				await runs.LoadIntoLatestMapCoord(AbstractRoom.FromSerializable(save.PreFinishedRoom, state));

				// A fight that an event started is reached by picking the event's options again.
				if (eventChoices != null)
				{
					Log.Debug($"[Backtrack] Replay to {label}: picking the event's options again ({string.Join(", ", eventChoices)})");
					await EventFights.ChooseAgain(eventChoices);
				}
			}

			Log.Debug($"[Backtrack] Replay to {label}: feeding {replay.events.Count} events");
			await ReplayFeeder.Feed(replay, state, () => playerTurns);
			Log.Debug($"[Backtrack] Replay to {label}: all fed, waiting for player turn {ordinal} (at {playerTurns})");
			// Waiting ends when the count has passed the target, or reached it with a player turn
			// showing. If the count reaches ordinal + 1, the replay overran, and the check below
			// throws.
			await ReplayFeeder.WaitUntil(() => playerTurns > ordinal || (playerTurns == ordinal && ReplayFeeder.AtPlayerTurn()),
				$"the start of {label}",
				() => playerTurns < ordinal && ReplayFeeder.AtPlayerTurn());
			if (playerTurns != ordinal)
				throw new InvalidOperationException($"the replay went past {label}");

			var tree = (SceneTree)Engine.GetMainLoop();
			// Godot's tick clock is not scaled by Engine.TimeScale, so this runs frames for 300 ms
			// of real time while replay mode is still in place.
			var until = Godot.Time.GetTicksMsec() + 300;
			while (Godot.Time.GetTicksMsec() < until)
				await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);

			return mode;
		}
		catch
		{
			// On success the caller owns the mode. On failure it is disposed here before
			// rethrowing.
			mode.Dispose();
			throw;
		}
		finally
		{
			rush.Dispose();
			// The turn counter is unhooked on every path.
			CombatManager.Instance.TurnStarted -= count;
		}
	}

	/// <summary>Puts the turn banner back and reports how the landing turned out.</summary>
	internal static async Task Landed(
		string label, int turnNumber, string? expected, string? landed, DateTime started,
		bool banner = true)
	{
		ReplaceBanners(turnNumber, banner);
		// A mismatch means the restored fight is not quite the one originally played.
		if (expected != null && landed != expected)
		{
			Log.Warn($"[Backtrack] {label} replayed to a different state than it started with (fingerprint {landed}, expected {expected})");
			Notice.Show($"Back at {label}, but the fight may not be exactly as it was.", 6);
		}
		Log.Info(
			$"[Backtrack] Back at {label} in {(DateTime.UtcNow - started).TotalSeconds:0.0}s (state {landed}{(expected == landed ? ", as recorded" : "")})");

		await NGame.Instance.Transition.FadeIn(0.8f, "res://materials/transitions/fade_transition_mat.tres");
		await Curtain.Hide();
	}

	internal static void StopAudio()
	{
		NRunMusicController.Instance?.StopMusic();
		NDebugAudioManager.Instance?.StopAll();
		NAudioManager.Instance?.StopMusic();
	}

	/// <summary>
	/// Lets whatever the fight being replaced still has running play out, then clears the
	/// combat's turn-ending flags.
	/// </summary>
	internal static async Task DrainOldFight()
	{
		EventFights.EndLeftoverEvents();
		CombatManager.Instance.Unpause();
		var tree = (SceneTree)Engine.GetMainLoop();
		var timeScale = Engine.TimeScale;
		Engine.TimeScale = 50;
		try
		{
			// At least a few frames, and for at least a moment of wall-clock time.
			var until = DateTime.UtcNow.AddSeconds(0.15);
			// At least three frames, and at least 0.15 s of real time, at 50× speed. The old time
			// scale comes back even if a frame wait throws.
			for (var frames = 0; frames < 3 || DateTime.UtcNow < until; frames++)
				await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		}
		finally
		{
			Engine.TimeScale = timeScale;
		}
		await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		// These flags are set by reflection. If a property or setter is not found, nothing happens
		// and no error is raised.
		foreach (var name in new[] { "EndingPlayerTurnPhaseOne", "EndingPlayerTurnPhaseTwo" })
			AccessTools.Property(typeof(CombatManager), name)?.SetMethod?.Invoke(CombatManager.Instance, new object[] { false });
	}

	/// <summary>
	/// A copy of <paramref name="source"/> holding only the events that lead to
	/// <paramref name="point"/>, starting from a copy of its starting state.
	/// </summary>
	private static CombatReplay Truncated(CombatReplay source, TurnMark point, long runTime)
	{
		var events = point.FeedTo ?? point.Boundary;
		var skip = point.Skip?.ToHashSet() ?? new HashSet<int>();
		// The recording is fed up to FeedTo where set, otherwise up to Boundary, leaving out the
		// indices in Skip, and what is left must be exactly Boundary events. For example, FeedTo
		// 12 with Skip {3, 7} keeps 10 events, so Boundary must be 10. Skip indices must lie in
		// [0, FeedTo).
		if (events < 0 || events > source.events.Count || skip.Any(i => i < 0 || i >= events)
			|| events - skip.Count != point.Boundary)
			throw new InvalidOperationException($"the fight's recording has {source.events.Count} events, not {events}");

		// A JSON round trip copies the starting state, so setting RunTime below does not touch the
		// source recording.
		var copied = JsonSerializationUtility.FromJson<SerializableRun>(JsonSerializationUtility.ToJson(source.serializableRun));
		if (copied is not { Success: true, SaveData: { } start })
			throw new InvalidOperationException("the fight's starting state couldn't be copied");
		start.RunTime = runTime;

		var writer = new PacketWriter();
		// The kept events are written in the packet format and read back, so the copy's list is
		// built from those bytes and not from the source's list.
		writer.WriteList(source.events.Take(events).Where((_, i) => !skip.Contains(i)).ToList(), 32);
		var reader = new PacketReader();
		reader.Reset(writer.Buffer.AsSpan(0, writer.BytePosition).ToArray());
		return new CombatReplay
		{
			version = source.version,
			gitCommit = source.gitCommit,
			modelIdHash = source.modelIdHash,
			choiceIds = source.choiceIds.ToList(),
			rewardIds = source.rewardIds.ToList(),
			nextActionId = source.nextActionId,
			nextChecksumId = source.nextChecksumId,
			nextHookId = source.nextHookId,
			serializableRun = start,
			events = reader.ReadList<CombatReplayEvent>(32),
		};
	}

	/// <summary>Takes away the turn banners on screen and, if asked, shows the one for <paramref name="turnNumber"/>.</summary>
	internal static void ReplaceBanners(int turnNumber, bool banner = true)
	{
		var room = NCombatRoom.Instance;
		if (room == null) return;
		foreach (var old in room.GetChildren()
			.Where(n => n is NPlayerTurnBanner || n is NEnemyTurnBanner || n is NCombatStartBanner))
		{
			// Removing a banner first takes it out of the room's children at once. QueueFree alone
			// frees it only later.
			room.RemoveChild(old);
			old.QueueFree();
		}
		if (banner)
		{
			// Turn 1 and below get the combat-start banner rather than a numbered one.
			Node next = turnNumber <= 1 ? NCombatStartBanner.Create() : NPlayerTurnBanner.Create(turnNumber);
			GodotTreeExtensions.AddChildSafely(room, next);
		}
	}

	/// <summary>Writes the fight's recording to the data folder so a failed undo can be looked into.</summary>
	private static void SaveForDiagnosis(CombatReplay replay)
	{
		try
		{
			var writer = new PacketWriter();
			writer.Write(replay);
			var path = Path.Combine(BacktrackConfig.DataDir, "failed-undo.mcr");
			File.WriteAllBytes(path, writer.Buffer.AsSpan(0, writer.BytePosition).ToArray());
			Log.Info("[Backtrack] Saved the fight's recording to " + path);
		}
		catch (Exception e)
		{
			Log.Warn("[Backtrack] Could not save the fight's recording: " + e.Message);
		}
	}

	/// <summary>Where a rewind goes, what it says on the way, and what it does once there.</summary>
	internal sealed class Landing
	{
		public required string Going { get; init; }
		public required string Curtain { get; init; }
		public string? Where { get; init; }
		public required CombatReplay Source { get; init; }
		public required IReadOnlyList<TurnMark> Fallbacks { get; init; }
		public long RunTime { get; init; }
		public required Action<CombatReplay, TurnMark> AtPoint { get; init; }
		public Action? GaveUp { get; init; }
		public bool Banner { get; init; } = true;
	}

	/// <summary>
	/// Runs the game fast and silent while a fight is replayed, with its networking going
	/// through the replay's proxy; disposing puts everything back.
	/// </summary>
	private sealed class ReplayMode : IDisposable
	{
		private readonly RunManager _runs;
		private readonly INetGameService _live;
		private readonly INetGameService? _coop;
		private readonly FastModeType _speed;
		private readonly double _timeScale;
		private readonly bool _muted;
		private readonly bool _checksums;
		private readonly bool _combatSyncOff;
		private bool _disposed;

		public ReplayMode(RunManager runs, INetGameService? coop)
		{
			_runs = runs;
			_coop = coop;
			_live = runs.NetService;
			_speed = SaveManager.Instance.PrefsSave.FastMode;
			_timeScale = Engine.TimeScale;
			_muted = AudioServer.IsBusMute(0);
			_checksums = runs.ChecksumTracker.IsEnabled;
			_combatSyncOff = runs.CombatStateSynchronizer.IsDisabled;

			// Parse throws if the game has no member by that name, and the constructor then fails
			// before changing anything.
			var instant = Enum.Parse<FastModeType>("Instant");
			Use(ReplayNetProxy.Wrap(_live));
			runs.ChecksumTracker.IsEnabled = false;
			runs.CombatStateSynchronizer.IsDisabled = true;
			SaveManager.Instance.PrefsSave.FastMode = instant;
			Engine.TimeScale = ReplayTimeScale;
			NAudioManager.Instance?.SetMasterVol(0.0f);
			AudioServer.SetBusMute(0, true);
		}

		public void Dispose()
		{
			// Repeated disposal does nothing.
			if (_disposed) return;
			_disposed = true;
			Engine.TimeScale = _timeScale;
			SaveManager.Instance.PrefsSave.FastMode = _speed;
			Use(_live);
			_runs.ChecksumTracker.IsEnabled = _checksums;
			_runs.CombatStateSynchronizer.IsDisabled = _combatSyncOff;
			NDebugAudioManager.Instance?.StopAll();
			AudioServer.SetBusMute(0, _muted);
			NAudioManager.Instance?.SetMasterVol(SaveManager.Instance.SettingsSave.VolumeMaster);
			_coop?.SetBufferMessages(false);
		}

		private void Use(INetGameService net)
		{
			// All three holders get the same service, so the run and both synchronizers send
			// through one path.
			AccessTools.Property(typeof(RunManager), "NetService").SetValue(_runs, net);
			AccessTools.Field(typeof(ActionQueueSynchronizer), "_netService").SetValue(_runs.ActionQueueSynchronizer, net);
			AccessTools.Field(typeof(PlayerChoiceSynchronizer), "_netService").SetValue(_runs.PlayerChoiceSynchronizer, net);
		}
	}
}
