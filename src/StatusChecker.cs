/*
 * Timer callback that tries an FTP login on each host the DAL lists and records each host as
 * online or offline through the same DAL, then closes it.
 */
using System;
using System.Threading;

namespace XFileSearch
{
    class StatusChecker
    { 
        public static object m_lock = new object();    

        public static void CheckStatus(Object stateInfo)
        {
            // A tick that cannot take the lock within 100 ms is skipped, so checks never overlap.
            if (Monitor.TryEnter(m_lock, 100))
            {
                try
                {
                    DAL dal = new DAL();
                    dal.proto = "ftp";

                    foreach (string h in dal.GetHosts())
                    {
                        dal.host = h;
                        try
                        {
                            FTPFactory ftp = new FTPFactory();
                            ftp.setRemoteHost(h);
                            ftp.login();
                            ftp.setBinaryMode(false);
                            ftp.Close();
                            dal.SetOnlineState(true);
                            Console.WriteLine("{1} status: {0}.", "online", h);
                        }
                        catch (System.Exception)
                        {
                            // Any exception from connecting, logging in, switching mode or closing
                            // marks the host offline.
                            Console.WriteLine("{1} status: {0}.", "offline", h);
                            dal.SetOnlineState(false);
                        }
                    }
                    dal.Close();
                }
                finally
                {

                    Monitor.Exit(m_lock);
                }
            }
        }
    }
}
