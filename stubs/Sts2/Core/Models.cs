// Stands in for the game's content models (cards, relics, potions, characters, acts, encounters, events) and their database.
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Rooms;

namespace MegaCrit.Sts2.Core.Models
{
    public sealed record ModelId(string Category, string Entry)
    {
        public override string ToString() => $"{Category}.{Entry}";
        public static ModelId Deserialize(string text)
        {
            var dot = text.IndexOf('.');
            return dot < 0 ? new ModelId("", text) : new ModelId(text[..dot], text[(dot + 1)..]);
        }
    }

    public abstract class AbstractModel
    {
        public ModelId Id { get; init; } = new("", "");
        protected T Copy<T>() where T : AbstractModel => (T)MemberwiseClone();
    }

    public sealed class CharacterModel : AbstractModel
    {
        public LocString Title => new("characters", Id.Entry + ".title");
        public int StartingHp { get; init; }
        public int StartingGold { get; init; }
        public int MaxEnergy { get; init; } = 3;
        public string[] StartingDeck { get; init; } = Array.Empty<string>();
        public string StartingRelic { get; init; } = "";
    }

    public sealed class ActModel : AbstractModel
    {
        public LocString Title => new("acts", Id.Entry + ".title");
        public int Floors { get; init; } = 7;
        public int GetNumberOfFloors(bool multiplayer) => Floors;
    }

    public sealed class CardModel : AbstractModel
    {
        public string Title => new LocString("cards", Id.Entry + ".title").GetFormattedText();
        public int Cost { get; init; }
        public int Damage { get; init; }
        public int Block { get; init; }
        public bool Colorless { get; init; }
        public int Price { get; init; } = 50;
        public int FloorAddedToDeck { get; set; }
        public CardModel ToMutable() => Copy<CardModel>();
    }

    public sealed class RelicModel : AbstractModel
    {
        public LocString Title => new("relics", Id.Entry + ".title");
        public LocString DynamicDescription => new("relics", Id.Entry + ".description");
        public int Price { get; init; } = 150;
        public int MaxHpBonus { get; init; }
        public int GoldBonus { get; init; }
        public RelicModel ToMutable() => Copy<RelicModel>();
    }

    public sealed class PotionModel : AbstractModel
    {
        public LocString Title => new("potions", Id.Entry + ".title");
        public int Heal { get; init; }
        public int Damage { get; init; }
        public int Block { get; init; }
        public int Price { get; init; } = 50;
        public PotionModel ToMutable() => Copy<PotionModel>();
    }

    public sealed class EncounterModel : AbstractModel
    {
        public LocString Title => new("encounters", Id.Entry + ".title");
        public RoomType RoomType { get; init; }
        public int MonsterHp { get; init; }
        public int MonsterDamage { get; init; }
        public int GoldReward { get; init; }
    }

    /// <summary>One option of an event: what it says and what it does to the player who takes it.</summary>
    public sealed class EventOption
    {
        public LocString? Title { get; init; }
        public LocString? HistoryName { get; init; }
        public bool IsLocked { get; init; }
        public bool WasChosen { get; set; }
        public Action<Player>? Effect { get; init; }
        /// <summary>Index of the page this option leads to, or null when it ends the event.</summary>
        public int? NextPage { get; init; }
        /// <summary>A fight this option starts inside the event (the event ends when it is won).</summary>
        public ModelId? CombatEncounter { get; init; }
    }

    public class EventModel : AbstractModel
    {
        public LocString Title => new("events", Id.Entry + ".title");
        public bool IsFinished { get; protected set; }
        /// <summary>The pages of the event, each a list of options; built for the run when the event starts.</summary>
        public List<List<EventOption>> Pages { get; protected set; } = new();
        public int PageIndex { get; protected set; }
        public IReadOnlyList<EventOption> CurrentOptions => IsFinished || Pages.Count == 0 ? Array.Empty<EventOption>() : Pages[PageIndex];

        /// <summary>Sets up the options for this run (a copy of the canonical model).</summary>
        public virtual EventModel Begin(Player player, Rng.Rng rng)
        {
            var e = (EventModel)MemberwiseClone();
            e.IsFinished = false; e.PageIndex = 0;
            e.Pages = BuildPages(player, rng);
            return e;
        }

        protected virtual List<List<EventOption>> BuildPages(Player player, Rng.Rng rng) => new()
        {
            new()
            {
                new() { Title = new("events", Id.Entry + ".pray"), HistoryName = new("events", Id.Entry + ".pray"), Effect = p => { p.Gold += 40; p.Creature.CurrentHp = Math.Max(1, p.Creature.CurrentHp - 6); } },
                new() { Title = new("events", Id.Entry + ".rest"), HistoryName = new("events", Id.Entry + ".rest"), Effect = p => p.Creature.CurrentHp = Math.Min(p.Creature.MaxHp, p.Creature.CurrentHp + 10) },
                new() { Title = new("events", Id.Entry + ".desecrate"), HistoryName = new("events", Id.Entry + ".desecrate"), CombatEncounter = new ModelId("ENCOUNTER", "SLIMES"), NextPage = 1 },
                new() { Title = new("events", Id.Entry + ".leave"), HistoryName = new("events", Id.Entry + ".leave") },
            },
            new()
            {
                new() { Title = new("events", Id.Entry + ".leave"), HistoryName = new("events", Id.Entry + ".after_fight") },
            },
        };

