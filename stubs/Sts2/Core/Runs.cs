// Stands in for the game's run: RunManager (run lifecycle, rooms, saving), RunState, the run's RNG set, map point history and the event synchronizer.
using System.Text.Json.Serialization;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Merchant;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Events;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Multiplayer;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Multiplayer.Replay;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Platform;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs.History;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Runs;

namespace MegaCrit.Sts2.Core.Runs.History
{
    public sealed class MapPointHistoryEntry
    {
        public MapPointType MapPointType { get; set; }
        public List<MapPointRoomHistoryEntry> Rooms { get; set; } = new();
        public List<PlayerMapPointHistoryEntry> PlayerStats { get; set; } = new();
        public PlayerMapPointHistoryEntry GetEntry(ulong netId) =>
            PlayerStats.FirstOrDefault(p => p.PlayerId == netId) ?? throw new KeyNotFoundException($"no history for player {netId}");
    }

    public sealed class MapPointRoomHistoryEntry
    {
        public ModelId? ModelId { get; set; }
        public RoomType RoomType { get; set; }
    }

    public sealed class AncientChoiceHistoryEntry
    {
        public LocString? Title { get; set; }
        public bool WasChosen { get; set; }
    }

    public sealed class EventOptionHistoryEntry
    {
        public LocString? Title { get; set; }
    }

    public sealed class PlayerMapPointHistoryEntry
    {
        public ulong PlayerId { get; set; }
        public int CurrentGold { get; set; }
        public int CurrentHp { get; set; }
        public int MaxHp { get; set; }
        [JsonPropertyName("ancient_choice")] public List<AncientChoiceHistoryEntry> AncientChoices { get; set; } = new();
        public List<EventOptionHistoryEntry> EventChoices { get; set; } = new();
        public List<string> CardChoices { get; set; } = new();
        public List<string> RelicChoices { get; set; } = new();
        public List<string> PotionChoices { get; set; } = new();
        public List<string> PotionUsed { get; set; } = new();
        public List<string> PotionDiscarded { get; set; } = new();
        public List<string> BoughtRelics { get; set; } = new();
        public List<string> BoughtPotions { get; set; } = new();
        public List<string> BoughtColorless { get; set; } = new();
        public List<string> BoughtCards { get; set; } = new();
        public void Update(Player p) { CurrentGold = p.Gold; CurrentHp = p.Creature.CurrentHp; MaxHp = p.Creature.MaxHp; }
    }
}

namespace MegaCrit.Sts2.Core.Runs
{
    using Rng = MegaCrit.Sts2.Core.Rng.Rng;

    public interface IRunState
    {
        MapCoord? CurrentMapCoord { get; }
        int CurrentActIndex { get; }
        RelicGrabBag SharedRelicGrabBag { get; }
        IReadOnlyList<Player> Players { get; }
        CardModel CreateCard(CardModel card, Player owner);
    }

    /// <summary>The run's random streams; each one's counter is saved, so a loaded save draws the same numbers again.</summary>
    public sealed class RunRngSet
    {
        static readonly string[] Names = { "shuffle", "map", "encounters", "events", "shops", "rewards", "relics" };
        readonly Dictionary<string, Rng> _streams = new();
        public string Seed { get; }
        RunRngSet(string seed, IReadOnlyDictionary<string, int> counters)
        {
            Seed = seed;
            foreach (var name in Names.Concat(counters.Keys).Distinct()) _streams[name] = new Rng(seed, name, counters.GetValueOrDefault(name));
        }
        public Rng Get(string name) => _streams.TryGetValue(name, out var r) ? r : _streams[name] = new Rng(Seed, name);
        public Rng Shuffle => Get("shuffle");
        public Rng MapRng => Get("map");
        public Rng Encounters => Get("encounters");
        public Rng Events => Get("events");
        public Rng Shops => Get("shops");
        public Rng Rewards => Get("rewards");
        public static RunRngSet New(string seed) => new(seed, new Dictionary<string, int>());
        public static RunRngSet FromSave(SerializableRunRngSet save) => new(save.Seed, save.Counters);
        public SerializableRunRngSet ToSerializable() => new()
        {
            Seed = Seed,
            Counters = _streams.OrderBy(kv => kv.Key, StringComparer.Ordinal).ToDictionary(kv => kv.Key, kv => kv.Value.Counter),
        };
    }

    public sealed class RunState : IRunState
    {
        public static readonly string[] ActIds = { "OUTSKIRTS", "DEPTHS" };
        public const string DefaultCharacter = "WANDERER";

