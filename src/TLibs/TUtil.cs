using System;
using System.Collections.Concurrent;
using System.Threading;

namespace TLibs
{
    public static class TUtil
    {
        /// <summary>
        /// A reader/writer lock for one key; WriteLock holds the write lock until disposed.
        /// </summary>
        public class KeyLock : IDisposable
        {
            internal readonly ReaderWriterLockSlim Lock = new ReaderWriterLockSlim();

            public IDisposable WriteLock()
            {
                Lock.EnterWriteLock();
                return this;
            }

            void IDisposable.Dispose()
            {
                Lock.ExitWriteLock();
            }
        }

        public static class LockInt
        {
            static readonly ConcurrentDictionary<int, KeyLock> locks = new ConcurrentDictionary<int, KeyLock>();

            public static T WriteLock<T>(int key, Func<T> func)
            {
                using (locks.GetOrAdd(key, k => new KeyLock()).WriteLock())
                    return func();
            }
        }

        public static class LockStr
        {
            static readonly ConcurrentDictionary<string, KeyLock> locks = new ConcurrentDictionary<string, KeyLock>();

            /// <summary>
            /// Runs func under the key's upgradeable read lock, so callers with one key run one at a
            /// time; func may take the write lock through its argument.
            /// </summary>
            public static T UpgradeableReadLock<T>(string key, Func<KeyLock, T> func)
            {
                var l = locks.GetOrAdd(key, k => new KeyLock());
                l.Lock.EnterUpgradeableReadLock();
                try
                {
                    return func(l);
                }
                finally
                {
                    l.Lock.ExitUpgradeableReadLock();
                }
            }
        }
    }
}
