/*
 * Wraps one open PostgreSQL connection for the crawler. It records directory and file rows into
 * filebase, and it reads and updates per-host state in hosts: the busy, online, errors and
 * recursive columns. Every host-scoped query filters on the public host and proto fields, so
 * callers set both before use. The insert methods are meant to run between Begin and Commit or
 * Rollback, which share one transaction field. Most methods print a database error to the console
 * and return normally, so callers see a failure only as a default result such as an empty list or
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;

namespace XFileSearch
{
    public class DAL
    {
        private NpgsqlConnection conn;
        /// <summary>
        /// Set by Begin and reused by Commit and Rollback, so each of those requires a prior Begin.
        /// </summary>
        private NpgsqlTransaction transaction;
        /// <summary>
        /// Cache of the last recursive flag read or written; RecursionEnabled returns it when its
        /// query fails, and it starts as false.
        /// </summary>
        private bool m_recursionEnabled;

        /// <summary>
        /// Host and protocol that scope the hosts and filebase queries; the constructor leaves them
        /// null, so they must be assigned before those calls.
        /// </summary>
        public string host;
        public string proto; 

        /// <summary>
        /// Opens the connection immediately from the connString setting, so construction throws if
        /// the database cannot be reached, and Close releases it.
        /// </summary>
        public DAL()
        {
            conn = new NpgsqlConnection(XFileSearch.Properties.Settings.Default.connString);
            conn.Open();
        }

        public void Close()
        {
            conn.Close();
        }

        /// <summary>
        /// Only one transaction is tracked at a time; Indexer.ListRecursive commits and begins
        /// again after each batch of rows, replacing the field each time.
        /// </summary>
        public void Begin()
        {
            transaction = conn.BeginTransaction();
        }

        public void Commit()
        {
            transaction.Commit();
        }

        public void Rollback()
        {
            transaction.Rollback();
        }


        /// <summary>
        /// Inserts a directory row under parent path with an empty ext and size 0; lower_name holds
        /// the invariant-lowercase name for case-insensitive matching.
        /// </summary>
        public void UpdateDir(string path, string name, DateTime date)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("insert into filebase (prot, host, path, name, lower_name, ext, size, date) values(@proto,@host,@path,@name,@lowername,'',0,@date)", conn);
            cmd.Parameters.AddWithValue("proto", proto);
            cmd.Parameters.AddWithValue("host", host);
            cmd.Parameters.AddWithValue("path", path);
            cmd.Parameters.AddWithValue("name", name);
            cmd.Parameters.AddWithValue("lowername", name.ToLowerInvariant());
            cmd.Parameters.AddWithValue("date", date);
            // A failed insert is printed and not rethrown, so a caller's loop continues with the
            // next entry.
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public void UpdateFile(string path, string name, long size, DateTime date)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("insert into filebase (prot, host, path, name, lower_name, ext, size, date) values(@proto,@host,@path,@name,@lowername,@ext,@size,@date)", conn);
            cmd.Parameters.AddWithValue("proto", proto);
            cmd.Parameters.AddWithValue("host", host);
            cmd.Parameters.AddWithValue("path", path);
            cmd.Parameters.AddWithValue("name", name);
            cmd.Parameters.AddWithValue("lowername", name.ToLowerInvariant());
            // The extension is the text after the last dot, lowercased, and is used only when that
            // dot is not the first character: "Photo.JPG" gives "jpg", "a.tar.gz" gives "gz",
            // while ".profile" and "README" give "", and "name." gives an empty substring.
            if (name.LastIndexOf(".")>0)
            {
                cmd.Parameters.AddWithValue("ext", name.Substring(name.LastIndexOf(".") + 1).ToLowerInvariant());
            }
            else
                cmd.Parameters.AddWithValue("ext", "");
            cmd.Parameters.AddWithValue("size", size);
            cmd.Parameters.AddWithValue("date", date);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Returns the names of rows directly under path whose scanned column is 'false' for the
        /// current host and protocol; on a query error it returns whatever was read before the
        /// error, possibly nothing.
        /// </summary>
        public List<string> GetUnscannedDirs(string path)
        {
            List<string> res = new List<string>();
            NpgsqlCommand cmd = new NpgsqlCommand("select name from filebase where scanned='false' and host=@host and prot=@proto and path=@path", conn);
            cmd.Parameters.AddWithValue("proto", proto);
            cmd.Parameters.AddWithValue("host", host);
            cmd.Parameters.AddWithValue("path", path);
            try
            {
                NpgsqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    res.Add(dr["name"].ToString());
                }
                dr.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return res;
        }
        /// <summary>
        /// Claims one non-busy host of the current protocol with a nonzero error count by reading
        /// it and then marking it busy, two separate statements, which is why Indexer calls it
        /// under a lock. When no row matches, ExecuteScalar gives null, the ToString call throws,
        /// the empty catch absorbs it and the empty string comes back, which Indexer takes as the
        /// signal to stop.
        /// </summary>
        public string GetErrorHost()
        {
            string retval = String.Empty;
            try
            {
                // запрос на выборку хоста по указанному протоколу
                // с количеством ошибок подключения больше 0
                NpgsqlCommand cmd = new NpgsqlCommand("SELECT host from hosts WHERE errors != 0 AND prot=@proto AND busy=false LIMIT 1", conn);
                cmd.Parameters.AddWithValue("proto", proto);
                // выполнение запроса
                object rows = cmd.ExecuteScalar();
                //перевод результата БД к строковому типу
                retval = rows.ToString();
                // запрос на установку пометки о исполнении задачи по указанному протоколу на указанном хосте
                // пометка была установлена при выборе хостов
                cmd = new NpgsqlCommand("update hosts set busy=true where host=@host and prot=@proto", conn);
                cmd.Parameters.AddWithValue("proto", proto);
                cmd.Parameters.AddWithValue("host", retval);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
            }
            return retval;
        }
        /// <summary>
        /// Same claim as GetErrorHost without the error filter: any non-busy host of the protocol,
        /// marked busy before it is returned, or the empty string when none is left.
        /// </summary>
        public string GetScanHost()
        {
            string retval = String.Empty;
            try
            {
                // запрос на выборку хоста по указанному протоколу
                NpgsqlCommand cmd = new NpgsqlCommand("SELECT host from hosts WHERE prot=@proto AND busy=false LIMIT 1", conn);
                cmd.Parameters.AddWithValue("proto", proto);
                // выполнение запроса
                object rows = cmd.ExecuteScalar();
                //перевод результата БД к строковому типу
                retval = rows.ToString();
                // запрос на установку пометки о исполнении задачи по указанному протоколу на указанном хосте
                // пометка была установлена при выборе хостов
                cmd = new NpgsqlCommand("update hosts set busy=true where host=@host and prot=@proto", conn);
                cmd.Parameters.AddWithValue("proto", proto);
                cmd.Parameters.AddWithValue("host", retval);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
            }
            return retval;
        }

        /// <summary>
        /// Lists the host column of every row in hosts, of any protocol; unlike the other readers
        /// it lets database errors propagate.
        /// </summary>
        public List<string> GetHosts()
        {
            List<string> rows = new List<string>();
            NpgsqlCommand cmd = new NpgsqlCommand("SELECT * from hosts", conn);
            NpgsqlDataReader rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                rows.Add(rd["host"].ToString());
            }
            rd.Close();
            return rows;
        }

        public void SetOnlineState(bool state)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("update hosts set online=@state where host=@host and prot=@proto", conn);
            cmd.Parameters.AddWithValue("proto", proto);
            cmd.Parameters.AddWithValue("host", host);
            cmd.Parameters.AddWithValue("state", state);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Adds one to the stored error count, which makes the host a candidate for GetErrorHost.
        /// </summary>
        public void SetError()
        {
            NpgsqlCommand cmd = new NpgsqlCommand("update hosts set errors=errors+1 where host=@host and prot=@proto", conn);
            cmd.Parameters.AddWithValue("proto", proto);
            cmd.Parameters.AddWithValue("host", host);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Clears busy on every row of every protocol; Indexer calls it when the last crawler
        /// thread finds no host left, so the next scan can claim them all again.
        /// </summary>
        public void SetHostsFree()
        {
            NpgsqlCommand cmd = new NpgsqlCommand("update hosts set busy=false", conn);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Each access runs a query against the current host row instead of reusing the cache.
        /// </summary>
        public bool RecursionEnabled
        {
            get
            {
                NpgsqlCommand cmd = new NpgsqlCommand("SELECT recursive from hosts WHERE host=@host AND prot=@proto", conn);
                cmd.Parameters.AddWithValue("proto", proto);
                cmd.Parameters.AddWithValue("host", host);
                try
                {
                    // A missing row gives null and the cast throws; the catch then leaves the
                    // previous cached value to be returned.
                    m_recursionEnabled = (bool)cmd.ExecuteScalar();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }
                return m_recursionEnabled;
            }
            set
            {
                NpgsqlCommand cmd = new NpgsqlCommand("UPDATE hosts SET recursive=@rec WHERE host=@host AND prot=@proto", conn);
                cmd.Parameters.AddWithValue("proto", proto);
                cmd.Parameters.AddWithValue("host", host);
                cmd.Parameters.AddWithValue("rec", value);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }
                // The cache takes the new value even when the update failed.
                m_recursionEnabled = value;
            }
        }

    }
}
