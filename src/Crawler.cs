/*
 * Timer callback that launches a batch of indexing work items, but only while no crawler is
 * counted as running.
 */
using System;
using System.Linq;
using System.Threading;

namespace XFileSearch
{
    public static class Crawler
    {
        public static object m_lock = new object();

        public static void TimerProc(Object state)
        {
            // Waits up to 100 ms for the lock, and a tick that cannot get it is skipped.
            if (Monitor.TryEnter(m_lock, 100))
            {
                try
                {
                    if (Indexer.numCrawlers == 0)
                    {
                        for (int i = 0; i < XFileSearch.Properties.Settings.Default.numCrawlerThreads; i++)
                        {
                            // The count rises before queueing, so a later tick never sees zero
                            // while items are waiting.
                            Interlocked.Increment(ref Indexer.numCrawlers);
                            ThreadPool.QueueUserWorkItem(Indexer.Index, state.ToString());
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(m_lock);
                }
            }
        }
    }
}
