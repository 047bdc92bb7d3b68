/*
 * Integration tests that run the crawler against real vsftpd servers on loopback addresses and a
 * PostgreSQL database, then check the rows it leaves behind. FtpFixture is built once for the
 * class: it copies the connection string into the program's settings, starts two FTP servers and a
 * fake overloaded one, and kills them in Dispose. Each test rebuilds the served tree with Serve
 * and resets the tables with Hosts. It then starts work through Round or StatusChecker.CheckStatus
 * and reads the results back through Sql, so tests must run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;
using Xunit;

// The tests share one database and port 21.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XFileSearch.Tests
{
    /// <summary>
    /// Serves a tree the tests write with vsftpd on 127.0.0.1 (anonymous) and on 127.0.0.2 (no
    /// anonymous login), and gives the program's settings the connString of src/App.config.
    /// </summary>
    public class FtpFixture : IDisposable
    {
        /// <summary>
        /// A fresh GUID per fixture gives each run its own folder, so leftovers from an earlier run
        /// cannot be served.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "xfilesearch-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> servers = new List<Process>();

        public FtpFixture()
        {
            // Mono reads no config in a test host, so Settings.Default holds the designer defaults.
            ClientSettingsSection section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/XFileSearch.Properties.Settings");
            // ValueXml.InnerText is the raw text of the setting's value element; both Sql below
            // and the program under test read connString from Settings.Default.
            XFileSearch.Properties.Settings.Default["connString"] = section.Settings.Get("connString").Value.ValueXml.InnerText;
            Directory.CreateDirectory(Root + "/tree");
            StartServer("127.0.0.1", "YES");
            // This server refuses anonymous login, which the tests use as the login-failure case.
            StartServer("127.0.0.2", "NO");
            // A full server on 127.0.0.4 greets with 421 and closes its side, so the client reads
            // the end of the stream.
            TcpListener busy = new TcpListener(IPAddress.Parse("127.0.0.4"), 21);
            busy.Start();
            // IsBackground lets the process exit while this thread is still blocked in
            // AcceptSocket; the listener is never stopped.
            new Thread(() =>
            {
                for (; ; )
                {
                    Socket s = busy.AcceptSocket();
                    s.Send(Encoding.ASCII.GetBytes("421 Too many users.\r\n"));
                    s.Shutdown(SocketShutdown.Send);
                }
            }) { IsBackground = true }.Start();
        }

        private void StartServer(string address, string anonymous)
        {
            string conf = Root + "/" + address + ".conf";
            // vsftpd is pointed at this empty folder through secure_chroot_dir in the config
            // below.
            Directory.CreateDirectory(Root + "/empty");
            // background=NO keeps vsftpd in the started process so Dispose can kill it, and
            // listen_address binds each server to one address so both can use port 21.
            File.WriteAllLines(conf, new[] { "listen=YES", "background=NO", "listen_address=" + address,
                "anonymous_enable=" + anonymous, "local_enable=YES", "no_anon_password=YES", "anon_root=" + Root + "/tree",
                "ls_recurse_enable=YES", "seccomp_sandbox=NO", "secure_chroot_dir=" + Root + "/empty" });
            servers.Add(Process.Start("vsftpd", conf));
            // Polls the port up to 100 times, 100 ms apart, about ten seconds; if it never opens
            // the method returns anyway and the tests fail later.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient(address, 21)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        /// <summary>Writes pub/Report.PDF, pub/docs/a.tar.gz (dated 2020) and extraFiles more files in pub.</summary>
        public void Serve(int extraFiles)
        {
            string tree = Root + "/tree";
            // Removing every subfolder of tree drops the extra files of an earlier test, so the
            // file count starts from the same base.
            foreach (string d in Directory.GetDirectories(tree)) Directory.Delete(d, true);
            Directory.CreateDirectory(tree + "/pub/docs");
            // "hello\n" is 6 bytes, the size FullScanIndexesEveryFileAndFolder expects.
            File.WriteAllText(tree + "/pub/Report.PDF", "hello\n");
            File.WriteAllText(tree + "/pub/docs/a.tar.gz", "x\n");
            // A fixed modification time lets the test assert the date the crawler stores.
            File.SetLastWriteTimeUtc(tree + "/pub/docs/a.tar.gz", new DateTime(2020, 3, 5, 10, 0, 0));
            // Extra files are empty and named f0.txt up to f(extraFiles-1).txt.
            for (int i = 0; i < extraFiles; i++) File.WriteAllText(tree + "/pub/f" + i + ".txt", "");
        }

        public void Dispose()
        {
            foreach (Process p in servers) p.Kill();
            Directory.Delete(Root, true);
        }
    }

    public class JobTests : IClassFixture<FtpFixture>
    {
        private readonly FtpFixture ftp;

        public JobTests(FtpFixture ftp)
        {
            this.ftp = ftp;
        }

        private static List<object[]> Sql(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (NpgsqlConnection conn = new NpgsqlConnection(XFileSearch.Properties.Settings.Default.connString))
            {
                conn.Open();
                NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("p" + i, values[i]);
                using (NpgsqlDataReader rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        object[] row = new object[rd.FieldCount];
                        rd.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>Empties both tables and adds one ftp host row per name.</summary>
        private static void Hosts(params string[] hosts)
        {
            // Both deletes go in one command; filebase is cleared before hosts.
            Sql("delete from filebase; delete from hosts");
            // Only host and prot are set; every other column takes its table default.
            foreach (string h in hosts) Sql("insert into hosts (host, prot) values (@p0, 'ftp')", h);
        }

        private static object Host(string host, string column)
        {
            // column is pasted into the SQL text, so only column names may be passed; indexing
            // [0][0] throws if the host has no row.
            return Sql("select " + column + " from hosts where host=@p0", host)[0][0];
        }

        /// <summary>Starts a round as Main's timer does and waits until its last worker has freed the hosts.</summary>
        private static void Round(string state)
        {
            Crawler.TimerProc(state);
            Stopwatch sw = Stopwatch.StartNew();
            // count(*) comes back as bigint, hence the cast to long. The loop ends once no crawler
            // runs and no host is busy, or after 60 seconds, in which case the assertions that
            // follow decide.
            while ((Indexer.numCrawlers != 0 || (long)Sql("select count(*) from hosts where busy")[0][0] != 0) && sw.Elapsed.TotalSeconds < 60)
                Thread.Sleep(100);
        }

        [Fact]
        public void ProgramPrintsHostStatusAndEndsOnEnter()
        {
            ftp.Serve(0);
            Hosts("localhost");
            // Runs the built program under mono with stdin and stdout redirected, so the test can
            // read its status lines and send Enter.
            ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XFileSearch.exe"))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (Process p = Process.Start(psi))
            {
                string line;
                // Skips other output; if the program ends first, line is null and the assertion
                // fails.
                while ((line = p.StandardOutput.ReadLine()) != null && line != "localhost status: online.") { }
                Assert.Equal("localhost status: online.", line);
                // An empty line on stdin is the Enter that should end the program within 20
                // seconds.
                p.StandardInput.WriteLine();
                Assert.True(p.WaitForExit(20000));
            }
        }

        [Fact]
        public void OnlineCheckSetsOnlineState()
        {
            Hosts("localhost", "127.0.0.9");
            Sql("update hosts set online=true where host='127.0.0.9'");
            StatusChecker.CheckStatus(StatusChecker.m_lock);
            Assert.Equal(true, Host("localhost", "online"));
            Assert.Equal(false, Host("127.0.0.9", "online"));
        }

        [Theory]
        [InlineData(48, true, "/pub")]     // 50 lines and more: one recursive listing
        [InlineData(0, false, "/pub/")]    // fewer: folder by folder
        public void FullScanIndexesEveryFileAndFolder(int extraFiles, bool recursive, string pub)
        {
            ftp.Serve(extraFiles);
            Hosts("localhost");
            Round("full");
            List<object[]> rows = Sql("select path, name, ext, size, date from filebase where host='localhost'");
            // Four rows: the pub and docs folders plus the two files, then one per extra file.
            Assert.Equal(4 + extraFiles, rows.Count);
            // Folders are stored under their parent path with size 0.
            Assert.Contains(rows, r => (string)r[0] == "/" && (string)r[1] == "pub" && (long)r[3] == 0);
            Assert.Contains(rows, r => (string)r[0] == pub && (string)r[1] == "Report.PDF" && (string)r[2] == "pdf" && (long)r[3] == 6);
            // The two modes store the same folder differently: "/pub/docs" from the recursive
            // listing, "/pub/docs/" when walking folder by folder. ext keeps only the last suffix.
            Assert.Contains(rows, r => (string)r[0] == pub + (recursive ? "/docs" : "docs/") && (string)r[1] == "a.tar.gz"
                && (string)r[2] == "gz" && (long)r[3] == 2 && (DateTime)r[4] == new DateTime(2020, 3, 5, 12, 12, 0));
            Assert.Equal(recursive, Host("localhost", "recursive"));
            Assert.Equal(false, Host("localhost", "busy"));
            Assert.Equal(true, Host("localhost", "online"));
        }

        [Fact]
        public void HostsThatCannotBeReachedOrLoggedInToCountAnError()
        {
            ftp.Serve(0);
            Hosts("127.0.0.9", "127.0.0.2", "127.0.0.4", "localhost");
            Round("full");
            foreach (string h in new[] { "127.0.0.9", "127.0.0.2", "127.0.0.4" })
            {
                // One full round must add exactly one error per failing host and release it.
                Assert.Equal(1, Host(h, "errors"));
                Assert.Equal(false, Host(h, "busy"));
            }
            Assert.Equal(new[] { "localhost" }, Sql("select distinct host from filebase").Select(r => (string)r[0]));
        }

        [Fact]
        public void IncrementalScanTakesOnlyHostsWithErrors()
        {
            ftp.Serve(0);
            Hosts("localhost", "127.0.0.1");
            // Both names reach the same tree, so only the errors column separates them in an
            // incremental round.
            Sql("update hosts set errors=1 where host='127.0.0.1'");
            Round("incremental");
            Assert.Equal(new[] { "127.0.0.1" }, Sql("select distinct host from filebase").Select(r => (string)r[0]));
        }

        [Fact]
        public void ChecksAndScansLeaveNoConnectionOpen()
        {
            ftp.Serve(0);
            Hosts("localhost");
            // Repeated checks before a round make a connection left open by each of them add up.
            for (int i = 0; i < 3; i++) StatusChecker.CheckStatus(StatusChecker.m_lock);
            Round("full");
            // Closes the pooled idle connections; a connection still held open by a DAL stays.
            NpgsqlConnection.ClearAllPools();
            long open = 0;
            for (int i = 0; i < 50; i++)
            {
                // Counts sessions on the filesearch database other than this query's own, retrying
                // for up to five seconds because closed sessions can stay in pg_stat_activity
                // briefly.
                open = (long)Sql("select count(*) from pg_stat_activity where datname='filesearch' and pid <> pg_backend_pid()")[0][0];
                if (open == 0) break;
                Thread.Sleep(100);
            }
            Assert.Equal(0, open);
        }
    }
}
