using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Backtrack.Gui;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Nodes.Screens.Capstones;
using MegaCrit.Sts2.Core.Nodes.Screens.Overlays;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;

namespace Backtrack
{
    //Taking another option at an Ancient the run has passed, in place of the one that was taken.
    internal static class PickChanger
    {
        private const double OfferTimeoutSeconds = 10, StepTimeoutSeconds = 20;

        //The Ancients a singleplayer run passed, each with the options it offered and the pick that stood.
        public static List<AncientPick> Picks(RunIndex run)
        {
            var picks = new List<AncientPick>();
            //In co-op every player takes their own option, so there is none to take over.
            if (run.Multiplayer) return picks;
            // The timeline runs newest first, so the Ancients are listed oldest first.
            foreach (var taken in run.CurrentTimeline().Where(c => c?.PointType == "Ancient" && c.FinishedRoomType == "Event").Reverse())
            {
                //The checkpoint before it is the arrival at the same Ancient, with nothing taken yet.
                var arrival = run.Find(taken.Parent);
                // Only an unfinished arrival at an Ancient on the same floor is a usable start.
                if (arrival?.PointType != "Ancient" || arrival.FinishedRoomType != null || arrival.Floor != taken.Floor) continue;
                try
                {
                    if (JsonNode.Parse(CheckpointStore.ReadCheckpointJson(run, taken)) is not JsonObject save) continue;
                    if (Entry(save) is not JsonObject entry) continue;
                    // Only the first player's choices are read, since the run is singleplayer.
                    if (entry["player_stats"]?[0]?["ancient_choice"] is not JsonArray choices) continue;
                    var options = choices.OfType<JsonObject>().Select(o => (option: Describe(o["title"]), took: o["was_chosen"]?.GetValue<bool>() ?? false))
                        .Where(o => o.option != null).Select(o => (option: o.option!, took: o.took)).ToList();
                    // Exactly one option taken and at least one other, or there is nothing to
                    // switch to.
                    if (options.Count(o => o.took) == 1 && options.Count > 1)
                        picks.Add(new AncientPick
                        {
                            Ancient = EventTitle(entry["rooms"]?[0]?["model_id"]?.GetValue<string>()), Floor = taken.Floor, Arrival = arrival,
                            Taken = taken, Chosen = options.First(o => o.took).option, Others = options.Where(o => !o.took).Select(o => o.option).ToList(),
                        });
                }
                catch (Exception e) { Log.Warn($"[Backtrack] Can't read what was taken at the Ancient on floor {taken.Floor}: {e.Message}"); }
            }
            return picks;
        }

        //Why taking another option is not open just now, or null if it is.
        public static string? Unavailable(RunIndex run)
        {
            if (run.Multiplayer) return "In co-op every player takes their own option.";
            if (CombatManager.Instance.IsInProgress) return "Finish the fight first.";
            if (Rewinder.Busy || !RunManager.Instance.IsInProgress) return "Not right now.";
            return null;
        }

        public static void Begin(RunIndex run, AncientPick pick, Option option)
        {
            if (Rewinder.Busy) return;
            // Set before the task starts and cleared only when it ends, so a second Begin in the
            // meantime does nothing.
            Rewinder.Busy = true;
            TaskHelper.RunSafely(Run(run, pick, option));
        }

        private static async Task Run(RunIndex run, AncientPick pick, Option option)
        {
            try { await Change(run, pick, option); }
            finally { Rewinder.Busy = false; }
        }

