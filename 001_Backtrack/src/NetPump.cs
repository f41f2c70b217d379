using Godot;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Multiplayer.Game;

namespace Backtrack;

/// <summary>
/// Services the connection every frame while it is connected.
/// </summary>
public sealed partial class NetPump : Control
{
    private readonly INetGameService _net;

    /// <summary>
    /// Godot creates nodes through this constructor; a pump made this way has no service and does
    /// nothing.
    /// </summary>
    public NetPump() { }

    internal NetPump(INetGameService net) => _net = net;

    public override void _Process(double delta)
    {
        // A missing or disconnected service is skipped each frame instead of updated.
        try { if (_net is { IsConnected: true }) _net.Update(); }
        // Servicing the connection happens every frame, so a failure is logged rather than thrown.
        catch (Exception err) { Log.Error($"[Backtrack] Servicing the connection failed: {err}"); }
    }
}
