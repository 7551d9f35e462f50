/*
 * Runs a line-based TCP server that answers OZON 'HELO' greetings, serves files under PathBase for
 * 'GET' and learns peers from request headers. Start launches one thread running listen, which
 * accepts and handles one connection at a time. Stop aborts that thread and stops the listener,
 * and a changed ListenPort does both and rebinds. Start and Stop lock Network.Instance. A
 * local-mode instance binds loopback and passes paths it cannot serve to its Agent.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;
using System.Reflection;


namespace Telroren.Ozon
{
	/// <summary>
	/// サーバー
	/// </summary>
	public class Server
	{
        private int listenPort = 7743;
        private IPAddress listenIP;
        public string PathBase = "";
        private bool localMode = false;
        private Agent agent;
        private TcpListener Listener = null;
        private Thread ListenThread = null;

        public int ListenPort
        {
            get{return listenPort;}

            // A new port needs a new TcpListener, so the setter stops, recreates on the same
            // address and restarts; setting the same port does nothing. A caller may already hold
            // the Network.Instance lock, which is reentrant.
            set
            {
                if(listenPort != value)
                {
                    listenPort = value;
                    Stop();
                    Listener = new TcpListener(listenIP, ListenPort);
                    Start();
                }
            }
        }

        public void WriteLog(string str)
        {
            using(StreamWriter writer = new StreamWriter(PathBase + "\\log.txt", true))
            {
                writer.WriteLine(str);
            }
        }

        public Server(int port,string pathBase,Agent agent,bool aslocal)
        {
            listenPort = port;
            PathBase = pathBase;
            this.agent = agent;
            localMode = aslocal;

            // Local mode accepts only loopback connections; otherwise it listens on every
            // interface.
            if(localMode)
                listenIP = IPAddress.Loopback;
            else
                listenIP = IPAddress.Any;

            Listener = new TcpListener(listenIP, listenPort);
        }

        /// <summary>
        /// Reads bytes until LF or end of stream, drops CR and widens each byte to a char, so 'GET
        /// / HTTP/1.1\r\n' yields 'GET / HTTP/1.1'. A blank line and a closed stream both return
        /// empty, which the header loop treats as its end.
        /// </summary>
        public static string ReadLine(Stream stream)
        {
            StringBuilder b = new StringBuilder();
            while(stream.CanRead)
            {
                int ch = stream.ReadByte();
                if(ch < 0 || ch == '\n')
                    break;
                if(ch == '\r')
                    continue;
                b.Append( (char)ch );
            }
            return b.ToString();
        }

        /// <summary>
        /// Returns null for a path containing '..', a path not starting with '/', or one naming no
        /// existing file. A trailing '/' means index.html, so '/a/' opens PathBase +
        /// '\a\index.html'.
        /// </summary>
        private FileStream GetFileStream(string path)
        {
            if (path.IndexOf("..") >= 0)
                return null;
            if (!path.StartsWith("/"))
                return null;
            if (path.EndsWith("/"))
                path += "index.html";

            string p = PathBase + path.Replace('/', '\\');

            if (!File.Exists(p))
                return null;

            return new FileStream(p, FileMode.Open, FileAccess.Read);
        }
        private static IPAddress TcpClientRemoteAddress(TcpClient client)
        {
            Type type = client.GetType();
            // Gets the connection's Socket by invoking the Client getter through reflection, with
            // non-public members included in the lookup.
            MethodInfo getClient = type.GetMethod("get_Client", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Socket so = (Socket)(getClient.Invoke(client, new object[] { }));
            IPEndPoint end = (IPEndPoint)(so.RemoteEndPoint);
            return end.Address;
        }

        private void WriteString(Stream stream, string str)
        {
            byte[] body = Encoding.ASCII.GetBytes(str);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private void listen()
        {
            while(true)
            {
                // Only IOException is caught, so a dropped connection ends just that request; any
                // other exception leaves the loop and ends the thread.
                try
                {
                    using(TcpClient client = Listener.AcceptTcpClient())
                    {
                        using(NetworkStream ns = client.GetStream())
                        {
                            // Handles one request per connection; each continue leaves both using
                            // blocks, closing the connection before the next accept.
                            string request = ReadLine(ns);
                            //更新通知
                            string[] sp = request.Split(' ');
                            string cmd = (sp.Length>0) ? sp[0] : "";
                            string path = (sp.Length>1) ? sp[1] : "";
                            string ver = (sp.Length>2) ? sp[2] : "";
                            // base_header collects extra headers for whichever reply is sent.
                            // Headers are read only when a version other than HTTP/1.0 is given,
                            // so a bare 'HELO' line or an HTTP/1.0 request skips header parsing.
                            StringBuilder base_header = new StringBuilder();
                            //HTTP ヘッダ
                            if(ver != "" && ver != "HTTP/1.0")
                            while(true)
                            {
                                string line = ReadLine(ns);
                                if(line == "")
                                    break;

                                int index = line.IndexOf(':');
                                if(index < 0)
                                    continue;
                                string name = line.Substring(0,index).Trim();
                                string value = line.Substring(index+1).Trim();

                                // A Host value starting with '@' is stored as this node's own ID
                                // in Network.
                                if(name == "Host" && value.StartsWith("@"))
                                    Network.Instance.OwnNodeID = value;
                                else if(name == "My-port")
                                {
                                    // The peer's My-port value and the connection's remote address
                                    // make a node added to Network, and the reply echoes that
                                    // node's full ID as Host. Non-numeric values are skipped.
                                    int port;
                                    if(!int.TryParse(value, out port))
                                        continue;
                                    IPAddress ip = TcpClientRemoteAddress(client);
                                    Node node = new Node(ip, port );
                                    Network.Instance.AddNode(node);
                                    base_header.AppendFormat("Host: {0}\r\n",node.ID);
                                }
                            }
                        
                            // HELO gets the OZON status line, the collected headers and a blank
                            // line, with no body.
                            if(cmd == "HELO")
                            {
                                WriteString(ns,"OZON/"+Network.Version+" 200 Hello\r\n");
                                WriteString(ns,base_header.ToString());
                                WriteString(ns,"\r\n");
                                continue;
                            }
                            else if(cmd != "GET")
                            {
                                WriteString(ns,"HTTP/1.1 400 Bad Request\r\n");
                                WriteString(ns,base_header.ToString());
                                WriteString(ns,"\r\n");
                                continue;
                            }

                            Stream fs = GetFileStream(path);
                            try
                            {
                                if(fs == null)
                                {
                                    WriteString(ns,"HTTP/1.1 404 Not Found\r\n");
                                    WriteString(ns,base_header.ToString());
                                    WriteString(ns,"\r\n");
                                    // A missing path is forwarded to the agent only by a
                                    // local-mode instance that has an Agent.
                                    if(localMode && agent != null)
                                        agent.AddRequest(path);
                                    continue;
                                }

                                StringBuilder header = new StringBuilder();
                                header.Append("HTTP/1.1 200 OK\r\n");
                                header.AppendFormat("Server: Ozon {0}\r\n",Network.Version);
                                header.Append("Content-type: text/html\r\n");
                                header.Append("Connection: close\r\n");
                                // Content-length is the file size in bytes; the body is then
                                // copied byte by byte until ReadByte returns -1.
                                header.AppendFormat("Content-length: {0}\r\n", fs.Length);
                                header.Append(base_header.ToString());
                                header.Append("\r\n");

                                string ascii_header = header.ToString();
                                byte[] b1 = Encoding.ASCII.GetBytes(ascii_header);
                                ns.Write(b1,0,b1.Length);
                                while(fs.CanRead)
                                {
                                    int ch = fs.ReadByte();
                                    if(ch < 0)
                                        break;
                                    ns.WriteByte((byte)ch);
                                }
                                ns.Flush();
                            }
                            finally
                            {
                                if(fs != null)
                                    fs.Dispose();
                            }
                        }
                    }
                }
                catch(IOException)
                { // 途中で切れた接続は捨てる。
                }
            }
        }

        public void Start()
        {
            lock(Network.Instance)
            {
                if(ListenThread != null)
                    return;

                try
                {
                    // If the listener cannot start, for example when the port is in use, Start
                    // returns quietly without a thread, so a later Start can try again.
                    Listener.Start();
                }
                catch(Exception)
                {
                    return;
                }

                ListenThread = new Thread(new ThreadStart(listen));
                ListenThread.Start();
            }
        }

        public void Stop()
        {
            lock(Network.Instance)
            {
                if(ListenThread != null)
                {
                    // The thread is aborted before the listener stops, under the same lock as
                    // Start, so the next Start sees no thread.
                    ListenThread.Abort();
                    ListenThread = null;
                }
                Listener.Stop();
            }
        }
	}
}
