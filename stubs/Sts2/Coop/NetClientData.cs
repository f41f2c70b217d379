// Stands in for the game's record of a player connected to the host (MegaCrit.Sts2.Core.Entities.Multiplayer.NetClientData).
using MegaCrit.Sts2.Core.Platform;

namespace MegaCrit.Sts2.Core.Entities.Multiplayer;

/// <summary>A player connected to the host.</summary>
public class NetClientData
{
    public ulong NetId { get; init; }
    public string Name { get; init; } = "";

    /// <summary>A joining player's name becomes the platform's name for that id.</summary>
    internal static void Remember(ulong netId, string name) => PlatformUtil.RememberName(netId, name);
    public override string ToString() => $"{Name} ({NetId})";
}
