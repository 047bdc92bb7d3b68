/*
 * Starts three thread-pool timers at once with periods from the settings: one for
 * StatusChecker.CheckStatus and two for Crawler.TimerProc, with the states "full" and
 * "incremental". It then blocks for a console line before returning.
 */
using System;
using Npgsql;
using System.Threading;
using System.Management;
using System.Net.Sockets;

namespace XFileSearch
{
    class MainClass
    {
        static void Main(string[] args)
        {
            System.Threading.Timer statusCheckTimer = new System.Threading.Timer(new TimerCallback(StatusChecker.CheckStatus),
                            StatusChecker.m_lock,
                            new TimeSpan(0), XFileSearch.Properties.Settings.Default.onlineCheckPeriod);

            System.Threading.Timer crawlerFullTimer = new System.Threading.Timer(new TimerCallback(Crawler.TimerProc),
                            "full",
                            new TimeSpan(0), XFileSearch.Properties.Settings.Default.fullScanPeriod);

            System.Threading.Timer crawlerIncTimer = new System.Threading.Timer(new TimerCallback(Crawler.TimerProc),
                            "incremental",
                            new TimeSpan(0), XFileSearch.Properties.Settings.Default.incScanPeriod);
            Console.ReadLine();
            // Keeps the timers from being collected while Main waits.
            GC.KeepAlive(statusCheckTimer);
            GC.KeepAlive(crawlerFullTimer);
            GC.KeepAlive(crawlerIncTimer);
        }


        private static void run_crawler(object state)
        {
            DAL db = new DAL();
            Uri baseUri;

            baseUri = new Uri("ftp://localhost/");
            db.host = baseUri.Host;
            db.proto = baseUri.Scheme;
            Indexer.ListDir(baseUri, db, 0);
        }
    }
}
