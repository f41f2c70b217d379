using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Merchant;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Multiplayer;
using MegaCrit.Sts2.Core.Multiplayer.Replay;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Managers;

namespace Backtrack;

// Reflection over API that differs between game versions, with the fallbacks
// each needs. A layout none of them has fails loudly.
internal static class GameCompat
{
    /// <summary>
    /// Null on game versions without the property; ConnectedPeers then throws.
    /// </summary>
    private static readonly PropertyInfo? ConnectedPeersProperty =
        typeof(NetHostGameService).GetProperty("ConnectedPeers");

    // InputType where the game version has it, IsUsingController otherwise.
    private static readonly PropertyInfo? InputTypeProperty =
        typeof(NControllerManager).GetProperty("InputType")
        ?? typeof(NControllerManager).GetProperty("IsUsingController");

    // Static method lookups, cached by type and name.
    private static readonly Dictionary<(System.Type Type, string Name), MethodInfo> Methods = new();

    // The merchant's local inventory: the run's MerchantSynchronizer in the game
    // version that has it, the merchant room's Room before that.
    public static MerchantInventory MerchantInventory(NMerchantRoom node)
    {
        // Neither owner throws MissingMemberException rather than returning null.
        var owner = typeof(RunManager).GetProperty("MerchantSynchronizer")
                        ?.GetValue(RunManager.Instance)
                    ?? node.GetType().GetProperty("Room")?.GetValue(node)
                    ?? throw new MissingMemberException("No merchant inventory owner in this game version.");
        // Only the parameterless overload is looked up.
        var method = owner.GetType().GetMethod("GetLocalInventory", System.Type.EmptyTypes);
        return (MerchantInventory)method!.Invoke(owner, null)!;
    }

    // The game's own save and history file paths, looked up by name.
    public static string RunSavePath(int profileId, string fileName) =>
        (string)InvokeStatic(typeof(RunSaveManager), "GetRunSavePath", profileId, fileName);

    public static string HistoryPath(int profileId) =>
        (string)InvokeStatic(typeof(RunHistorySaveManager), "GetHistoryPath", profileId);

    // A public static method pared down to the overload's own parameters
    // (extra ones must have defaults).
    private static object? InvokeStatic(System.Type type, string name, params object[] args)
    {
        if (!Methods.TryGetValue((type, name), out var method))
        {
            // First throws InvalidOperationException when no overload fits. The cache key ignores
            // the argument count, so each name must always be called with the same number of
            // arguments.
            method = type.GetMethods(BindingFlags.Public | BindingFlags.Static).First(m =>
                m.Name == name && m.GetParameters().Length >= args.Length
                && m.GetParameters().Skip(args.Length).All(p => p.HasDefaultValue));
            Methods[(type, name)] = method;
        }
        var parameters = method.GetParameters();
        var invokeArgs = new object[parameters.Length];
        for (int i = 0; i < invokeArgs.Length; i++)
            invokeArgs[i] = i < args.Length ? args[i] : parameters[i].DefaultValue!;
        return method.Invoke(null, invokeArgs);
    }

    // Readers of NetHostGameService.ConnectedPeers.
    public static IEnumerable<NetClientData> ConnectedPeers(NetHostGameService host) =>
        (IEnumerable<NetClientData>)ConnectedPeersProperty!.GetValue(host)!;

    // Whether the player prefers the controller (NControllerManager.InputType
    // on game versions with an input scheme, IsUsingController before that).
    // Compared through its name so this works with either enum.
    public static bool UsingController(NControllerManager manager)
    {
        var value = InputTypeProperty?.GetValue(manager);
        // True for a true bool or an enum value named "Controller"; false when neither property
        // exists.
        return value != null && (value is true || value.ToString() == "Controller");
    }

    // A NetError value by name, for a name that exists only in some versions.
    public static NetError Error(string name) => Enum.Parse<NetError>(name);

    // Sets up a replay as a run's game service (with or without the local
    // player's id, as the game version's overload takes) and stores the
    // acting player's own id on the replay service.
    public static void SetUpReplay(RunManager runs, RunState state, CombatReplay replay, ulong localPlayer)
    {
        var method = typeof(RunManager).GetMethods(BindingFlags.Public | BindingFlags.Instance).First(m => m.Name == "SetUpReplay");
        // Overloads with three or more parameters also take the local player's id.
        object?[] args = method.GetParameters().Length >= 3 ? [state, replay, localPlayer] : [state, replay];
        try { method.Invoke(runs, args); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        // The id is set only when the run's service is a replay service.
        if (runs.NetService is NetReplayGameService net) net.NetId = localPlayer;
    }
}
