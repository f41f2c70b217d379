// Stands in for the game's map, rooms, RNG, players and merchant stock.
using System.Reflection;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves.Runs;

namespace MegaCrit.Sts2.Core.Map
{
    public readonly record struct MapCoord(int col, int row);

    public enum MapPointType { Unassigned, Unknown, Shop, Treasure, RestSite, Monster, Elite, Boss, Ancient }

    public sealed class MapPoint(MapCoord coord, MapPointType type)
    {
        public MapCoord Coord { get; } = coord;
        public MapPointType PointType { get; set; } = type;
        public List<MapCoord> Children { get; } = new();
        public SerializableMapPoint ToSerializable() => new() { Coord = Coord, PointType = PointType, Children = Children.ToList() };
        public static MapPoint FromSerializable(SerializableMapPoint p) { var m = new MapPoint(p.Coord, p.PointType); m.Children.AddRange(p.Children); return m; }
    }

    /// <summary>One act's map: an Ancient at the start, rows of rooms (3 columns), and the boss.</summary>
    public sealed class ActMap
    {
        public const int Columns = 3;
        public List<MapPoint> Points { get; } = new();
        public MapPoint? StartingPoint { get; private set; }
        public MapPoint? BossPoint { get; private set; }
        public MapPoint? SecondBossPoint { get; private set; }
        public IEnumerable<MapPoint> AllPoints => Points.Concat(new[] { StartingPoint, BossPoint, SecondBossPoint }.OfType<MapPoint>());
        public MapPoint? Get(MapCoord c) => AllPoints.FirstOrDefault(p => p.Coord == c);
        public int BossRow => BossPoint?.Coord.row ?? 0;

        /// <summary>Row 0: the Ancient; rows 1..floors-2: three rooms each (a fight, an unknown room and a shop or elite/rest), shuffled by the map stream; the last row: the boss.</summary>
        public static ActMap Generate(int floors, Rng.Rng rng)
        {
            var map = new ActMap { StartingPoint = new MapPoint(new(1, 0), MapPointType.Ancient) };
            var rows = new List<List<MapPoint>> { new() { map.StartingPoint } };
            for (int row = 1; row < floors - 1; row++)
            {
                var kinds = new List<MapPointType> { MapPointType.Monster, MapPointType.Unknown, row % 3 == 0 ? MapPointType.Elite : row % 2 == 0 ? MapPointType.RestSite : MapPointType.Shop };
                var line = new List<MapPoint>();
                for (int col = 0; col < Columns; col++)
                {
                    var kind = kinds[rng.NextInt(kinds.Count)];
                    kinds.Remove(kind);
                    line.Add(new MapPoint(new(col, row), kind));
                }
                map.Points.AddRange(line);
                rows.Add(line);
            }
            map.BossPoint = new MapPoint(new(1, floors - 1), MapPointType.Boss);
            rows.Add(new() { map.BossPoint });
            for (int r = 0; r + 1 < rows.Count; r++)
                foreach (var p in rows[r])
                    foreach (var q in rows[r + 1])
                        if (rows[r].Count == 1 || rows[r + 1].Count == 1 || Math.Abs(p.Coord.col - q.Coord.col) <= 1) p.Children.Add(q.Coord);
            return map;
        }

        public SerializableActMap ToSerializable() => new()
        {
            Points = Points.Select(p => p.ToSerializable()).ToList(),
            StartingPoint = StartingPoint?.ToSerializable(), BossPoint = BossPoint?.ToSerializable(), SecondBossPoint = SecondBossPoint?.ToSerializable(),
        };

        public static ActMap FromSerializable(SerializableActMap s)
        {
            var map = new ActMap();
            map.Points.AddRange(s.Points.Select(MapPoint.FromSerializable));
            if (s.StartingPoint != null) map.StartingPoint = MapPoint.FromSerializable(s.StartingPoint);
            if (s.BossPoint != null) map.BossPoint = MapPoint.FromSerializable(s.BossPoint);
            if (s.SecondBossPoint != null) map.SecondBossPoint = MapPoint.FromSerializable(s.SecondBossPoint);
            return map;
        }
    }
}

namespace MegaCrit.Sts2.Core.Rng
{
    /// <summary>A named random stream: the run seed, the stream's name and how many numbers it has given decide the next one.</summary>
    public sealed class Rng(string seed, string name, int counter = 0)
    {
        public string Name { get; } = name;
        public int Counter { get; private set; } = counter;
        readonly ulong _base = Hash(seed + "/" + name);

