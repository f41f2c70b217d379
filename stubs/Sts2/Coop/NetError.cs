// Stands in for the game's disconnect reasons (MegaCrit.Sts2.Core.Multiplayer.NetError).
namespace MegaCrit.Sts2.Core.Multiplayer;

public enum NetError { Quit, HostLeft, Kicked, ConnectionLost }
