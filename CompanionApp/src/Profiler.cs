/*
 * Names threads and adds up how long named blocks take. A ProfileBlock times the code inside its
 * using statement and adds the elapsed time to the profiler's total under its name.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace CompanionApp
{
    public class Profiler
    {
        private static readonly Profiler sSingleton = new Profiler();

        private readonly ConcurrentDictionary<string, TimeSpan> mTotals = new ConcurrentDictionary<string, TimeSpan>();

        public static Profiler Singleton()
        {
            return sSingleton;
        }

        public void NameThisThread(string name)
        {
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = name;
            }
        }

        public void Add(string name, TimeSpan elapsed)
        {
            mTotals.AddOrUpdate(name, elapsed, (key, total) => total + elapsed);
        }
    }

    public class ProfileBlock : IDisposable
    {
        private readonly string mName;
        private readonly Stopwatch mWatch = Stopwatch.StartNew();

        public ProfileBlock(string name)
        {
            mName = name;
        }

        public void Dispose()
        {
            Profiler.Singleton().Add(mName, mWatch.Elapsed);
        }
    }
}