        static ulong Hash(string s) { ulong h = 14695981039346656037; foreach (char c in s) h = (h ^ c) * 1099511628211; return h; }

        /// <summary>A non-negative number; advances the counter.</summary>
        public int NextInt()
        {
            ulong z = _base + (ulong)(++Counter) * 0x9E3779B97F4A7C15;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9; z = (z ^ (z >> 27)) * 0x94D049BB133111EB; z ^= z >> 31;
            return (int)(z & 0x7FFFFFFF);
        }
        public int NextInt(int maxExclusive) => maxExclusive <= 1 ? 0 : NextInt() % maxExclusive;
    }
}

namespace MegaCrit.Sts2.Core.Rooms
{
    public enum RoomType { Monster, Elite, Boss, Event, Shop, Treasure, RestSite, Map }

    public abstract class AbstractRoom
    {
        public abstract RoomType RoomType { get; }
        public bool IsPreFinished { get; set; }
        public virtual ModelId? ModelId => null;

        public SerializableRoom ToSerializable() => new() { RoomType = RoomType, IsPreFinished = IsPreFinished, ModelId = ModelId };

        /// <summary>The room a save was made in (null when the save was made on the map).</summary>
        public static AbstractRoom? FromSerializable(SerializableRoom? save, RunState state)
        {
            if (save == null) return null;
            AbstractRoom room = save.RoomType switch
            {
                RoomType.Monster or RoomType.Elite or RoomType.Boss => new CombatRoom(save.ModelId is { } e ? ModelDb.GetByIdOrNull<EncounterModel>(e) : null, save.RoomType),
                RoomType.Event => new EventRoom(save.ModelId is { } ev ? ModelDb.GetByIdOrNull<EventModel>(ev) : null),
                RoomType.Shop => new MerchantRoom(),
                RoomType.RestSite => new RestSiteRoom(),
                _ => new MapRoom(),
            };
            room.IsPreFinished = save.IsPreFinished;
            return room;
        }
    }

    public sealed class CombatRoom(EncounterModel? encounter, RoomType type) : AbstractRoom
    {
        public EncounterModel? Encounter { get; } = encounter;
        public override RoomType RoomType { get; } = type;
        public override ModelId? ModelId => Encounter?.Id;
        /// <summary>The event this fight started from, or null for a fight on the map.</summary>
        public ModelId? ParentEventId { get; init; }
    }

    public sealed class EventRoom(EventModel? model) : AbstractRoom
    {
        public EventModel? CanonicalEvent { get; } = model;
        public override RoomType RoomType => RoomType.Event;
        public override ModelId? ModelId => CanonicalEvent?.Id;
    }

    public sealed class MerchantRoom : AbstractRoom { public override RoomType RoomType => RoomType.Shop; }
    public sealed class RestSiteRoom : AbstractRoom { public override RoomType RoomType => RoomType.RestSite; }
    public sealed class MapRoom : AbstractRoom { public override RoomType RoomType => RoomType.Map; }
}

namespace MegaCrit.Sts2.Core.Entities.Players
{
    public sealed class Player
    {
        public Player(ulong netId, CharacterModel character, IRunState runState, int maxHp, int currentHp)
        {
            NetId = netId; Character = character; RunState = runState;
            Creature = new Creature(maxHp, currentHp, PlatformName(netId));
        }
        static string PlatformName(ulong id) => Platform.PlatformUtil.GetPlayerNameRaw(Platform.PlatformType.None, id);

        public ulong NetId { get; }
        public CharacterModel Character { get; }
        public IRunState RunState { get; internal set; }
        public Creature Creature { get; }
        public PlayerCombatState? PlayerCombatState { get; set; }
        public int Gold { get; set; }
        public int MaxEnergy { get; set; } = 3;
        public int MaxPotionSlotCount { get; set; } = 3;
        public int BaseOrbSlotCount { get; set; }
        public List<CardModel> Deck { get; } = new();
        public List<RelicModel> Relics { get; } = new();
        public List<PotionModel?> Potions { get; } = new();
        public RelicGrabBag RelicGrabBag { get; } = new();

        public PotionModel? GetPotionAtSlotIndex(int slot) => slot >= 0 && slot < Potions.Count ? Potions[slot] : null;
        public void DiscardPotionAtSlotIndex(int slot) { if (slot >= 0 && slot < Potions.Count) Potions[slot] = null; }
        public bool AddPotion(PotionModel potion)
        {
            while (Potions.Count < MaxPotionSlotCount) Potions.Add(null);
            int free = Potions.IndexOf(null);
            if (free < 0) return false;
            Potions[free] = potion;
            return true;
        }