        public long StartTime { get; set; }
        public long RunTime { get; set; }
        public int NumReloads { get; set; }
        public string Seed { get; private set; } = "";
        public GameMode GameMode { get; set; }
        public int AscensionLevel { get; set; }
        public long? DailyTime { get; set; }
        public PlatformType PlatformType { get; set; }
        public List<Player> Players { get; } = new();
        IReadOnlyList<Player> IRunState.Players => Players;
        public List<ActModel> Acts { get; } = new();
        public List<ActMap?> Maps { get; } = new();
        public int CurrentActIndex { get; set; }
        public ActModel Act => Acts[CurrentActIndex];
        public ActMap? Map => Maps[CurrentActIndex];
        public List<MapCoord> VisitedMapCoords { get; } = new();
        public MapCoord? CurrentMapCoord => VisitedMapCoords.Count > 0 ? VisitedMapCoords[^1] : null;
        public MapPoint? CurrentMapPoint => CurrentMapCoord is { } c ? Map?.Get(c) : null;
        public List<List<MapPointHistoryEntry>> MapPointHistory { get; } = new();
        public MapPointHistoryEntry? CurrentMapPointHistoryEntry =>
            CurrentActIndex < MapPointHistory.Count ? MapPointHistory[CurrentActIndex].LastOrDefault() : null;
        readonly List<AbstractRoom> _rooms = new();
        public AbstractRoom? CurrentRoom => _rooms.Count > 0 ? _rooms[^1] : null;
        public int CurrentRoomCount => _rooms.Count;
        public AbstractRoom? BaseRoom => _rooms.Count > 0 ? _rooms[0] : null;
        internal void PushRoom(AbstractRoom room) => _rooms.Add(room);
        internal void PopRoom() { if (_rooms.Count > 0) _rooms.RemoveAt(_rooms.Count - 1); }
        internal void ClearRooms() => _rooms.Clear();
        public RunRngSet Rng { get; private set; } = RunRngSet.New("");
        public RelicGrabBag SharedRelicGrabBag { get; } = new();
        public SerializableMapDrawings? MapDrawings { get; set; }
        public int TotalFloor => VisitedMapCoords.Count + Acts.Take(CurrentActIndex).Sum(a => a.GetNumberOfFloors(Players.Count > 1));
        public Player? GetPlayer(ulong netId) => Players.FirstOrDefault(p => p.NetId == netId);
        public bool IsMultiplayer => Players.Count > 1;

        public CardModel CreateCard(CardModel card, Player owner)
        {
            var copy = card.ToMutable();
            copy.FloorAddedToDeck = TotalFloor;
            return copy;
        }

        /// <summary>A new run for the given players, from a seed (random when null).</summary>
        public static RunState CreateNew(string? seed, IReadOnlyList<ulong> netIds, GameMode mode = GameMode.Standard, int ascension = 0)
        {
            seed ??= Random.Shared.NextInt64(1, long.MaxValue).ToString("X");
            var state = new RunState { Seed = seed, StartTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), GameMode = mode, AscensionLevel = ascension };
            state.Rng = RunRngSet.New(seed);
            foreach (var id in ActIds) { state.Acts.Add(ModelDb.GetById<ActModel>(new ModelId("ACT", id))); state.Maps.Add(null); state.MapPointHistory.Add(new()); }
            state.Maps[0] = ActMap.Generate(state.Acts[0].Floors, state.Rng.MapRng);
            var character = ModelDb.GetById<CharacterModel>(new ModelId("CHARACTER", DefaultCharacter));
            foreach (var netId in netIds)
            {
                var p = new Player(netId, character, state, character.StartingHp, character.StartingHp) { Gold = character.StartingGold, MaxEnergy = character.MaxEnergy };
                foreach (var c in character.StartingDeck) p.Deck.Add(state.CreateCard(ModelDb.Card(c), p));
                p.Relics.Add(ModelDb.Relic(character.StartingRelic).ToMutable());
                while (p.Potions.Count < p.MaxPotionSlotCount) p.Potions.Add(null);
                p.AddPotion(ModelDb.Potion("HEALTH_POTION").ToMutable());
                p.RelicGrabBag.Load(RelicGrabBag.Fresh(state.Rng.Get("relics")).ToSerializable());
                state.Players.Add(p);
            }
            state.SharedRelicGrabBag.Load(RelicGrabBag.Fresh(state.Rng.Get("relics")).ToSerializable());
            return state;
        }

