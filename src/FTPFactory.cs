/*
 * Speaks the FTP control protocol directly over a TCP socket to log in, change directory, set the
 * transfer type, and fetch name listings, recursive listings and file sizes. login must run first:
 * it opens the control socket that sendCommand writes to and readReply parses. Each listing call
 * opens a separate passive data socket through createDataSocket, reads it until the server closes
 * it, and then reads the final reply. The last reply text and its three-digit code are kept in the
 * reply and retValue fields, which every check after a command reads. Because buffer, bytes and sb
 * are reused by each read, one instance serves one control connection at a time.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace XFileSearch
{
    public class FTPFactory
    {
        private string remoteHost;
        private string remotePath;
        private string remoteUser;
        private string remotePass;
        private string mes;
        private int remotePort;
        private int bytes;
        /// <summary>
        /// Size of each Receive; readLine treats a chunk shorter than this as the end of a reply.
        /// </summary>
        private static int BLOCK_SIZE = 512;

        private Socket clientSocket;
        private int retValue;
        private bool debug;
        /// <summary>
        /// True between a successful login and cleanup; getFileList, getFileSize and chdir call
        /// login when it is false.
        /// </summary>
        private bool logined;
        private string reply;
        private StringBuilder sb;
        /// <summary>
        /// Listings and replies are split on line feeds only, so each piece keeps its trailing
        /// carriage return, which callers trim.
        /// </summary>
        private char[] seperator = { '\n' };

        private byte[] buffer = new byte[BLOCK_SIZE];
        /// <summary>
        /// Code page from the ftpEncoding setting, used for commands, replies and listing data
        /// alike.
        /// </summary>
        private Encoding transferEncoding = Encoding.GetEncoding(XFileSearch.Properties.Settings.Default.ftpEncoding);

        /// <summary>
        /// Defaults are an anonymous login to port 21 of localhost with the current directory,
        /// which login leaves unchanged because chdir ignores ".".
        /// </summary>
        public FTPFactory()
        {
            remoteHost = "localhost";
            remotePath = ".";
            remoteUser = "anonymous";
            remotePass = "crawler@search.example";
            remotePort = 21;
            debug = false;
            logined = false;
        }

        /// <summary>
        /// Requires a prior login, since createDataSocket sends PASV over the control socket. The
        /// data is read to end of stream before the final reply, because the server sends 226 after
        /// the transfer; if that code already arrived with the 150, readReply is skipped so it does
        /// not wait for a reply that will not come.
        /// </summary>
        public string[] recursiveList()
        {
            // создание сокета для данных, срабатывает метод createDataSocket()
            // отсылает команду pasv и получает по ней IP адрес и порт, подключает
            // нативно созданный сокет
            Socket cSocket = createDataSocket();

            // посылка команлы NLST - рекурсивный листинг файлов и директорий
            sendCommand("NLST -lAR");

            // если удачно, то код ответа должен быть равен либо 150, либо 125 (коды ftp)
            // a short listing may bring 150 and the final 226 in one read, and readLine keeps the 226
            if (!(retValue == 150 || retValue == 125 || retValue == 226))
            {
                cSocket.Close();
                throw new WebException(reply.Substring(4));
            }

            // чтение ответа
            sb = new StringBuilder();

            while (true)
            {
                // Receive returns 0 when the server closes the data connection, which ends the
                // listing; decoding zero bytes on that last pass appends nothing.
                bytes = cSocket.Receive(buffer, buffer.Length, 0);
                sb.Append(transferEncoding.GetString(buffer, 0, bytes));
                
                if (bytes < 1)
                {
                    break;
                }
            }
            // разбиение рекурсивного листинга
            string[] msg = sb.ToString().Split(seperator);
            // завершение соединения
            cSocket.Close();

            // прочитать последний ответ
            if (retValue != 226)
                readReply();

            // если код отличается от 226 (получение успешно), то исключение
            if (retValue != 226)
                throw new IOException(reply.Substring(4));

            return msg;
        }

        public void setRemoteHost(string remoteHost)
        {
            this.remoteHost = remoteHost;
        }

        public string getRemoteHost()
        {
            return remoteHost;
        }

        public void setRemotePort(int remotePort)
        {
            this.remotePort = remotePort;
        }

        public int getRemotePort()
        {
            return remotePort;
        }

        public void setRemotePath(string remotePath)
        {
            this.remotePath = remotePath;
        }

        public string getRemotePath()
        {
            return remotePath;
        }

        public void setRemoteUser(string remoteUser)
        {
            this.remoteUser = remoteUser;
        }

        public void setRemotePass(string remotePass)
        {
            this.remotePass = remotePass;
        }

        /// <summary>
        /// Same data-channel sequence as recursiveList but for a plain NLST with the given mask; it
        /// logs in on demand and always reads the closing reply, expecting 226.
        /// </summary>
        public string[] getFileList(string mask)
        {
            Socket cSocket;
            if (!logined)
            {
                // производится попытка подключения
                login();
            }

            // Создание сокета
            cSocket = createDataSocket();
            // Отправка команды NLST
            sendCommand("NLST " + mask);

            if (!(retValue == 150 || retValue == 125))
            {
                cSocket.Close();
                throw new IOException(reply.Substring(4));
            }

            sb = new StringBuilder();

            while (true)
            {
                bytes = cSocket.Receive(buffer, buffer.Length, 0);
                sb.Append(transferEncoding.GetString(buffer, 0, bytes));
                if (bytes < 1)
                    break;
            }
            string[] msg = sb.ToString().Split(seperator);

            cSocket.Close();

            readReply();

            if (retValue != 226)
                throw new IOException(reply.Substring(4));

            return msg;
        }

        /// <summary>
        /// Sends SIZE and expects 213; the text after the code is the size in bytes, so a reply of
        /// "213 1048576" gives 1048576, and any other code throws with the server's message.
        /// </summary>
        public long getFileSize(string fileName)
        {
            long size;
            if (!logined)
            {
                login();
            }
            sendCommand("SIZE " + fileName);
            size = 0;
            if (retValue == 213)
            {
                size = Int64.Parse(reply.Substring(4));
            }
            else
                throw new IOException(reply.Substring(4));
            return size;
        }

        /// <summary>
        /// Each call opens a fresh control socket and checks replies in protocol order: greeting
        /// 220, then USER answered by 331 (password needed) or 230 (no password needed), then PASS
        /// answered by 230 or 202. Any other code closes the socket through cleanup and throws.
        /// </summary>
        public void login()
        {
            clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // Connects to the first IPv4 address that DNS returns, as the socket and PASV are IPv4.
            IPAddress[] addresses = Dns.GetHostEntry(remoteHost).AddressList;
            IPEndPoint ep = new IPEndPoint(Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0], remotePort);
            
            // внимание - связанный блок, используется для мягкого прерывания в случае неудачного
            // подключения - истечение времени ожидания ~42 секунды 
            try
            {
                clientSocket.Connect(ep);
            }
            catch (Exception)
            {
                cleanup();
                // The connect failure is rethrown as a new SocketException, which Indexer counts
                // as a host error.
                throw new System.Net.Sockets.SocketException();
            }

            readReply();
            if (retValue != 220)
            {
                cleanup();
                throw new IOException(reply.Substring(4));
            }
            if (debug) Console.WriteLine("USER " + remoteUser);
            sendCommand("USER " + remoteUser);

            if (!(retValue == 331 || retValue == 230))
            {
                cleanup();
                throw new IOException(reply.Substring(4));
            }

            if (retValue != 230)
            {
                if (debug) Console.WriteLine("PASS xxx");
                sendCommand("PASS " + remotePass);
                if (!(retValue == 230 || retValue == 202))
                {
                    cleanup();
                    throw new IOException(reply.Substring(4));
                }
            }
            // Set before chdir, because chdir calls login again while logined is false.
            logined = true;
            if (debug) Console.WriteLine("Connected to " + remoteHost);

            chdir(remotePath);
        }

        /// <summary>
        /// true selects TYPE I (image) and false selects TYPE A (ASCII); the server must answer
        /// 200.
        /// </summary>
        public void setBinaryMode(bool mode)
        {
            if (mode)
            {
                sendCommand("TYPE I");
            }
            else
            {
                sendCommand("TYPE A");
            }
            if (retValue != 200)
                throw new IOException(reply.Substring(4));
        }

        /// <summary>
        /// Sends no command for "."; otherwise remotePath changes only after the server answers
        /// 250.
        /// </summary>
        public void chdir(string dirName)
        {
            if (dirName.Equals(".")) return;
            if (!logined)
            {
                login();
            }
            sendCommand("CWD " + dirName);
            if (retValue != 250)
                throw new IOException(reply.Substring(4));
            this.remotePath = dirName;
            if (debug) Console.WriteLine("Current directory is " + remotePath);
        }

        /// <summary>
        /// QUIT is sent only while the control socket exists, and its reply is read like any other;
        /// cleanup then closes the socket and clears logined.
        /// </summary>
        public void Close()
        {
            if (clientSocket != null)
            {
                sendCommand("QUIT");
            }
            cleanup();
            if (debug) Console.WriteLine("Closing...");
        }

        public void setDebug(bool debug)
        {
            this.debug = debug;
        }

        /// <summary>
        /// The first three characters of the final reply line are its code, so "230 Login
        /// successful" sets retValue to 230; a non-numeric start throws FormatException.
        /// </summary>
        private void readReply()
        {
            mes = "";
            reply = readLine();
            retValue = Int32.Parse(reply.Substring(0, 3));
        }

        private void cleanup()
        {
            if (clientSocket != null)
            {
                clientSocket.Close();
                clientSocket = null;
            }
            logined = false;
        }

        /// <summary>
        /// Reads chunks until one is shorter than the buffer, then takes the newest line. With
        /// "220-Hello\r\n220 Ready\r\n" the split gives "220-Hello\r", "220 Ready\r" and an empty
        /// last piece, so "220 Ready\r" is chosen. A space as the fourth character marks the final
        /// line of a reply, and a hyphen there means a multi-line reply is still arriving, so the
        /// method reads again.
        /// </summary>
        private string readLine()
        {
            sb = new StringBuilder();

            while (true)
            {
                bytes = clientSocket.Receive(buffer, buffer.Length, 0);
                sb.Append(transferEncoding.GetString(buffer, 0, bytes));
                if (bytes<buffer.Length)
                {
                    break;
                }
            }

            string[] msg;
            mes = sb.ToString();
            msg = mes.Split(seperator);
            // A reply ends with a line feed, so the last split piece is empty and the one before
            // it is the newest line; only a text of two characters or fewer falls back to the
            // first piece.
            if (sb.Length > 2)
            {
                mes = msg[msg.Length - 2];
            }
            else
            {
                mes = msg[0];
            }

            if (!mes.Substring(3, 1).Equals(" "))
            {
                return readLine();
            }

            if (debug)
            {
                for (int k = 0; k < msg.Length - 1; k++)
                {
                    Console.WriteLine(msg[k]);
                }
            }
            return mes;
        }

        /// <summary>
        /// Appends CRLF as FTP requires and reads the reply at once, so on return retValue and
        /// reply describe this command.
        /// </summary>
        private void sendCommand(string command)
        {
            Byte[] cmdBytes = transferEncoding.GetBytes(command + "\r\n");
            clientSocket.Send(cmdBytes, cmdBytes.Length, 0);
            readReply();
        }

        /// <summary>
        /// The PASV reply carries six comma-separated numbers in parentheses: four address octets
        /// and two port bytes. Each number must be 0 to 255, exactly six must be present and the
        /// port must be nonzero, or the reply is rejected as malformed.
        /// </summary>
        private Socket createDataSocket()
        {
            int index1, index2, len;
            string partialIP = "";
            int[] parts = new int[6];
            int port;

            string ipAddress;
            // предварительная посылка команды pasv web-серверу - получить порт для канала данных,
            // он возвращается после успешного подключения; соединение устанавливается
            // с тем же адресом, что и управляющее соединение
            sendCommand("PASV");
            
            // если неудачно, то исключение
            if (retValue != 227)
            {
                throw new IOException(reply.Substring(4));
            }

            index1 = reply.IndexOf('(');
            index2 = reply.IndexOf(')');

            if (index1 < 0 || index2 <= index1)
                throw new IOException("Malformed PASV reply: " + reply);

            // в переменной ip<1-4> хранится ip-адрес, в переменной port,
            // в качестве числа сожержится порт для пассивного подключения
            ipAddress = reply.Substring(index1 + 1, index2 - index1 - 1);
            
            
            len = ipAddress.Length;
            int partCount = 0;

            for (int i = 0; i < len; i++)
            {
                char ch1 = ipAddress[i];

                if (Char.IsDigit(ch1))
                    partialIP += ch1;
                else
                    if (ch1 != ',')
                        throw new IOException("Malformed PASV reply: " + reply);

                // A part ends at a comma or at the last character, so "a,b" yields two parts; a
                // seventh part is rejected before it would overrun the array.
                if (ch1 == ',' || i + 1 == len)
                {
                    if (partCount >= parts.Length)
                        throw new IOException("Malformed PASV reply: " + reply);
                    try
                    {
                        parts[partCount++] = Int32.Parse(partialIP);
                        partialIP = "";
                    }
                    catch (Exception ex)
                    {
                        throw new IOException("Malformed PASV reply: " + reply);
                    }
                }

            }
            if (partCount != parts.Length)
                throw new IOException("Malformed PASV reply: " + reply);

            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] < 0 || parts[i] > 255)
                    throw new IOException("Malformed PASV reply: " + reply);
            }

            // High byte times 256 plus low byte: parts 19 and 137 give 19 × 256 + 137 = 5001.
            port = (parts[4] << 8) + parts[5];

            if (port == 0)
                throw new IOException("Malformed PASV reply: " + reply);

            // The four address numbers are validated above and then not used.
            IPAddress dataAddress = ((IPEndPoint)clientSocket.RemoteEndPoint).Address;

            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint ep = new IPEndPoint(dataAddress, port);

            try
            {
                s.Connect(ep);
            }
            catch (Exception e)
            {
                s.Close();
                // A failed data connection closes the new socket and surfaces as an IOException
                // with a fixed message.
                throw new IOException("Can't connect to remote server");
            }

            return s;
        }
    }
}