        public void AddRelic(RelicModel relic)
        {
            Relics.Add(relic);
            Creature.MaxHp += relic.MaxHpBonus;
            Creature.CurrentHp += relic.MaxHpBonus;
            Gold += relic.GoldBonus;
            RelicGrabBag.Remove(relic);
            (RunState as RunState)?.SharedRelicGrabBag.Remove(relic);
        }

        public SerializablePlayer ToSerializable() => new()
        {
            NetId = NetId, CharacterId = Character.Id, CurrentHp = Creature.CurrentHp, MaxHp = Creature.MaxHp, Gold = Gold,
            MaxEnergy = MaxEnergy, MaxPotionSlotCount = MaxPotionSlotCount, BaseOrbSlotCount = BaseOrbSlotCount,
            Deck = Deck.Select(c => new SerializableCard { Id = c.Id, FloorAddedToDeck = c.FloorAddedToDeck }).ToList(),
            Relics = Relics.Select(r => new SerializableRelic { Id = r.Id }).ToList(),
            Potions = Potions.Select((p, i) => (p, i)).Where(x => x.p != null).Select(x => new SerializablePotion { Id = x.p!.Id, SlotIndex = x.i }).ToList(),
            RelicGrabBag = RelicGrabBag.ToSerializable(),
        };

        public static Player FromSerializable(SerializablePlayer s, IRunState run)
        {
            var character = ModelDb.GetById<CharacterModel>(s.CharacterId ?? throw new InvalidDataException("player without character"));
            var p = new Player(s.NetId, character, run, s.MaxHp, s.CurrentHp)
            { Gold = s.Gold, MaxEnergy = s.MaxEnergy, MaxPotionSlotCount = s.MaxPotionSlotCount, BaseOrbSlotCount = s.BaseOrbSlotCount };
            foreach (var c in s.Deck) { var card = ModelDb.GetById<CardModel>(c.Id!).ToMutable(); card.FloorAddedToDeck = c.FloorAddedToDeck; p.Deck.Add(card); }
            p.Relics.AddRange(s.Relics.Select(r => ModelDb.GetById<RelicModel>(r.Id!).ToMutable()));
            while (p.Potions.Count < p.MaxPotionSlotCount) p.Potions.Add(null);
            foreach (var potion in s.Potions)
                if (potion.SlotIndex >= 0 && potion.SlotIndex < p.Potions.Count) p.Potions[potion.SlotIndex] = ModelDb.GetById<PotionModel>(potion.Id!).ToMutable();
            p.RelicGrabBag.Load(s.RelicGrabBag);
            return p;
        }

        public override string ToString() => $"{Creature.Name} ({NetId})";
    }

    /// <summary>Relics still to be found, by rarity bag.</summary>
    public sealed class RelicGrabBag
    {
        public Dictionary<string, List<string>> Bags { get; } = new();
        public void Remove(RelicModel relic) { foreach (var bag in Bags.Values) bag.Remove(relic.Id.ToString()); }
        public string? Pull(string bag, Rng.Rng rng)
        {
            if (!Bags.TryGetValue(bag, out var list) || list.Count == 0) return null;
            var id = list[rng.NextInt(list.Count)];
            list.Remove(id);
            return id;
        }
        public void Load(SerializableRelicGrabBag s) { Bags.Clear(); foreach (var (k, v) in s.RelicIdLists) Bags[k] = v.ToList(); }
        public SerializableRelicGrabBag ToSerializable() => new() { RelicIdLists = Bags.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()) };
        public static RelicGrabBag Fresh(Rng.Rng rng)
        {
            var bag = new RelicGrabBag();
            var ids = ModelDb.AllOf<RelicModel>().Where(r => r.Id.Entry != "EMBER_HEART").Select(r => r.Id.ToString()).OrderBy(_ => rng.NextInt()).ToList();
            bag.Bags["common"] = ids;
            return bag;
        }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Cards
{
    public sealed class CardCreationResult(CardModel card)
    {
        public CardModel Card { get; } = card;
    }
}

namespace MegaCrit.Sts2.Core.Entities.Merchant
{
    using MegaCrit.Sts2.Core.Entities.Players;

    public abstract class MerchantEntry
    {
        private int _cost;
        protected MerchantEntry(int cost) { _cost = cost; }
        public int Cost => _cost;
        public bool IsStocked { get; protected set; } = true;
        public abstract string Describe();
        /// <summary>Gives the item to the player for its cost; false when it can't be bought.</summary>
        public bool Purchase(Player player)
        {
            if (!IsStocked || player.Gold < _cost || !Give(player)) return false;
            player.Gold -= _cost;
            IsStocked = false;
            return true;
        }
        protected abstract bool Give(Player player);
    }

