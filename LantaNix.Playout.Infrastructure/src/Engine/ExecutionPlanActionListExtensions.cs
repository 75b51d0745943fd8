/*
 * Locates an execution plan action in a read-only list, returning its index or -1 when nothing
 * matches.
 */
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Infrastructure.Engine;

internal static class ExecutionPlanActionListExtensions
{
    public static int IndexOf(this IReadOnlyList<ExecutionPlanAction> actions, ExecutionPlanAction action)
    {
        for (var index = 0; index < actions.Count; index++)
        {
            // A distinct instance with the same Id also matches, and the first match in list order
            // wins.
            if (ReferenceEquals(actions[index], action) || actions[index].Id == action.Id)
            {
                return index;
            }
        }

        return -1;
    }
}
