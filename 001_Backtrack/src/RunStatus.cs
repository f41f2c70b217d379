/*
 * Names the three states a run can take.
 */
using System.Text.Json.Serialization;

namespace Backtrack;

internal enum RunStatus
{
    /// <summary>
    /// Zero, so a default RunStatus is InProgress.
    /// </summary>
    InProgress,
    SetAside,
    Finished,
}