    public sealed class MerchantCardEntry(CardCreationResult card, bool onSale, int cost) : MerchantEntry(cost)
    {
        public CardCreationResult? CreationResult { get; private set; } = card;
        public bool IsOnSale { get; private set; } = onSale;
        public override string Describe() => $"{CreationResult?.Card.Title}{(IsOnSale ? " (sale)" : "")} - {Cost}g";
        protected override bool Give(Player player)
        {
            if (CreationResult is not { } c) return false;
            player.Deck.Add(c.Card);
            return true;
        }
    }

    public sealed class MerchantRelicEntry(RelicModel relic, int cost) : MerchantEntry(cost)
    {
        public RelicModel? Model { get; private set; } = relic;
        public override string Describe() => $"{Model?.Title.GetFormattedText()} - {Cost}g";
        protected override bool Give(Player player) { if (Model == null) return false; player.AddRelic(Model); return true; }
    }

    public sealed class MerchantPotionEntry(PotionModel potion, int cost) : MerchantEntry(cost)
    {
        public PotionModel? Model { get; private set; } = potion;
        public override string Describe() => $"{Model?.Title.GetFormattedText()} - {Cost}g";
        protected override bool Give(Player player) => Model != null && player.AddPotion(Model);
    }

    public sealed class MerchantInventory
    {
        public MerchantInventory(Player player) { Player = player; }
        public Player Player { get; }
        public List<MerchantCardEntry> CharacterCardEntries { get; } = new();
        public List<MerchantCardEntry> ColorlessCardEntries { get; } = new();
        public List<MerchantRelicEntry> RelicEntries { get; } = new();
        public List<MerchantPotionEntry> PotionEntries { get; } = new();
        public IEnumerable<MerchantEntry> AllEntries => CharacterCardEntries.Cast<MerchantEntry>().Concat(ColorlessCardEntries).Concat(RelicEntries).Concat(PotionEntries);

        /// <summary>The stock for this player, drawn from the run's shop stream.</summary>
        public static MerchantInventory Generate(Player player, RunState run, Rng.Rng rng)
        {
            var inv = new MerchantInventory(player);
            var cards = ModelDb.AllOf<CardModel>().Where(c => !c.Colorless).OrderBy(c => c.Id.Entry).ToList();
            int sale = rng.NextInt(3);
            for (int i = 0; i < 3; i++)
            {
                var card = run.CreateCard(cards[rng.NextInt(cards.Count)], player);
                inv.CharacterCardEntries.Add(new MerchantCardEntry(new CardCreationResult(card), i == sale, i == sale ? card.Price / 2 : card.Price));
            }
            foreach (var c in ModelDb.AllOf<CardModel>().Where(c => c.Colorless))
                inv.ColorlessCardEntries.Add(new MerchantCardEntry(new CardCreationResult(run.CreateCard(c, player)), false, c.Price));
            for (int i = 0; i < 2; i++)
                if (run.SharedRelicGrabBag.Pull("common", rng) is { } id)
                {
                    var relic = ModelDb.GetById<RelicModel>(ModelId.Deserialize(id)).ToMutable();
                    inv.RelicEntries.Add(new MerchantRelicEntry(relic, relic.Price));
                }
            var potions = ModelDb.AllOf<PotionModel>().OrderBy(p => p.Id.Entry).ToList();
            for (int i = 0; i < 2; i++) { var p = potions[rng.NextInt(potions.Count)].ToMutable(); inv.PotionEntries.Add(new MerchantPotionEntry(p, p.Price)); }
            return inv;
        }
    }

    /// <summary>The merchant of the room the run is in.</summary>
    public sealed class MerchantSynchronizer
    {
        readonly Dictionary<ulong, MerchantInventory> _inventories = new();
        public void Open(IEnumerable<MerchantInventory> inventories) { _inventories.Clear(); foreach (var i in inventories) _inventories[i.Player.NetId] = i; }
        public void Close() => _inventories.Clear();
        public MerchantInventory GetLocalInventory()
        {
            var me = Context.LocalContext.NetId;
            return _inventories.TryGetValue(me ?? 0, out var inv) ? inv : _inventories.Values.FirstOrDefault()
                ?? throw new InvalidOperationException("no merchant is open");
        }
        public MerchantInventory? GetInventory(ulong netId) => _inventories.GetValueOrDefault(netId);
    }
}