        /// <summary>While the event runs it listens for its room being left, and then ends.</summary>
        internal void Attach() => Runs.RunManager.Instance.RoomExited += OnRoomExited;
        void OnRoomExited()
        {
            Runs.RunManager.Instance.RoomExited -= OnRoomExited;
            IsFinished = true;
        }

        /// <summary>Applies the option; returns true when the event is over.</summary>
        public bool Choose(int index, Player player)
        {
            var option = CurrentOptions[index];
            option.WasChosen = true;
            option.Effect?.Invoke(player);
            if (option.NextPage is { } next) PageIndex = next; else IsFinished = true;
            return IsFinished;
        }

        public void GoToPage(int page) { PageIndex = page; }
    }

    /// <summary>The Ancient at the start of an act: offers relics from the run's ancient pool, one to take.</summary>
    public sealed class AncientEventModel : EventModel
    {
        public string[] RelicPool { get; init; } = Array.Empty<string>();

        protected override List<List<EventOption>> BuildPages(Player player, Rng.Rng rng)
        {
            var pool = RelicPool.ToList();
            var offered = new List<EventOption>();
            for (int i = 0; i < 3 && pool.Count > 0; i++)
            {
                var id = pool[rng.NextInt(pool.Count)];
                pool.Remove(id);
                var relic = ModelDb.GetById<RelicModel>(new ModelId("RELIC", id));
                offered.Add(new EventOption { Title = relic.Title, HistoryName = relic.Title, Effect = p => p.AddRelic(relic.ToMutable()) });
            }
            return new() { offered };
        }
    }

    public static class ModelDb
    {
        static readonly Dictionary<ModelId, AbstractModel> All = new();
        static void Add(AbstractModel m) => All[m.Id] = m;
        static ModelId Id(string category, string entry) => new(category, entry);

        public static T? GetByIdOrNull<T>(ModelId id) where T : AbstractModel => All.TryGetValue(id, out var m) ? m as T : null;
        public static T GetById<T>(ModelId id) where T : AbstractModel =>
            GetByIdOrNull<T>(id) ?? throw new KeyNotFoundException($"No {typeof(T).Name} with id {id}");
        public static IEnumerable<T> AllOf<T>() where T : AbstractModel => All.Values.OfType<T>();
        public static CardModel Card(string entry) => GetById<CardModel>(Id("CARD", entry));
        public static RelicModel Relic(string entry) => GetById<RelicModel>(Id("RELIC", entry));
        public static PotionModel Potion(string entry) => GetById<PotionModel>(Id("POTION", entry));