        public static RunState FromSerializable(SerializableRun save)
        {
            var state = new RunState
            {
                Seed = save.Seed, StartTime = save.StartTime, RunTime = save.RunTime, NumReloads = save.NumReloads, GameMode = save.GameMode,
                AscensionLevel = save.Ascension, DailyTime = save.DailyTime, PlatformType = save.PlatformType, CurrentActIndex = save.CurrentActIndex,
                MapDrawings = save.MapDrawings,
            };
            state.Rng = RunRngSet.FromSave(save.SerializableRng);
            foreach (var act in save.Acts)
            {
                state.Acts.Add(ModelDb.GetById<ActModel>(act.Id ?? throw new InvalidDataException("act without id")));
                state.Maps.Add(act.SavedMap is { } m ? ActMap.FromSerializable(m) : null);
            }
            state.VisitedMapCoords.AddRange(save.VisitedMapCoords);
            foreach (var act in save.MapPointHistory) state.MapPointHistory.Add(act.ToList());
            while (state.MapPointHistory.Count < state.Acts.Count) state.MapPointHistory.Add(new());
            foreach (var p in save.Players) state.Players.Add(Player.FromSerializable(p, state));
            state.SharedRelicGrabBag.Load(save.SharedRelicGrabBag);
            return state;
        }

