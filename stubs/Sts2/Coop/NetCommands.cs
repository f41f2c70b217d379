// Stands in for the game's co-op console commands: `host PORT`, `join PORT`, `peers`, `leave`.
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Multiplayer.Game.Lobby;
using MegaCrit.Sts2.Core.Platform;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;

namespace MegaCrit.Sts2.Core.Multiplayer;

public static class NetCommands
{
    /// <summary>Runs a typed co-op command; false when the line isn't one.</summary>
    public static bool Run(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        int port = words.Length > 1 && int.TryParse(words[1], out var p) ? p : 0;
        try
        {
            switch (words[0])
            {
                case "host":
                    // The co-op save in the slot, if there is one, is what the lobby loads.
                    var load = SaveManager.Instance.LoadAndCanonicalizeMultiplayerRunSave(PlatformUtil.GetLocalPlayerId(PlatformType.None));
                    var lobby = LoadRunLobby.StartHost(load.Success ? load.SaveData : null, port);
                    Console.WriteLine($"hosting on 127.0.0.1:{((NetHostGameService)lobby.NetService).Port} " +
                        (lobby.Run == null ? "(new run)" : $"(run {lobby.Run.StartTime})"));
                    return true;
                case "join":
                    LoadRunLobby.Join(port);
                    Console.WriteLine($"joining 127.0.0.1:{(port == 0 ? LoadRunLobby.DefaultPort : port)}");
                    return true;
                case "peers":
                    var net = LoadRunLobby.Current?.NetService ?? RunManager.Instance.NetService;
                    Console.WriteLine($"net {net.Type} id {net.NetId} connected={net.IsConnected}");
                    if (net is NetHostGameService host)
                        foreach (var peer in host.ConnectedPeers) Console.WriteLine($"peer {peer.NetId} {peer.Name}");
                    if (net is NetClientGameService client)
                        foreach (var (id, name) in client.Peers) Console.WriteLine($"peer {id} {name}");
                    return true;
                case "leave":
                    if (LoadRunLobby.Current is { } open) open.Close();
                    else RunManager.Instance.NetService.Disconnect(NetError.Quit);
                    Console.WriteLine("left");
                    return true;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"{words[0]} failed: {e.Message}");
            return true;
        }
        return false;
    }
}
