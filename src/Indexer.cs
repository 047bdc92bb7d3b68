using System;
using System.Net;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using System.Collections.Generic;
using System.Threading;
using System.Management;

namespace XFileSearch
{
    /// <summary>
    /// Indexer walks FTP hosts claimed from the hosts table and writes every listed entry into
    /// filebase; each worker thread uses its own DAL and connection.
    /// </summary>
    class Indexer
    {
        public static int numCrawlers=0;
        private static Object dbSync = new Object();

        /// <summary>
        /// A stateInfo of "incremental" claims only hosts with a nonzero error count, and any other
        /// value claims any non-busy host. The loop ends when no host is returned. Each call
        /// decrements numCrawlers once on exit, so the count must be raised once per started worker
        /// for SetHostsFree to run.
        /// </summary>
        public static void Index(object stateInfo)
        {
            string prot = stateInfo as string;
            DAL db = new DAL();
            bool result=true;

            db.proto = "ftp";

            for (; ; )
            {

                string host=String.Empty;

                // Claiming is a select followed by a separate busy=true update; the static lock
                // stops two workers in this process from claiming the same host between those two
                // statements.
                lock (dbSync)
                {
                    if (prot == "incremental")
                    {
                        host = db.GetErrorHost();
                    }
                    else
                    {
                        host = db.GetScanHost();
                    }
                }

                // An empty host means nothing matched, because the DAL turns a null result or a
                // query failure into an empty string, and that ends this worker.
                if (!String.IsNullOrEmpty(host))
                {
                    db.host = host;
                    result = true;
                    Console.WriteLine("Processing: "+host);

                // Попытка рекурсивного обхода
                 Uri baseUri;

                // The trailing slash lets ListDir build child URIs by appending "name/".
                baseUri = new Uri("ftp://" + host +"/");
                try
                {
                    // ListRecursive throws WebException when the server rejects the recursive
                    // listing, returns too few lines or has a line that fails to parse, and that
                    // sends this host to the folder-by-folder walk below.
                    ListRecursive(baseUri, db);
                    db.SetOnlineState(true);
                }
                catch (WebException ex)
                {
                    db.RecursionEnabled = false;
                    result = false;
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    // result stays true here, so a host that cannot be reached is counted as an
                    // error and is not retried folder by folder.
                    db.SetError();
                }
                catch (IOException e)
                {
                    // The server answered but did not let the crawler in; counted as unreachable.
                    db.SetError();
                }

                if (!result)
                {
                    // класический, нерекурсивный обход
                    // индексация каждой директории
                    try
                    {
                        ListDir(baseUri, db, 0);
                        db.SetOnlineState(true);
                    }
                    catch (Exception e)
                    {
                    }
                }
                }
                else
                {
                    // Only the worker that sees zero frees the busy flags, so hosts claimed in
                    // this round stay busy until the last worker ends.
                    Interlocked.Decrement(ref numCrawlers);
                    if (numCrawlers == 0)
                    {
                        db.SetHostsFree();
                    }
                    db.Close();
                    break;
                }
            }
        }

