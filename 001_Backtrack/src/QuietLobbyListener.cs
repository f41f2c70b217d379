using System.Reflection;
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Multiplayer.Game.Lobby;

namespace Backtrack;

/// <summary>
/// A lobby listener that answers every call without doing anything: tasks complete at once (with
/// true where a result is asked for) and other calls return their type's default.
/// </summary>
public class QuietLobbyListener : DispatchProxy
{
    /// <summary>
    /// DispatchProxy needs the proxy class to stay public, unsealed and constructible without
    /// arguments.
    /// </summary>
    internal static ILoadRunLobbyListener Create() => Create<ILoadRunLobbyListener, QuietLobbyListener>();

    protected override object Invoke(MethodInfo targetMethod, object[] args)
    {
        var returns = targetMethod?.ReturnType;
        if (returns == typeof(Task<bool>)) return Task.FromResult(true);
        if (returns == typeof(Task)) return Task.CompletedTask;
        // Other value types get their default, such as false or 0; void, reference types and other
        // tasks get null.
        return returns is { IsValueType: true } && returns != typeof(void) ? Activator.CreateInstance(returns) : null;
    }
}
