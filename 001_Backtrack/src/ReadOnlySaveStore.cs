using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Saves;

namespace Backtrack;

// Wraps a save store while one of our replays is on screen: reads go on to the real store, and
// writes and deletes go nowhere, so a replayed fight never reaches the real file.
public class ReadOnlySaveStore : DispatchProxy
{
    // The real store that reads are forwarded to.
    private ISaveStore _real;

    internal static ISaveStore Wrap(ISaveStore real)
    {
        // As in ReplayNetProxy, the field is set through the cast before the proxy is handed out.
        var proxy = Create<ISaveStore, ReadOnlySaveStore>();
        ((ReadOnlySaveStore)proxy)._real = real;
        return proxy;
    }

    protected override object Invoke(MethodInfo targetMethod, object[] args)
    {
        if (targetMethod == null)
            return null;
        // A call that would change a file returns what a quiet success looks like: a finished task,
        // or its type's default.
        if (targetMethod.Name.StartsWith("Write") || targetMethod.Name.StartsWith("Delete")
            || targetMethod.Name.StartsWith("Rename") || targetMethod.Name.StartsWith("Move"))
        {
            var returns = targetMethod.ReturnType;
            if (returns == typeof(Task)) return Task.CompletedTask;
            return returns.IsValueType && returns != typeof(void) ? Activator.CreateInstance(returns) : null;
        }
        try
        {
            return targetMethod.Invoke(_real, args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            // Rethrow the real exception rather than the reflection wrapper.
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }
}