        private static async Task Change(RunIndex run, AncientPick pick, Option option)
        {
            var going = $"Taking {option.Title} at {pick.Ancient} instead";
            CheckpointInfo target;
            string targetJson, arrivalJson, takenJson;
            List<CheckpointInfo> since;
            try
            {
                target = run.Find(run.Head) ?? throw new InvalidOperationException("the run has no latest checkpoint");
                //The run as it stands, to go back to if anything goes wrong.
                targetJson = CheckpointStore.ReadCheckpointJson(run, target);
                arrivalJson = CheckpointStore.ReadCheckpointJson(run, pick.Arrival);
                takenJson = CheckpointStore.ReadCheckpointJson(run, pick.Taken);
                //Every checkpoint since the option was taken, oldest first.
                since = run.CurrentTimeline().TakeWhile(c => c.Seq != pick.Taken.Seq).Reverse().ToList();
            }
            catch (Exception e)
            {
                Log.Error($"[Backtrack] {going}: {e}");
                Rewinder.ShowError($"{going} didn't work, so nothing was changed.\n\n{Rewinder.Sentence(e.Message)}");
                return;
            }
            var here = target.FloorLabel + " (" + target.RoomLabel + ")";
            var clock = RunManager.Instance.RunTime;
            Log.Info($"[Backtrack] {going} (floor {pick.Floor}, run {run.StartTime}), then back to {here}: {since.Count} checkpoints to carry over");
            Curtain.Show($"{going}…");
            //Back to arriving at the Ancient, before anything was taken.
            if (!await Rewinder.RewindSingleplayer(new Rewinder.Target
            {
                Run = run, Json = () => arrivalJson, Where = "floor " + pick.Floor, Doing = $"{going}: back to floor {pick.Floor}",
                Unusable = "The checkpoint from arriving at " + pick.Ancient + " couldn't be used", Head = pick.Arrival.Seq,
            })) { Curtain.HideNow(); return; }
            int head;
            try
            {
                (head, var took) = await Take(pick, option, here);
                var done = $"Took {option.Title} at {pick.Ancient} instead of {pick.Chosen.Title}.";
                Curtain.Show($"{going}…");
                //Nothing came after it, so what the game saved is where the run stands.
                if (since.Count == 0) { await Curtain.Hide(); Notice.Show(done); return; }
                //Each later checkpoint is made over with the new option and stored after the one before it.
                var folded = head;
                string? latest = null;
                foreach (var c in since)
                {
                    try
                    {
                        // The difference applied is from the old option's save to the new one's,
                        // so each later checkpoint keeps everything done since. Only the latest
                        // one gets the clock, read before the first rewind loaded an older save.
                        var json = Rebase(CheckpointStore.ReadCheckpointJson(run, c), takenJson, took, c == target ? clock : null);
                        if (JsonSerializationUtility.FromJson<SerializableRun>(json)?.Success != true) throw new InvalidDataException("the game can't read it");
                        // When nothing was stored, the next checkpoint still goes after the last
                        // one that was.
                        folded = CheckpointStore.Append(run.StartTime, json, folded) ?? folded;
                        // The latest checkpoint comes last in the list, so this is non-null only
                        // if it was the one made over just now.
                        latest = c == target ? json : null;
                    }
                    catch (Exception e) when (c != target) { Log.Warn($"[Backtrack] {going}: left out checkpoint #{c.Seq} ({c.FloorLabel}): {e.Message}"); }
                }
                //Without the latest checkpoint made over there is nothing to go back to.
                if (latest == null) throw new InvalidOperationException(here + " couldn't be made over");
                if (await Rewinder.RewindSingleplayer(new Rewinder.Target
                {
                    Run = run, Json = () => latest, Where = here, Doing = $"{going}: back to {target.FloorLabel}", Head = folded,
                    Unusable = here + ", made over with " + option.Title + ", couldn't be used",
                })) { await Curtain.Hide(); Notice.Show(done); }
                else Curtain.HideNow();
            }
            catch (Exception e)
            {
                Log.Error($"[Backtrack] {going} failed: {e}");
                Notice.Hide();
                //Whatever happened along the way, the run goes back to where it was.
                if (await Rewinder.RewindSingleplayer(new Rewinder.Target
                {
                    Run = run, Json = () => targetJson, Where = here, Doing = "Going back to " + here, Head = target.Seq,
                    Unusable = "The checkpoint for " + here + " couldn't be used",
                })) { Curtain.HideNow(); Rewinder.ShowError($"{going} didn't work, so the run is as it was.\n\n{Rewinder.Sentence(e.Message)}"); }
                else Curtain.HideNow();
            }
        }