        public SerializableRun ToSerializable(AbstractRoom? room, long runTime, long saveTime) => new()
        {
            Seed = Seed, StartTime = StartTime, SaveTime = saveTime, RunTime = runTime, NumReloads = NumReloads, DailyTime = DailyTime,
            GameMode = GameMode, Ascension = AscensionLevel, PlatformType = PlatformType, CurrentActIndex = CurrentActIndex,
            Acts = Acts.Select((a, i) => new SerializableActModel { Id = a.Id, SavedMap = Maps[i]?.ToSerializable() }).ToList(),
            VisitedMapCoords = VisitedMapCoords.ToList(),
            Players = Players.Select(p => p.ToSerializable()).ToList(),
            PreFinishedRoom = room?.ToSerializable(),
            SerializableRng = Rng.ToSerializable(),
            MapPointHistory = MapPointHistory.Select(a => a.ToList()).ToList(),
            SharedRelicGrabBag = SharedRelicGrabBag.ToSerializable(),
            MapDrawings = MapDrawings,
        };
    }

    /// <summary>Runs the run: starts, loads, saves and ends it, and moves it from room to room.</summary>
    public sealed class RunManager
    {
        public static RunManager Instance { get; } = new();

        public event Action<RunState>? RunStarted;
        public event Action? RoomEntered;
        public event Action? RoomExited;
        /// <summary>Raised when the run ends: won, or lost (the player died).</summary>
        public event Action<bool>? RunEnded;

        private long _startTime;
        private RunState? _state;
        private long _runTimeBase;
        private DateTime _clockStart = DateTime.UtcNow;
        private SerializableRun? _lastSave;

        RunManager() { FightHooks.CombatFinished += OnCombatFinished; }

        public INetGameService NetService { get; set; } = new NetSingleplayerGameService();
        public EventSynchronizer EventSynchronizer { get; } = new();
        public MerchantSynchronizer MerchantSynchronizer { get; } = new();
        public ActionQueueSet ActionQueueSet { get; } = new();
        public ActionExecutor ActionExecutor { get; } = new();
        public ActionQueueSynchronizer ActionQueueSynchronizer { get; } = new();
        public PlayerChoiceSynchronizer PlayerChoiceSynchronizer { get; } = new();
        public RewardsSetSynchronizer RewardsSetSynchronizer { get; } = new();
        public CombatReplayWriter CombatReplayWriter { get; } = new();
        public ChecksumTracker ChecksumTracker { get; } = new();
        public CombatStateSynchronizer CombatStateSynchronizer { get; } = new();

        public bool ShouldSave { get; set; } = true;
        public SerializableMapDrawings? MapDrawingsToLoad { get; set; }
        public bool IsInProgress => _state != null;
        public bool IsGameOver { get; private set; }
        public long? DailyTime => _state?.DailyTime;
        public long RunTime => _state == null ? 0 : _runTimeBase + (long)(DateTime.UtcNow - _clockStart).TotalSeconds;
        public bool IsMultiplayer => NetService.Type is NetGameType.Host or NetGameType.Client;
        /// <summary>The save the run was last written to or loaded from (a fight replays from it).</summary>
        public SerializableRun? LastSave => _lastSave;

        public RunState? DebugOnlyGetState() => _state;

        #region Setting up

        public Task SetUpNewSingleplayer(string? seed = null)
        {
            NetService = new NetSingleplayerGameService();
            var state = RunState.CreateNew(seed, new[] { PlatformUtil.GetLocalPlayerId(PlatformType.None) });
            SetUp(state, null);
            SaveManager.Instance.Progress.RunsStarted++;
            SaveManager.Instance.SaveProgress();
            return Task.CompletedTask;
        }

        public Task SetUpNewMultiplayer(INetGameService net, ulong seed, IReadOnlyList<ulong> netIds)
        {
            NetService = net;
            WatchHost(net);
            SetUp(RunState.CreateNew(seed.ToString("X"), netIds), null);
            return Task.CompletedTask;
        }

        public Task SetUpSavedSingleplayer(RunState state, SerializableRun save)
        {
            NetService = new NetSingleplayerGameService();
            SetUp(state, save);
            return Task.CompletedTask;
        }

        public Task SetUpSavedMultiplayer(RunState state, SerializableRun save, INetGameService net)
        {
            NetService = net;
            WatchHost(net);
            SetUp(state, save);
            return Task.CompletedTask;
        }

        readonly HashSet<NetClientGameService> _watched = new();

        /// <summary>A client whose host leaves mid-run goes back to the main menu.</summary>
        void WatchHost(INetGameService net)
        {
            if (net is not NetClientGameService client || !_watched.Add(client)) return;
            client.Disconnected += why =>
            {
                if (!ReferenceEquals(NetService, client) || !IsInProgress || NGame.Instance is not { MainMenu: null } game) return;
                Log.Warn($"The host left ({why}); back to the main menu.");
                Helpers.TaskHelper.RunSafely(game.ReturnToMainMenu());
            };
        }

        public void SetUpReplay(RunState state, CombatReplay replay, ulong localPlayerId)
        {
            NetService = new NetReplayGameService(localPlayerId);
            SetUp(state, replay.serializableRun);
        }

        void SetUp(RunState state, SerializableRun? save)
        {
            if (_state != null) CleanUp();
            if (save != null) state.NumReloads = save.NumReloads + 1;
            _state = state;
            _startTime = state.StartTime;
            _runTimeBase = state.RunTime;
            _clockStart = DateTime.UtcNow;
            _lastSave = save;
            IsGameOver = false;
            ShouldSave = true;
            EventSynchronizer.Reset();
            MerchantSynchronizer.Close();
            FightHooks.RunSetUp(this);
            RunSync.Attach(NetService);
            Log.Info($"Run {state.StartTime} set up (seed {state.Seed}, {state.Players.Count} player(s), {NetService.Type})");
            RunStarted?.Invoke(state);
        }

        /// <summary>Starts the run's clock and, for a new run, writes its first save.</summary>
        public void Launch()
        {
            _clockStart = DateTime.UtcNow;
            if (_state is { } s && _lastSave == null) Save(null);
        }

        /// <summary>Makes the current act's map (from the map stream) if the run has none yet.</summary>
        public Task GenerateMap()
        {
            if (_state is { } s && s.Map == null) s.Maps[s.CurrentActIndex] = ActMap.Generate(s.Act.Floors, s.Rng.MapRng);
            return Task.CompletedTask;
        }

        /// <summary>Puts a loaded run where it was saved: on the map, or in its last room (re-entered unless finished).</summary>
        public async Task LoadIntoLatestMapCoord(AbstractRoom? preFinishedRoom)
        {
            var state = _state ?? throw new InvalidOperationException("no run");
            await GenerateMap();
            state.ClearRooms();
            if (state.CurrentMapPoint is not { } point) { NRun.Instance?.ShowMap(); return; }
            var room = preFinishedRoom ?? CreateRoom(point, state);
            state.PushRoom(room);
            if (room.IsPreFinished) { NRun.Instance?.ShowRoomDone(room); NRun.Instance?.ShowMap(); return; }
            // The room is set up (a fight's CombatSetUp, an event's options) before RoomEntered.
            StartRoom(room, state);
            RoomEntered?.Invoke();
        }

        /// <summary>Closes the run (without saving) and drops its state.</summary>
        public void CleanUp(bool toMainMenu = false)
        {
            if (_state is { } state)
            {
                if (state.CurrentRoom != null) RoomExited?.Invoke();
                state.ClearRooms();
            }
            FightHooks.CleanUp();
            EventSynchronizer.Reset();
            MerchantSynchronizer.Close();
            _state = null;
            _startTime = 0;
            _lastSave = null;
            IsGameOver = false;
            if (toMainMenu) MapDrawingsToLoad = null;
        }

        #endregion

        #region Saving

        public void Save(AbstractRoom? room)
        {
            if (_state is not { } state || !ShouldSave || IsGameOver) return;
            if (NetService.Type == NetGameType.Replay) return;
            var save = state.ToSerializable(room, RunTime, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            _lastSave = save;
            SaveManager.Instance.SaveRun(save, IsMultiplayer);
        }

        #endregion

        #region Moving through the map

        /// <summary>The coordinates the run can go to next.</summary>
        public IReadOnlyList<MapCoord> NextCoords()
        {
            if (_state is not { } s || s.Map is not { } map) return Array.Empty<MapCoord>();
            if (s.CurrentMapPoint is not { } here) return map.StartingPoint is { } start ? new[] { start.Coord } : Array.Empty<MapCoord>();
            return here.Children;
        }

        public bool CanLeaveRoom(out string why)
        {
            why = "";
            if (_state is not { } s) { why = "no run"; return false; }
            if (IsGameOver) { why = "the run is over"; return false; }
            if (CombatManager.Instance.IsInProgress) { why = "a fight is in progress"; return false; }
            if (s.CurrentRoom is EventRoom && EventSynchronizer.Events.Any(e => !e.IsFinished)) { why = "the event isn't over"; return false; }
            return true;
        }

        /// <summary>Leaves the room for the map point at <paramref name="coord"/>: saves on arrival, then enters it.</summary>
        public Task EnterMapCoord(MapCoord coord)
        {
            var state = _state ?? throw new InvalidOperationException("no run");
            if (!CanLeaveRoom(out var why)) throw new InvalidOperationException("can't move on: " + why);
            if (!NextCoords().Contains(coord)) throw new InvalidOperationException($"({coord.col},{coord.row}) isn't reachable from here");
            var point = state.Map!.Get(coord)!;
            RunSync.LocalTravel(coord);
            if (state.CurrentRoom != null) RoomExited?.Invoke();
            state.ClearRooms();
            EventSynchronizer.Reset();
            MerchantSynchronizer.Close();
            state.VisitedMapCoords.Add(coord);
            var room = CreateRoom(point, state);
            var entry = new MapPointHistoryEntry { MapPointType = point.PointType };
            entry.Rooms.Add(new MapPointRoomHistoryEntry { ModelId = room.ModelId, RoomType = room.RoomType });
            foreach (var p in state.Players) { var e = new PlayerMapPointHistoryEntry { PlayerId = p.NetId }; e.Update(p); entry.PlayerStats.Add(e); }
            state.MapPointHistory[state.CurrentActIndex].Add(entry);
            state.PushRoom(room);
            Log.Info($"Entering {point.PointType} at ({coord.col},{coord.row}), floor {state.TotalFloor}");
            Save(room);
            // The room is set up (a fight's CombatSetUp, an event's options) before RoomEntered.
            StartRoom(room, state);
            RoomEntered?.Invoke();
            return Task.CompletedTask;
        }

        static AbstractRoom CreateRoom(MapPoint point, RunState state)
        {
            EncounterModel Pick(RoomType type)
            {
                var list = ModelDb.AllOf<EncounterModel>().Where(e => e.RoomType == type).OrderBy(e => e.Id.Entry).ToList();
                return list[state.Rng.Encounters.NextInt(list.Count)];
            }
            return point.PointType switch
            {
                MapPointType.Monster => new CombatRoom(Pick(RoomType.Monster), RoomType.Monster),
                MapPointType.Elite => new CombatRoom(Pick(RoomType.Elite), RoomType.Elite),
                MapPointType.Boss => new CombatRoom(Pick(RoomType.Boss), RoomType.Boss),
                MapPointType.Ancient => new EventRoom(ModelDb.GetById<EventModel>(new ModelId("EVENT", "ELDER"))),
                MapPointType.Unknown => new EventRoom(ModelDb.GetById<EventModel>(new ModelId("EVENT", "SHRINE"))),
                MapPointType.Shop => new MerchantRoom(),
                MapPointType.RestSite => new RestSiteRoom(),
                _ => new MapRoom(),
            };
        }

        void StartRoom(AbstractRoom room, RunState state)
        {
            switch (room)
            {
                case CombatRoom combat:
                    NRun.Instance?.ShowCombat(combat);
                    FightHooks.EnterCombat(state, combat, combat.Encounter, _lastSave ?? state.ToSerializable(room, RunTime, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                    break;
                case EventRoom ev when ev.CanonicalEvent != null:
                    EventSynchronizer.BeginEvent(ev.CanonicalEvent, state);
                    NRun.Instance?.ShowEvent(ev);
                    break;
                case MerchantRoom shop:
                    MerchantSynchronizer.Open(state.Players.Select(p => MerchantInventory.Generate(p, state, state.Rng.Shops)));
                    NRun.Instance?.ShowMerchant(shop);
                    break;
                case RestSiteRoom rest:
                    NRun.Instance?.ShowRestSite(rest);
                    break;
            }
        }

        /// <summary>Marks the room done, notes the players in the history and saves; the map opens.</summary>
        public void FinishRoom(AbstractRoom room)
        {
            if (_state is not { } state) return;
            room.IsPreFinished = true;
            if (state.CurrentMapPointHistoryEntry is { } entry)
                foreach (var p in state.Players) entry.PlayerStats.FirstOrDefault(e => e.PlayerId == p.NetId)?.Update(p);
            if (room is CombatRoom { RoomType: RoomType.Boss }) { FinishAct(state); return; }
            Save(room);
            NRun.Instance?.ShowRoomDone(room);
            NRun.Instance?.ShowMap();
        }

        void FinishAct(RunState state)
        {
            if (state.CurrentActIndex + 1 >= state.Acts.Count) { EndRun(won: true, killedBy: null); return; }
            if (state.CurrentRoom != null) RoomExited?.Invoke();
            state.ClearRooms();
            state.CurrentActIndex++;
            state.VisitedMapCoords.Clear();
            GenerateMap();
            Log.Info($"Act {state.CurrentActIndex + 1}: {state.Act.Title.GetFormattedText()}");
            Save(null);
            NRun.Instance?.ShowActStart();
            NRun.Instance?.ShowMap();
        }

        /// <summary>Rest: heal 30% of max HP, then the room is done.</summary>
        public void Rest()
        {
            if (_state?.CurrentRoom is not RestSiteRoom room || room.IsPreFinished) throw new InvalidOperationException("not at an unused rest site");
            RunSync.LocalRest();
            foreach (var p in _state.Players) p.Creature.CurrentHp = Math.Min(p.Creature.MaxHp, p.Creature.CurrentHp + p.Creature.MaxHp * 3 / 10);
            FinishRoom(room);
        }

        /// <summary>Buys an entry of the local player's merchant stock.</summary>
        public bool Buy(MerchantEntry entry) => Buy(entry, MerchantSynchronizer.GetLocalInventory());

        /// <summary>Buys an entry of a player's stock (the local player's, or another's in co-op).</summary>
        public bool Buy(MerchantEntry entry, MerchantInventory inv)
        {
            int index = inv.AllEntries.ToList().IndexOf(entry);
            if (index < 0 || !entry.Purchase(inv.Player)) return false;
            RunSync.LocalBuy(inv.Player, index);
            if (_state?.CurrentMapPointHistoryEntry?.PlayerStats.FirstOrDefault(e => e.PlayerId == inv.Player.NetId) is { } h)
            {
                switch (entry)
                {
                    case MerchantRelicEntry r when r.Model != null: h.BoughtRelics.Add(r.Model.Id.ToString()); SaveManager.Instance.MarkRelicAsSeen(r.Model); break;
                    case MerchantPotionEntry p when p.Model != null: h.BoughtPotions.Add(p.Model.Id.ToString()); SaveManager.Instance.MarkPotionAsSeen(p.Model); break;
                    case MerchantCardEntry c when c.CreationResult is { } cr:
                        (cr.Card.Colorless ? h.BoughtColorless : h.BoughtCards).Add(cr.Card.Id.ToString()); break;
                }
                h.Update(inv.Player);
            }
            Log.Info($"Bought {entry.Describe()}");
            NRun.Instance?.RefreshRoom();
            return true;
        }

        /// <summary>Another player's purchase (co-op): entry <paramref name="index"/> of their stock.</summary>
        public bool BuyFor(Player player, int index)
        {
            var inv = MerchantSynchronizer.GetInventory(player.NetId) ?? throw new InvalidOperationException($"no stock for {player}");
            var entry = inv.AllEntries.ElementAtOrDefault(index) ?? throw new ArgumentOutOfRangeException(nameof(index));
            return Buy(entry, inv);
        }

        /// <summary>A fight an event option starts: a second room on top of the event's.</summary>
        internal void EnterEventCombat(EventRoom eventRoom, ModelId encounterId)
        {
            var state = _state ?? throw new InvalidOperationException("no run");
            var room = new CombatRoom(ModelDb.GetById<EncounterModel>(encounterId), RoomType.Monster) { ParentEventId = eventRoom.ModelId };
            state.PushRoom(room);
            StartRoom(room, state);
        }

        internal void OnEventFinished(EventRoom room) => FinishRoom(room);

        void OnCombatFinished(CombatRoom room, bool won)
        {
            if (_state is not { } state) return;
            if (!won) { EndRun(won: false, killedBy: room.Encounter?.Id); return; }
            // A won fight counts in the profile's progress, as the game's own stats do (a replay too: the mod keeps it off the file).
            SaveManager.Instance.Progress.FightsWon++;
            SaveManager.Instance.SaveProgress();
            foreach (var p in state.Players)
            {
                p.Gold += room.Encounter?.GoldReward ?? 0;
                if (p.Relics.Any(r => r.Id.Entry == "EMBER_HEART")) p.Creature.CurrentHp = Math.Min(p.Creature.MaxHp, p.Creature.CurrentHp + 6);
            }
            // The next fight's draws start further along the shuffle stream.
            state.Rng.Shuffle.NextInt();
            if (state.CurrentRoomCount > 1 && state.CurrentRoom == room)
            {
                state.PopRoom();
                if (state.CurrentRoom is EventRoom ev) NRun.Instance?.ShowEvent(ev);
                return;
            }
            FinishRoom(room);
        }

        /// <summary>The player gives up (or the fight is lost): the run ends in death.</summary>
        public void Die()
        {
            if (_state is not { } state || IsGameOver) return;
            foreach (var p in state.Players) p.Creature.CurrentHp = 0;
            var killer = state.CurrentRoom is CombatRoom c ? c.Encounter?.Id : null;
            if (CombatManager.Instance.IsInProgress) FightHooks.CleanUp();
            EndRun(won: false, killedBy: killer);
        }

        /// <summary>Writes the run's history, drops its save and shows the game-over screen.</summary>
        void EndRun(bool won, ModelId? killedBy)
        {
            if (_state is not { } state || IsGameOver) return;
            var saves = SaveManager.Instance;
            if (NetService.Type != NetGameType.Replay)
            {
                saves.SaveRunHistory(History(state, won, abandoned: false, killedBy));
                if (IsMultiplayer) saves.DeleteCurrentMultiplayerRun(); else saves.DeleteCurrentRun();
                if (won) saves.Progress.Wins++; else saves.Progress.Losses++;
                saves.SaveProgress();
            }
            IsGameOver = true;
            Log.Info(won ? "The run is won." : $"The run is lost{(killedBy != null ? " to " + killedBy : "")}.");
            RunEnded?.Invoke(won);
            NRun.Instance?.ShowGameOver(won);
        }

        public RunHistory History(RunState state, bool won, bool abandoned, ModelId? killedBy) => new()
        {
            StartTime = state.StartTime, RunTime = RunTime, Win = won, WasAbandoned = abandoned, KilledByEncounter = killedBy,
            Ascension = state.AscensionLevel, FloorReached = state.TotalFloor,
            Players = state.Players.Select(p => p.ToSerializable()).ToList(),
            MapPointHistory = state.MapPointHistory.Select(a => a.ToList()).ToList(),
        };

        /// <summary>Abandons the saved run from the main menu: history as abandoned, save deleted.</summary>
        public static bool AbandonSavedRun()
        {
            var saves = SaveManager.Instance;
            if (saves.LoadRunSave() is not { Success: true, SaveData: { } save }) return false;
            var state = RunState.FromSerializable(save);
            saves.SaveRunHistory(new RunHistory
            {
                StartTime = save.StartTime, RunTime = save.RunTime, WasAbandoned = true, Ascension = save.Ascension, FloorReached = state.TotalFloor,
                Players = save.Players, MapPointHistory = save.MapPointHistory,
            });
            saves.DeleteCurrentRun();
            saves.Progress.Abandons++;
            saves.SaveProgress();
            Log.Info($"Abandoned the run {save.StartTime}");
            return true;
        }

        #endregion
    }
}

namespace MegaCrit.Sts2.Core.Events
{
    using MegaCrit.Sts2.Core.Runs;

    /// <summary>Runs the event of the room for every player: their votes on shared events, their own picks at an Ancient.</summary>
    public sealed class EventSynchronizer
    {
        private uint _pageIndex;
        private List<uint?> _playerVotes = new();
        private readonly List<EventModel> _events = new();
        private RunState? _state;
        private EventRoom? _room;

        public event Action<Player>? PlayerVoteChanged;
        /// <summary>Raised after an option was taken (for screens to refresh).</summary>
        public event Action? OptionChosen;

        public IReadOnlyList<EventModel> Events => _events;
        public uint PageIndex => _pageIndex;

        public void Reset()
        {
            _events.Clear();
            _playerVotes.Clear();
            _pageIndex = 0;
            _state = null;
            _room = null;
        }

        public void BeginEvent(EventModel canonical, RunState state)
        {
            Reset();
            _state = state;
            _room = state.CurrentRoom as EventRoom;
            foreach (var p in state.Players)
            {
                var e = canonical.Begin(p, state.Rng.Events);
                e.Attach();
                _events.Add(e);
                _playerVotes.Add(null);
            }
        }

        int SlotOf(Player p) => _state?.Players.IndexOf(p) ?? -1;
        public EventModel GetEventForPlayer(Player player) => _events[SlotOf(player)];
        public EventModel? GetLocalEvent() => _state != null && LocalContext.GetMe(_state) is { } me && SlotOf(me) >= 0 ? _events[SlotOf(me)] : null;

        /// <summary>The local player takes an option: their own pick at an Ancient, or their vote on a shared event.</summary>
        public void ChooseLocalOption(int index)
        {
            var me = (_state != null ? LocalContext.GetMe(_state) : null) ?? throw new InvalidOperationException("no event is running");
            ReceiveOption(me, index);
            RunSync.LocalOption(me, index);
        }

        /// <summary>A player's option: their own pick at an Ancient, or their vote on a shared event.</summary>
        public void ReceiveOption(Player player, int index)
        {
            if (GetEventForPlayer(player) is AncientEventModel) ChoosePersonal(player, index);
            else ReceiveVote(player, index);
        }

        /// <summary>A player's vote (the local one, or one that came over the network).</summary>
        public void ReceiveVote(Player player, int index)
        {
            int slot = SlotOf(player);
            if (slot < 0) return;
            if (index < 0 || index >= _events[slot].CurrentOptions.Count || _events[slot].CurrentOptions[index].IsLocked)
                throw new ArgumentOutOfRangeException(nameof(index), "no such option");
            _playerVotes[slot] = (uint)index;
            PlayerVoteChanged?.Invoke(player);
            if (_playerVotes.All(v => v == (uint)index)) ChooseOptionForSharedEvent((uint)index);
        }

        /// <summary>Every player voted for the same option: it is taken for everyone and the page turns.</summary>
        private void ChooseOptionForSharedEvent(uint index)
        {
            if (_state is not { } state || _events.Count == 0) throw new InvalidOperationException("no event is running");
            if (_events.Any(e => e.IsFinished)) throw new InvalidOperationException("the event is over");
            if (_playerVotes.Any(v => v != index)) throw new InvalidOperationException("the players haven't all chosen this option");
            ModelId? fight = null;
            for (int i = 0; i < _events.Count; i++)
            {
                var option = _events[i].CurrentOptions[(int)index];
                fight ??= option.CombatEncounter;
                state.CurrentMapPointHistoryEntry?.PlayerStats.FirstOrDefault(e => e.PlayerId == state.Players[i].NetId)?.EventChoices
                    .Add(new() { Title = option.HistoryName });
                _events[i].Choose((int)index, state.Players[i]);
            }
            _pageIndex++;
            for (int i = 0; i < _playerVotes.Count; i++) _playerVotes[i] = null;
            OptionChosen?.Invoke();
            if (fight != null && _room != null) RunManager.Instance.EnterEventCombat(_room, fight);
            else if (_events.All(e => e.IsFinished) && _room != null) RunManager.Instance.OnEventFinished(_room);
        }

        internal void ChoosePersonal(Player player, int index)
        {
            if (_state is not { } state) return;
            var e = GetEventForPlayer(player);
            if (e.IsFinished) throw new InvalidOperationException("already chosen");
            var offered = e.CurrentOptions.ToList();
            e.Choose(index, player);
            if (state.CurrentMapPointHistoryEntry?.PlayerStats.FirstOrDefault(h => h.PlayerId == player.NetId) is { } h)
                h.AncientChoices.AddRange(offered.Select(o => new Runs.History.AncientChoiceHistoryEntry { Title = o.Title, WasChosen = o.WasChosen }));
            Log.Info($"{player} took {offered[index].Title?.GetFormattedText()}");
            OptionChosen?.Invoke();
            if (_events.All(x => x.IsFinished) && _room != null) RunManager.Instance.OnEventFinished(_room);
        }
    }
}
