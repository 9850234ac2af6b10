using System;
using System.Threading.Tasks;

namespace TLibs
{
    public static class AsyncHelper
    {
        /// <summary>
        /// Runs func on the thread pool and waits for it, so no synchronization context deadlocks.
        /// </summary>
        public static void RunSync(Func<Task> func)
        {
            Task.Run(func).GetAwaiter().GetResult();
        }
    }
}