        private static async Task<(int Head, string Json)> Take(AncientPick pick, Option option, string here)
        {
            var tree = (SceneTree)Engine.GetMainLoop();
            var runs = RunManager.Instance;
            //Wait for the Ancient to offer the option.
            var deadline = DateTime.UtcNow.AddSeconds(OfferTimeoutSeconds);
            int index;
            // Checked once per frame, because the Ancient's options appear only after the rewound
            // run has loaded. The offer timeout counts from the start and is not restarted.
            while ((index = OptionIndex(runs, option.Key)) < 0)
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException(pick.Ancient + " didn't offer " + option.Title);
                await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            }
            var done = new TaskCompletionSource<(int, string)>();
            //The checkpoint saved once the option has been taken at this Ancient.
            void Saved(RunIndex _, CheckpointInfo? cp, string json)
            {
                // Only the save after taking at this Ancient's floor counts. TrySetResult keeps
                // the first one and ignores later captures.
                if (cp?.PointType == "Ancient" && cp.FinishedRoomType == "Event" && cp.Floor == pick.Floor) done.TrySetResult((cp.Seq, json));
            }
            // Subscribed before the option is taken, so a save made while taking it is not missed.
            CheckpointStore.Captured += Saved;
            try
            {
                Log.Info($"[Backtrack] Taking option {index} ({option.Key}) at {pick.Ancient}");
                var before = Screens.Now();
                runs.EventSynchronizer.ChooseLocalOption(index);
                var playerHasIt = false;
                // The step timeout counts only quiet time. It restarts on every frame where a
                // screen opened since the option was taken is still showing, so the player can
                // take as long as they like to choose.
                var quietSince = DateTime.UtcNow;
                while (!done.Task.IsCompleted)
                {
                    await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
                    if (Screens.Now().OpenedSince(before))
                    {
                        quietSince = DateTime.UtcNow;
                        if (!playerHasIt)
                        {
                            playerHasIt = true;
                            Curtain.HideNow();
                            Notice.Show($"Choose for {option.Title}, then you go straight back to {here}.", 0);
                        }
                    }
                    else if ((DateTime.UtcNow - quietSince).TotalSeconds > StepTimeoutSeconds)
                        throw new TimeoutException("taking " + option.Title + " didn't finish");
                }
                // The choose prompt is taken down once the new save has arrived.
                Notice.Hide();
                return await done.Task;
            }
            finally { CheckpointStore.Captured -= Saved; }
        }

        private static int OptionIndex(RunManager runs, string key)
        {
            if (runs.EventSynchronizer.GetLocalEvent() is not AncientEventModel ancient || ancient.IsFinished) return -1;
            var options = ancient.CurrentOptions;
            for (var i = 0; i < options.Count; i++)
                if (!options[i].IsLocked && options[i].Title?.LocEntryKey == key) return i;
            return -1;
        }
        /// <summary>
        /// Each floor is the lowest value a carried-over amount can reach. Hit points stay at 1 or
        /// more. For example, if gold was 250 with the old option, 100 with the new one and 40 now,
        /// it becomes max(0, 40 + 100 - 250) = 0.
        /// </summary>
        private static readonly (string Key, int Floor)[] Amounts = [("gold", 0), ("max_hp", 1), ("current_hp", 1), ("max_energy", 0), ("max_potion_slot_count", 0), ("base_orb_slot_count", 0)];

