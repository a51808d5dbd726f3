
/*
 * Wraps C5 priority-queue handle lookup in a Find overload that returns the element directly.
 */
namespace VeldeDor.Diskache.VirtualDisk
{
    public class InMemoryCache
    {
    }

    static class PriorityQueueExtensions
    {
        public static T Find<T>(this C5.IPriorityQueue<T> queue, C5.IPriorityQueueHandle<T> handle) where T : class
        {
            T result;
            // T is constrained to class, so a handle the queue can't find yields null instead of a
            // false result.
            if (!queue.Find(handle, out result))
                return default(T);
            return result;
        }
    }
}
