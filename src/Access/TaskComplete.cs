/*
 * Holds one shared completed Task that methods finishing synchronously, such as the subscription
 * route's, return.
 */
using System.Threading.Tasks;

namespace V.DB.Access
{
    public static class TaskComplete
    {
        public static Task Done { get; } = Task.CompletedTask;
    }
}