        //A later checkpoint made over as if the other option had been taken: what the option changed, from before to after, is applied on top of it.
        internal static string Rebase(string since, string before, string after, long? runTime = null)
        {
            var mine = Parse(since);
            var was = Parse(before);
            var now = Parse(after);
            //Each player moves by the difference between the two options.
            foreach (var player in (mine["players"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                if (Player(was, player) is not { } b || Player(now, player) is not { } a) continue;
                RebasePlayer(player, b, a);
            }
            RebaseBag(mine["shared_relic_grab_bag"], was["shared_relic_grab_bag"], now["shared_relic_grab_bag"]);
            RebaseHistory(mine, was, now);
            // Every checkpoint made over is stamped with the time it was made.
            mine["save_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            //The run's clock never goes back.
            if (runTime is { } t && t > (Long(mine["run_time"]) ?? 0)) mine["run_time"] = t;
            return mine.ToJsonString();
        }

        //A player's amounts, relics, deck, potions and relic bag, moved by what the option changed.
        private static void RebasePlayer(JsonObject mine, JsonObject was, JsonObject now)
        {
            //Amounts move by the difference but never below their floor, and hit points never above the maximum.
            foreach (var (name, floor) in Amounts)
                if (Long(was[name]) is { } w && Long(now[name]) is { } n && w != n && Long(mine[name]) is { } m)
                    mine[name] = Math.Max(floor, m + n - w);
            // Applied after all amounts have moved, so a lower maximum also lowers current hit
            // points.
            if (Long(mine["current_hp"]) is { } hp && Long(mine["max_hp"]) is { } max && hp > max) mine["current_hp"] = max;
            RebaseRelics(mine, was, now);
            RebaseCards(mine["deck"] as JsonArray, was["deck"] as JsonArray, now["deck"] as JsonArray);
            // Runs after the amounts, so the potion slot count used there is already the
            // carried-over one.
            RebasePotions(mine, was, now);
            RebaseBag(mine["relic_grab_bag"], was["relic_grab_bag"], now["relic_grab_bag"]);
        }

        //Relics the option took away are removed, those it gave go where the first removed one was, and ones it changed are replaced.
        private static void RebaseRelics(JsonObject mine, JsonObject was, JsonObject now)
        {
            if (mine["relics"] is not JsonArray to || was["relics"] is not JsonArray b || now["relics"] is not JsonArray a) return;
            var gone = Without(b, a, Id);
            var added = Without(a, b, Id);
            var slot = -1;
            foreach (var relic in gone)
            {
                var index = IndexOf(to, n => Id(n) == Id(relic));
                if (index < 0) continue;
                to.RemoveAt(index);
                // The slot is the lowest index removed.
                slot = slot < 0 ? index : Math.Min(slot, index);
            }
            //Added ones go where the first removed one was, or at the end.
            foreach (var relic in added)
                to.Insert(slot >= 0 ? Math.Min(slot++, to.Count) : to.Count, relic.DeepClone());
            //A relic the option changed replaces the copy that is still as it was.
            foreach (var relic in a.OfType<JsonNode>())
            {
                var old = b.FirstOrDefault(r => Id(r) == Id(relic));
                // Only a copy exactly as it was before is replaced, so a relic that changed again
                // later keeps its later state.
                if (old != null && !JsonNode.DeepEquals(old, relic) && IndexOf(to, r => JsonNode.DeepEquals(r, old)) is var index && index >= 0)
                    to[index] = relic.DeepClone();
            }
        }

        //Two cards are the same one if they have the same id and were added on the same floor.
        private static bool Same(JsonNode? a, JsonNode? b) => Id(a) == Id(b) && Long(a?["floor_added_to_deck"]) == Long(b?["floor_added_to_deck"]);

        private static void RebaseCards(JsonArray? deck, JsonArray? before, JsonArray? after)
        {
            if (deck == null || before == null || after == null) return;
            //A card in the deck: an exact copy if there is one, else the same card.
            int Find(JsonNode t) => IndexOf(deck!, at => JsonNode.DeepEquals(at, t)) is var same && same >= 0 ? same : IndexOf(deck!, by => Same(by, t));
            var gone = Without(before, after, null);
            var added = Without(after, before, null);
            //A card that was changed rather than removed or added has its changed fields copied onto it in the deck.
            foreach (var card in added.ToList())
                if (gone.FirstOrDefault(g => Same(g, card)) is { } was)
                {
                    // A card both removed and added under the same id and floor counts as changed,
                    // not swapped.
                    gone.Remove(was);
                    added.Remove(card);
                    // Only fields that differ between the two options are copied, so anything
                    // changed on the card later, such as an upgrade, stays. A field the new option
                    // lacks is removed.
                    if (Find(was) is var index && index >= 0 && deck[index] is JsonObject old && was is JsonObject b && card is JsonObject a)
                        foreach (var key in b.Select(p => p.Key).Union(a.Select(p => p.Key)).ToList())
                            if (!JsonNode.DeepEquals(b[key], a[key])) { if (a[key] is { } value) old[key] = value.DeepClone(); else old.Remove(key); }
                }
            //Removed cards come out wherever they are; added ones go where the first was removed, or at the end.
            var slot = -1;
            // Done after changed cards are paired off, so they are not removed here.
            foreach (var card in gone)
                if (Find(card) is var index && index >= 0) { deck.RemoveAt(index); slot = slot < 0 ? index : Math.Min(slot, index); }
            foreach (var card in added)
                deck.Insert(slot >= 0 ? Math.Min(slot++, deck.Count) : deck.Count, card.DeepClone());
        }

        //Potions the option took away are removed, and those it gave go in a free slot.
        private static void RebasePotions(JsonObject mine, JsonObject was, JsonObject now)
        {
            if (mine["potions"] is not JsonArray to || was["potions"] is not JsonArray b || now["potions"] is not JsonArray a) return;
            foreach (var potion in Without(b, a, null))
            {
                //An exact copy if there is one, else one with the same id.
                var index = IndexOf(to, p => JsonNode.DeepEquals(p, potion)) is var same && same >= 0 ? same : IndexOf(to, p => Id(p) == Id(potion));
                if (index >= 0) to.RemoveAt(index);
            }
            // A missing slot count counts as zero, which drops every potion that has a slot index.
            var slots = Long(mine["max_potion_slot_count"]) ?? 0;
            //Potions in slots that no longer exist are dropped.
            for (var i = to.Count - 1; i >= 0; i--)
                if (Long(to[i]?["slot_index"]) is { } slot && slot >= slots) to.RemoveAt(i);
            foreach (var potion in Without(a, b, null))
            {
                // Rebuilt for each potion, so two potions never get the same slot.
                var taken = to.Select(p => Long(p?["slot_index"])).ToHashSet();
                // The saved slot is kept if it exists and is free, else the lowest free slot is
                // used. With no slot free the potion is not added.
                var slot = Long(potion["slot_index"]) is { } s && s < slots && !taken.Contains(s) ? s
                    : Enumerable.Range(0, (int)slots).Select(n => (long)n).FirstOrDefault(n => !taken.Contains(n), -1);
                if (slot >= 0) { var copy = potion.DeepClone(); copy["slot_index"] = slot; to.Add(copy); }
            }
        }

        //Relic ids the option took out of a bag are taken out of it here too.
        private static void RebaseBag(JsonNode? mine, JsonNode? was, JsonNode? now)
        {
            if (mine?["relic_id_lists"] is not JsonObject to || was?["relic_id_lists"] is not JsonObject b || now?["relic_id_lists"] is not JsonObject a) return;
            // Only bags present in all three saves are touched. Each id the option took out
            // removes one occurrence here.
            foreach (var (key, _) in to)
            {
                if (to[key] is not JsonArray left || b[key] is not JsonArray from || a[key] is not JsonArray keep) continue;
                var offered = keep.Select(n => n?.GetValue<string>()).ToHashSet();
                foreach (var id in from.Select(n => n?.GetValue<string>()).Where(id => !offered.Contains(id)).ToList())
                    if (IndexOf(left, n => n?.GetValue<string>() == id) is var index && index >= 0) left.RemoveAt(index);
            }
        }

        //The map history: the Ancient's own entry comes from the new option, and later entries' gold and hit points move by what the option changed.
        private static void RebaseHistory(JsonObject mine, JsonObject was, JsonObject now)
        {
            // The act and the Ancient's entry come from the new option's save. The entry is the
            // last point of that act, and it overwrites the same index here.
            if (Long(now["current_act_index"]) is not { } act) return;
            if (now["map_point_history"]?[(int)act] is not JsonArray from || from.Count == 0) return;
            if (mine["map_point_history"] is not JsonArray to || to.ElementAtOrDefault((int)act) is not JsonArray nodes || nodes.Count < from.Count) return;
            var current = from.Count - 1;
            nodes[current] = from[current].DeepClone();
            var delta = new List<(string Key, long Step)>();
            // The history rows call gold current_gold, while the player calls it gold.
            foreach (var (key, name) in new[] { ("current_gold", "gold"), ("current_hp", "current_hp"), ("max_hp", "max_hp") })
                if (Long(Player(now, null)?[name]) is { } value && Long(Player(was, null)?[name]) is { } had && had != value)
                    delta.Add((key, value - had));
            // Nothing moves when no amount changed. Later acts are walked from their first point.
            for (var n = (int)act; n < to.Count && delta.Count > 0; n++)
            {
                if (to[n] is not JsonArray round) continue;
                // In the Ancient's act this starts just after its entry. Rows without a positive
                // max_hp are left alone, and values never drop below 0.
                for (var i = n == act ? current + 1 : 0; i < round.Count; i++)
                    foreach (var row in (round[i]?["player_stats"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        if (Long(row["max_hp"]) is > 0 and var row_max)
                            foreach (var (key, step) in delta)
                                if (Long(row[key]) is { } v) row[key] = Math.Max(0, v + step);
            }
        }

        private static JsonObject Parse(string json) => JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("not a run save");

        //The last map point of the current act in a save.
        private static JsonObject? Entry(JsonObject save)
        {
            if (Long(save["current_act_index"]) is not { } act) return null;
            if (save["map_point_history"]?[(int)act] is not JsonArray nodes || nodes.Count == 0) return null;
            return nodes[nodes.Count - 1] as JsonObject;
        }

        /// <summary>
        /// With no player given, the first player is taken.
        /// </summary>
        private static JsonObject? Player(JsonObject save, JsonObject? like)
        {
            if (save["players"] is not JsonArray players) return null;
            //The player with the same net id, or the first one.
            return players.OfType<JsonObject>().FirstOrDefault(p => like == null || p["net_id"]?.ToJsonString() == like["net_id"]?.ToJsonString());
        }

        /// <summary>
        /// Null for anything that is not an integer value.
        /// </summary>
        private static long? Long(JsonNode? node) => node is JsonValue v && v.TryGetValue<long>(out var n) ? n : null;
        private static string? Id(JsonNode? node) => node?["id"] is JsonValue v && v.TryGetValue(out string? id) ? id : null;

        private static int IndexOf(JsonArray array, Func<JsonNode?, bool> match)
        {
            for (var i = 0; i < array.Count; i++)
                if (match(array[i])) return i;
            return -1;
        }

        //The items of one array that the other lacks, matched by key or, without one, by content.
        private static List<JsonNode?> Without(JsonArray items, JsonArray minus, Func<JsonNode?, string?>? key)
        {
            // Each item of the second array cancels one match only. For example, [A, A, B] without
            // [A] is [A, B].
            var remaining = items.OfType<JsonNode?>().ToList();
            foreach (var item in minus)
            {
                var at = remaining.FindIndex(n => key != null ? key(n) == key(item) : JsonNode.DeepEquals(n, item));
                if (at >= 0) remaining.RemoveAt(at);
            }
            return remaining;
        }

        //An option an Ancient offers: its loc key, title and description.
        internal sealed record Option(string Key, string Title, string Description);

        //An Ancient the run passed: the checkpoints from arriving and from taking, and what was and wasn't taken.
        internal sealed class AncientPick
        {
            public required string Ancient { get; init; }
            public required int Floor { get; init; }
            public required CheckpointInfo Arrival { get; init; }
            public required CheckpointInfo Taken { get; init; }
            public required Option Chosen { get; init; }
            public required List<Option> Others { get; init; }
        }

        //What is on screen before something is opened, to tell when one arrives.
        private readonly record struct Screens(object Overlay, bool Capstone, object Modal)
        {
            /// <summary>
            /// Missing containers count as nothing open.
            /// </summary>
            public static Screens Now() => new(NOverlayStack.Instance?.Peek(), NCapstoneContainer.Instance?.InUse ?? false, NModalContainer.Instance?.OpenModal);

            //Whether a screen is open that was not open before.
            public bool OpenedSince(Screens before) =>
                (Overlay != null && Overlay != before.Overlay) || (Capstone && !before.Capstone) || (Modal != null && Modal != before.Modal);
        }

        //An option from its saved title, with the title and, for a relic, its description in plain words.
        private static Option? Describe(JsonNode? title)
        {
            var loc = title?["key"]?.GetValue<string>();
            if (string.IsNullOrEmpty(loc)) return null;
            // A title without a table is looked up among relics.
            var table = title?["table"]?.GetValue<string>() ?? "relics";
            //The model id is the loc key without its .title ending.
            var key = loc.EndsWith(".title") ? loc[..^".title".Length] : loc;
            // If the lookup throws, the title falls back to the model id.
            var titleText = key;
            var description = "";
            try
            {
                titleText = new LocString(table, loc).GetFormattedText();
                if (table == "relics" && ModelDb.GetByIdOrNull<RelicModel>(new ModelId("RELIC", key)) is { } relic)
                    description = Plain(relic.DynamicDescription.GetFormattedText());
            }
            catch (Exception) { }
            return new Option(loc, Plain(titleText), description);
        }

        //The Ancient's name from its event id.
        private static string EventTitle(string? id)
        {
            try
            {
                if (id is not null && ModelDb.GetByIdOrNull<EventModel>(ModelId.Deserialize(id)) is { } e) return Plain(e.Title.GetFormattedText());
            }
            catch (Exception) { }
            return "the Ancient";
        }

        //Text without its formatting tags, with energy and star icons as words.
        private static string Plain(string text)
        {
            // Removes every bracket tag except [img] and [/img].
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\[(?!/?img\])[^\]]*\]", "");
            //A number before an icon becomes the number and the word; a run of icons becomes their count and the word.
            foreach (var (image, word) in new[] { ("energy_icon", "energy"), ("star_icon", "star") })
            {
                var symbol = @"\[img\][^\[]*" + image + @"\.png\[/img\]";
                // A number before an energy icon, such as 2 and the icon, becomes "2 energy".
                text = System.Text.RegularExpressions.Regex.Replace(text, @"(\d+)\s*" + symbol, "$1 " + word);
                // Three icons in a row become "3 energy".
                text = System.Text.RegularExpressions.Regex.Replace(text, @"(?:" + symbol + ")+",
                    m => System.Text.RegularExpressions.Regex.Matches(m.Value, symbol).Count + " " + word);
            }
            // Any other images are removed, and whitespace is collapsed.
            return System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(text, @"\[img\].*?\[/img\]", ""), @"\s+", " ").Trim();
        }

    }
}