        /// <summary>The game's content, with its English text.</summary>
        static ModelDb()
        {
            var text = new Dictionary<string, Dictionary<string, string>>();
            void T(string table, string key, string value) { if (!text.TryGetValue(table, out var t)) text[table] = t = new(); t[key] = value; }

            Add(new CharacterModel { Id = Id("CHARACTER", "WANDERER"), StartingHp = 70, StartingGold = 99, StartingRelic = "EMBER_HEART",
                StartingDeck = new[] { "STRIKE", "STRIKE", "STRIKE", "STRIKE", "STRIKE", "DEFEND", "DEFEND", "DEFEND", "DEFEND", "BASH" } });
            T("characters", "WANDERER.title", "The Wanderer");
            Add(new ActModel { Id = Id("ACT", "OUTSKIRTS"), Floors = 7 }); T("acts", "OUTSKIRTS.title", "The Outskirts");
            Add(new ActModel { Id = Id("ACT", "DEPTHS"), Floors = 7 }); T("acts", "DEPTHS.title", "The Depths");
            foreach (var (e, name, cost, dmg, blk, cl) in new[] {
                ("STRIKE", "Strike", 1, 6, 0, false), ("DEFEND", "Defend", 1, 0, 5, false), ("BASH", "Bash", 2, 8, 0, false),
                ("CLEAVE", "Cleave", 1, 8, 0, false), ("IRON_WAVE", "Iron Wave", 1, 5, 5, false), ("QUICK_JAB", "Quick Jab", 0, 4, 0, false),
                ("FLASH", "Flash", 0, 3, 3, true), ("BULWARK", "Bulwark", 2, 0, 12, false) })
            { Add(new CardModel { Id = Id("CARD", e), Cost = cost, Damage = dmg, Block = blk, Colorless = cl, Price = cl ? 80 : 50 }); T("cards", e + ".title", name); }
            foreach (var (e, name, desc, hp, gold) in new[] {
                ("EMBER_HEART", "Ember Heart", "Heal 6 HP at the end of each fight.", 0, 0), ("GOLDEN_IDOL", "Golden Idol", "Gain 100 gold.", 0, 100),
                ("IRON_ANCHOR", "Iron Anchor", "Raise your max HP by 8.", 8, 0), ("LANTERN", "Lantern", "A warm light.", 0, 0),
                ("WHETSTONE", "Whetstone", "Sharpens your blades.", 0, 0), ("SEED_POUCH", "Seed Pouch", "Raise your max HP by 4 and gain 30 gold.", 4, 30),
                ("OLD_COIN", "Old Coin", "Gain 60 gold.", 0, 60) })
            { Add(new RelicModel { Id = Id("RELIC", e), MaxHpBonus = hp, GoldBonus = gold }); T("relics", e + ".title", name); T("relics", e + ".description", desc); }
            foreach (var (e, name, heal, dmg, blk) in new[] { ("HEALTH_POTION", "Health Potion", 12, 0, 0), ("FIRE_POTION", "Fire Potion", 0, 20, 0), ("BLOCK_POTION", "Block Potion", 0, 0, 12) })
            { Add(new PotionModel { Id = Id("POTION", e), Heal = heal, Damage = dmg, Block = blk }); T("potions", e + ".title", name); }
            foreach (var (e, name, type, hp, dmg, gold) in new[] {
                ("SLIMES", "Slimes", RoomType.Monster, 18, 5, 15), ("BANDITS", "Bandits", RoomType.Monster, 24, 6, 20),
                ("BEETLE", "Giant Beetle", RoomType.Elite, 40, 9, 35), ("WARDEN", "The Warden", RoomType.Boss, 70, 11, 100) })
            { Add(new EncounterModel { Id = Id("ENCOUNTER", e), RoomType = type, MonsterHp = hp, MonsterDamage = dmg, GoldReward = gold }); T("encounters", e + ".title", name); }
            Add(new EventModel { Id = Id("EVENT", "SHRINE") });
            T("events", "SHRINE.title", "Roadside Shrine"); T("events", "SHRINE.pray", "Pray (lose 6 HP, gain 40 gold)");
            T("events", "SHRINE.rest", "Rest (heal 10 HP)"); T("events", "SHRINE.desecrate", "Desecrate (fight its guardians)"); T("events", "SHRINE.after_fight", "Leave the ruined shrine"); T("events", "SHRINE.leave", "Leave");
            Add(new AncientEventModel { Id = Id("EVENT", "ELDER"), RelicPool = new[] { "GOLDEN_IDOL", "IRON_ANCHOR", "LANTERN", "WHETSTONE", "SEED_POUCH", "OLD_COIN" } });
            T("events", "ELDER.title", "The Elder");
            T("main_menu_ui", "CONTINUE", "Continue"); T("main_menu_ui", "NEW_RUN", "New Run"); T("main_menu_ui", "ABANDON_RUN", "Abandon Run");
            T("main_menu_ui", "MULTIPLAYER", "Multiplayer"); T("main_menu_ui", "QUIT", "Quit");
            foreach (var (table, entries) in text) LocManager.Builtin[table] = entries;
        }
    }
}

namespace MegaCrit.Sts2.Core.Localization
{
    public sealed class LocString(string table, string key)
    {
        public string LocTable { get; } = table;
        public string LocEntryKey { get; } = key;
        public string GetFormattedText() => LocManager.Instance?.Lookup(LocTable, LocEntryKey) ?? LocEntryKey;
        public override string ToString() => GetFormattedText();
    }

    public sealed class LocTable(string name)
    {
        public string Name { get; } = name;
        readonly Dictionary<string, string> _entries = new();
        public void MergeWith(Dictionary<string, string> entries) { foreach (var (k, v) in entries) _entries[k] = v; }
        public bool TryGet(string key, out string value) => _entries.TryGetValue(key, out value!);
    }

    public sealed class LocManager
    {
        internal static readonly Dictionary<string, Dictionary<string, string>> Builtin = new();
        public static LocManager? Instance { get; private set; }
        readonly Dictionary<string, LocTable> _tables = new();
        event Action? LocaleChanged;
        public string Language { get; private set; } = "eng";

        public static void Initialize()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Models.ModelDb).TypeHandle);
            Instance = new LocManager();
            Instance.LoadTables();
        }

        void LoadTables()
        {
            _tables.Clear();
            foreach (var (name, entries) in Builtin) GetTable(name).MergeWith(entries);
        }

        public LocTable GetTable(string name) => _tables.TryGetValue(name, out var t) ? t : _tables[name] = new LocTable(name);
        public string? Lookup(string table, string key) => _tables.TryGetValue(table, out var t) && t.TryGet(key, out var v) ? v : null;
        public void SubscribeToLocaleChange(Action handler) => LocaleChanged += handler;
        public void UnsubscribeToLocaleChange(Action handler) => LocaleChanged -= handler;

        /// <summary>Reloads the tables for a language; subscribers re-add what they merged.</summary>
        public void SetLanguage(string language)
        {
            Language = language;
            LoadTables();
            LocaleChanged?.Invoke();
        }
    }
}
