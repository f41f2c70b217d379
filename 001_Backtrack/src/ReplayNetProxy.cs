using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using MegaCrit.Sts2.Core.Multiplayer.Game;

namespace Backtrack;

// Wraps the game's net service while one of our replays is on screen: the game type reads as a
// replay, and every other call goes on to the live service as it is.
public class ReplayNetProxy : DispatchProxy
{
    // The game type this proxy reports.
    private static readonly NetGameType ReplayType = Enum.Parse<NetGameType>("Replay");

    // The live service the proxy forwards to.
    private INetGameService _live;

    /// <summary>
    /// Called once per live service; every member except the game type goes on to the one passed
    /// here.
    /// </summary>
    internal static INetGameService Wrap(INetGameService live)
    {
        // Create returns an instance of a type built at runtime that derives from this class, so
        // the cast reaches _live; it must be set before the proxy is handed out.
        var proxy = Create<INetGameService, ReplayNetProxy>();
        ((ReplayNetProxy)proxy)._live = live;
        return proxy;
    }

    protected override object Invoke(MethodInfo targetMethod, object[] args)
    {
        if (targetMethod == null)
            return null;
        // The game type is the one thing answered here.
        if (targetMethod.Name == "get_Type")
            return ReplayType;

        // Forward everything else untouched.
        try
        {
            return targetMethod.Invoke(_live, args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            // Rethrow the real exception rather than the reflection wrapper.
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            // Not reached, since Throw above always throws; C# still needs this path to end.
            throw;
        }
    }

}
