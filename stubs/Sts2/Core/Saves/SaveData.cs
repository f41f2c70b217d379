// Stands in for the game's run save data (SerializableRun and its parts), as written to current_run.save.
using System.Text.Json.Serialization;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using MegaCrit.Sts2.Core.Platform;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs.History;
using MegaCrit.Sts2.Core.Saves.Runs;

namespace MegaCrit.Sts2.Core.Saves
{
    public sealed class SerializableRun : IPacketSerializable
    {
        public int SchemaVersion { get; set; } = 1;
        public long StartTime { get; set; }
        public long SaveTime { get; set; }
        public long RunTime { get; set; }
        public int NumReloads { get; set; }
        public long? DailyTime { get; set; }
        public GameMode GameMode { get; set; }
        public int Ascension { get; set; }
        public PlatformType PlatformType { get; set; }
        public string Seed { get; set; } = "";
        public int CurrentActIndex { get; set; }
        public List<SerializableActModel> Acts { get; set; } = new();
        public List<MapCoord> VisitedMapCoords { get; set; } = new();
        public List<SerializablePlayer> Players { get; set; } = new();
        public SerializableRoom? PreFinishedRoom { get; set; }
        [JsonPropertyName("rng")] public SerializableRunRngSet SerializableRng { get; set; } = new();
        public List<List<MapPointHistoryEntry>> MapPointHistory { get; set; } = new();
        public SerializableRelicGrabBag SharedRelicGrabBag { get; set; } = new();
        public SerializableMapDrawings? MapDrawings { get; set; }

        public void Serialize(PacketWriter writer) => writer.WriteString(JsonSerializationUtility.ToJson(this));

        public void Deserialize(PacketReader reader)
        {
            var copy = JsonSerializationUtility.FromJson<SerializableRun>(reader.ReadString()).SaveData
                ?? throw new InvalidDataException("bad run save in packet");
            foreach (var p in typeof(SerializableRun).GetProperties()) if (p.CanWrite) p.SetValue(this, p.GetValue(copy));
        }
    }
}

namespace MegaCrit.Sts2.Core.Saves.Runs
{
    public sealed class SerializablePlayer
    {
        public ulong NetId { get; set; }
        public ModelId? CharacterId { get; set; }
        public int CurrentHp { get; set; }
        public int MaxHp { get; set; }
        public int Gold { get; set; }
        public int MaxEnergy { get; set; }
        public int MaxPotionSlotCount { get; set; }
        public int BaseOrbSlotCount { get; set; }
        public List<SerializableCard> Deck { get; set; } = new();
        public List<SerializableRelic> Relics { get; set; } = new();
        public List<SerializablePotion> Potions { get; set; } = new();
        public SerializableRelicGrabBag RelicGrabBag { get; set; } = new();
    }

    public sealed class SerializableCard
    {
        public ModelId? Id { get; set; }
        public int FloorAddedToDeck { get; set; }
    }

    public sealed class SerializableRelic { public ModelId? Id { get; set; } }

    public sealed class SerializablePotion
    {
        public ModelId? Id { get; set; }
        public int SlotIndex { get; set; }
    }

    public sealed class SerializableRelicGrabBag
    {
        public Dictionary<string, List<string>> RelicIdLists { get; set; } = new();
    }

    public sealed class SerializableActModel
    {
        public ModelId? Id { get; set; }
        public SerializableActMap? SavedMap { get; set; }
    }

    public sealed class SerializableActMap
    {
        public List<SerializableMapPoint> Points { get; set; } = new();
        public SerializableMapPoint? BossPoint { get; set; }
        public SerializableMapPoint? SecondBossPoint { get; set; }
        public SerializableMapPoint? StartingPoint { get; set; }
    }

    public sealed class SerializableMapPoint
    {
        public MapCoord Coord { get; set; }
        public MapPointType PointType { get; set; }
        public List<MapCoord> Children { get; set; } = new();
    }

    public sealed class SerializableRoom
    {
        public RoomType RoomType { get; set; }
        public bool IsPreFinished { get; set; }
        public ModelId? ModelId { get; set; }
    }

    public sealed class SerializableRunRngSet
    {
        public string Seed { get; set; } = "";
        public Dictionary<string, int> Counters { get; set; } = new();
    }

    public sealed class SerializableMapDrawings
    {
        public List<List<float>> Lines { get; set; } = new();
    }
}