        /// <summary>
        /// Lists the whole tree with one "NLST -lAR" and parses the Unix-style lines. Rows are
        /// committed in batches, so an exception rolls back only the open batch, and earlier
        /// batches stay stored.
        /// </summary>
        public static void ListRecursive(Uri addr, DAL db)
        {
            DateTime dt;
            // данные класса
            FTPFactory clnt = new FTPFactory();

            // подключение в соответствии с настройками и авторизация,
            // в результате в переменной reply через readReply() содержится ответ сервера
            clnt.setRemoteHost(addr.Host);
            clnt.login();

            // переключение между бинарным режимом true и ascii false
            clnt.setBinaryMode(false);

            // посылка команды LIST в соответствии с настройками подключения
            string[] listing;
            // переход в режим неявного подключения - новый элемент ftp пассивного режима
            listing = clnt.recursiveList();
            // завершение соединения в соответствии с ftp рассивным режимом
            clnt.Close();

            // Fewer than 50 lines is treated as a server that cannot list recursively. Small trees
            // therefore also take the per-folder path.
            if (listing.Length < 50)
            {
                throw new WebException("Too small recursive directory listing");
            }

            // примеры "регулярных выражений"
            // decription http://msdn.microsoft.com/ru-ru/library/3set9daz.aspx
            Regex rex = new Regex(@"^([\w\-]+)[ ]+\d+[ ]+\w+[ ]+\w+[ ]+(\d+)[ ]+(\w{3})[ ]+(\d+)[ ]+(\d+:\d+|\d+)[ ](.*)$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

            // Matches a folder header line of the recursive listing. For example, "./pub/docs:"
            // trimmed of dots and colons becomes "/pub/docs".
            Regex headerRex = new Regex(@"^\.*(.+):$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

            // Rows before the first header belong to the root.
            string directory = "/";
            int counter = 0;
            db.Begin();

             try
            {
           

                // просмотр всезо листинга построчно
                foreach (string row in listing)
                {
                    // блокировка на записи 500 линий
                    if (counter > 500)
                    {
                        // The check fires once counter passes 500, so each transaction holds 501
                        // inserts except the last.
                        counter = 0;
                        db.Commit();
                        db.Begin();
                    }

                    // удаление пустот перед и после строки полученной строки
                    string sws = row.Trim();
                    // если строка не пуста, то проверка значений строки на соответствие
                    // регулярному выражению $1 - расширенные атрибуты $2 - размер файла, $6 - имя файла
                    // если соответствует, то запись в базу
                    if (sws != "")
                    {
                        if (rex.IsMatch(sws))
                        {
                            Match m = rex.Match(sws);
                            // Group 5 is either a time or a year. With a time, the current year is
                            // assumed, so "Mar 5 14:30" gets this year at 14:30. With a year, the
                            // time is fixed at 12:12. DateTime.Parse reads the month abbreviation
                            // by the current culture, and a parse failure aborts the rest of the
                            // listing through the catch below, which hands the host to the walk.
                            if (m.Groups[5].Value.Contains(":"))
                            {
                                dt = DateTime.Parse(String.Format("{0}-{1}-{2} {3}", DateTime.Now.Year, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value));
                            }
                            else
                            {
                                dt = DateTime.Parse(String.Format("{0}-{1}-{2} {3}", m.Groups[5].Value, m.Groups[3].Value, m.Groups[4].Value, "12:12"));
                            }

                            // Every type other than 'd', links included, is stored as a file.
                            if (!m.Groups[1].Value.StartsWith("d"))
                            {
                                db.UpdateFile(directory, m.Groups[6].Value.Trim(), long.Parse(m.Groups[2].Value), dt);
                                counter++;
                            }
                            else
                            {
                                db.UpdateDir(directory, m.Groups[6].Value.Trim(), dt);
                                counter++;
                            }

                        }
                        else if (headerRex.IsMatch(sws))
                            {
                                directory = "/" + sws.Trim('.', ':', '/');
                            }
                    }

                }

                db.Commit();
            }
            catch (Exception e)
            {
                // A listing that cannot be read to the end goes to the folder-by-folder walk.
                db.Rollback();
                Console.WriteLine(e);
                throw new WebException("Unreadable recursive directory listing", e);
            }
        }

        /// <summary>
        /// Lists one folder per FtpWebRequest and recurses into its subfolders. The root call
        /// passes 0 and becomes depth 1, and children are listed while depth &lt;= maxDepth. With
        /// maxDepth 25, that is the root plus 25 levels below it.
        /// </summary>
        public static void ListDir(Uri addr, DAL db, int depth)
        {
            Regex rex = new Regex(@"^([\w\-]+)[ ]+\d+[ ]+\w+[ ]+\w+[ ]+(\d+)[ ]+(\w{3})[ ]+(\d+)[ ]+(\d+:\d+|\d+)[ ](.*)$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
            List<string> Dirs = new List<string>();
            
            // Переменные для контроля глубины сканирования
            depth++;

            // Each folder has its own transaction, committed before its children are walked.
            db.Begin();

            try
            {
                // FTP запрос на получение списка файлов

                DateTime dt;

                FtpWebRequest req = (FtpWebRequest)WebRequest.Create(addr);
                // Active mode makes the server connect back to this machine for the data channel.
                req.UsePassive = false;
                req.UseBinary = true;
                req.Method = System.Net.WebRequestMethods.Ftp.ListDirectoryDetails;
                FtpWebResponse res = (FtpWebResponse)req.GetResponse();

                StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.GetEncoding(XFileSearch.Properties.Settings.Default.ftpEncoding));

                string resultlist = sr.ReadToEnd();

                sr.Close();
                res.Close();

                MatchCollection Lines = rex.Matches(resultlist);

                // '.' and '..' are skipped as folders so the walk cannot loop back; being 'd'
                // entries, they are not stored as files either.
                foreach (Match m in Lines)
                {
                    // Заполнение новой базы данных, если найденный элемент - каталог и 
                    // он не '.' и не '..'
                    if (m.Groups[1].Value.StartsWith("d") && (m.Groups[6].Value.Trim() != ".") && (m.Groups[6].Value.Trim() != ".."))
                    {

                        if (m.Groups[5].Value.Contains(":"))
                        {
                            dt = DateTime.Parse(String.Format("{0}-{1}-{2} {3}", DateTime.Now.Year, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value));
                        }
                        else
                        {
                            dt = DateTime.Parse(String.Format("{0}-{1}-{2} {3}", m.Groups[5].Value, m.Groups[3].Value, m.Groups[4].Value, "12:12"));
                        }

                        db.UpdateDir(Uri.UnescapeDataString(addr.AbsolutePath), m.Groups[6].Value.Trim(), dt);
                        Dirs.Add(m.Groups[6].Value.Trim());
                    }

                    if (!m.Groups[1].Value.StartsWith("d"))
                    {
                        if (m.Groups[5].Value.Contains(":"))
                        {
                            dt = DateTime.Parse(String.Format("{0}-{1}-{2} {3}", DateTime.Now.Year, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value));
                        }
                        else
                        {
                            dt = DateTime.Parse(String.Format("{0}-{1}-{2} {3}", m.Groups[5].Value, m.Groups[3].Value, m.Groups[4].Value, "12:12"));
                        }

                        db.UpdateFile(Uri.UnescapeDataString(addr.AbsolutePath), m.Groups[6].Value.Trim(), long.Parse(m.Groups[2].Value), dt);
                    }
                }

                db.Commit();

                Lines = null;
                resultlist = "";

                if (depth <= XFileSearch.Properties.Settings.Default.maxDepth)
                {
                    // Рекурсивно обрабатываются вложенные каталоги
                    foreach (string x in Dirs)
                    {
                        // OriginalString already ends with '/', so name + "/" forms the child
                        // folder URI.
                        ListDir(new Uri(addr.OriginalString + x + "/"), db, depth);
                    }
                }
            }
            catch (Exception e)
            {
                // Only this folder is abandoned; the parent's loop goes on with its other
                // subfolders.
                db.Rollback();
                Console.WriteLine(e);
            }
        }
        /// <summary>
        /// Lists the shares found through WMI on addr. The scope is plain concatenation, so addr
        /// must end with a backslash before "root\cimv2".
        /// </summary>
        public static void ListShare(string addr, DAL db, int depth)
        {
            ConnectionOptions co = new ConnectionOptions();
            co.Username = "Guest";
            co.Password = "";
            co.Authentication = System.Management.AuthenticationLevel.Default;

            ManagementClass mc = new ManagementClass();
            ManagementScope ms = new ManagementScope(addr+@"root\cimv2:Win32_Share",co);
            ms.Connect();
            mc.Scope = ms;

            
            foreach (ManagementObject mo in mc.GetInstances())
            {
                Console.WriteLine(String.Format("{0} -> {1}", mo.Properties["Name"].Value, mo.Properties["Path"].Value));
            }
            mc.Dispose();

        }
    }
}
