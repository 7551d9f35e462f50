/*
 * Queues request strings and, on one background thread, sends each to every known node over TCP,
 * as either a HELO greeting or a GET for a path, then parses the HTTP-like reply. The body of a
 * successful GET is saved under PathBase, with URL slashes mapped to backslashes. Nodes that
 * refuse the connection are dropped from Network. Start makes a worker only when none is running,
 * and run clears AgentThread once the queue is empty.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Specialized;
using System.Threading;

namespace Telroren.Ozon
{
	public class Agent
	{
		StringCollection request; // filename
		public string PathBase = "";

		public Agent(string pathBase)
		{
			request = new StringCollection();
			PathBase = pathBase;
		}

		private string GetFileName(String path)
		{
			// A path holding ".." or not starting with "/" gives null, which callers take as
			// nothing to store.
			if(path.IndexOf("..") >= 0) return null;
			if(!path.StartsWith("/")) return null;
			if(path.EndsWith("/"))
				path += "index.html";
			// Example: PathBase "C:\m" and path "/a/" give "C:\m\a\index.html".
			return PathBase + path.Replace('/', '\\');
		}

		private FileStream GetFileStream(String path)
		{
			String fn = GetFileName(path);
			if( fn == null ) return null;
			String dir = Path.GetDirectoryName(fn);
			if( !Directory.Exists(dir) ) Directory.CreateDirectory(dir);
			// FileMode.Create truncates an existing file, so the new body replaces it whole.
			return new FileStream(fn, FileMode.Create);
		}

		private void readResult(Stream stream, String path)
		{
			String fn = GetFileName(path);
			// The size already stored locally; 0 when the file is absent or the path is rejected.
			long rangeBegin = 0;
			if( File.Exists(fn) )
				rangeBegin = new FileInfo( fn ).Length;

			string first_line = Server.ReadLine(stream);
			String[] fields = first_line.Split(' ');
			// The status is the second space-separated token of the first reply line; a line with
			// no space counts as "500".
			string status = fields.Length > 1 ? fields[1] : "500";

			while(true)
			{
				string header = Server.ReadLine(stream);
				// An empty line ends the headers and the body follows.
				if(header == "")
					break;
				int pos = header.IndexOf(':');
				if(pos < 0)
					continue;
				string name = header.Substring(0, pos).Trim();
				string val = header.Substring(pos + 1).Trim();
				if(name == "Host")
				{
					// A Host value starting with "@" is kept as this node's own ID as the peer
					// sees it.
					if(val.StartsWith("@"))
						Network.Instance.OwnNodeID = val;
				}
				else if(name == "Content-length")
				{
					Int64 contentLength = Convert.ToInt64( val );
					// A peer offering less than the local copy holds is not used: local 1000
					// bytes, offered 800, so the rest is drained and nothing is written.
					if( contentLength < rangeBegin )
					{	// broken mirror: 残りを読み捨ててから閉じる
						stream.CopyTo(Stream.Null);
						return;
					}
				}
			}

			// ":HELO" also ends here, because GetFileName rejects it.
			if( !status.StartsWith("2") || fn == null )
				return; // file not found, or HELO

			using(FileStream writer = GetFileStream(path))
			{
				while(stream.CanRead)
				{
					// Copies byte by byte until the peer closes the stream.
					int i = stream.ReadByte();
					if(i < 0)
						break;
					writer.WriteByte((byte)i);
				}
				writer.Close();
			}
		}

		private void download(NetworkStream stream, Node nd, string filename)
		{	// only one time.
			StringBuilder s = new StringBuilder();
			// My-port tells the peer which port this node listens on.
			s.AppendFormat("GET {0} HTTP/1.1\r\n", filename);
			s.AppendFormat("Host: {0}\r\n", nd.ID );
			s.AppendFormat("My-port: {0}\r\n", Network.Instance.OwnServer.ListenPort );
			s.Append("\r\n");
			byte[] b = Encoding.ASCII.GetBytes(s.ToString());
			stream.Write(b, 0, b.Length);
			stream.Flush();

			readResult( stream, filename );
		}
		private void sayhelloto(NetworkStream stream, Node nd)
		{	// only one time.
			StringBuilder s = new StringBuilder();
			s.AppendFormat("HELO / OZON/{0}\r\n", Network.Version);
			s.AppendFormat("Host: {0}\r\n", nd.ID );
			s.AppendFormat("My-port: {0}\r\n", Network.Instance.OwnServer.ListenPort );
			s.Append("\r\n");
			byte[] b = Encoding.ASCII.GetBytes(s.ToString());
			stream.Write(b, 0, b.Length);
			stream.Flush();

			readResult( stream, ":HELO" );
		}

		private void connect(Node nd, string filename)
		{
			TcpClient client = new TcpClient();

			try{
				client.Connect(nd.EndPoint);
				nd.SetOK();
			}
			catch(Exception)
			{ // 接続できないやつは削除。
				client.Close();
				Network.Instance.RemoveNode(nd);
				return;
			}

			try
			{
				using(NetworkStream stream = client.GetStream())
				{
					// Any request starting with ":HELO" is sent as a greeting and anything else as
					// a GET.
					if(filename.StartsWith(":HELO"))
						sayhelloto(stream, nd);
					else
						download(stream, nd, filename);
				}
			}
			catch(IOException)
			{ // 途中で切れた接続は捨てる。
			}
			finally
			{
				client.Close();
			}
		}

		private Thread AgentThread = null;

		private void run()
		{
			try
			{
				// Each queued request is removed and then sent to every node in a fresh snapshot.
				while(request.Count > 0)
				{
					string arg = request[0];
					request.Remove(arg);
					foreach(Node nd in Network.GetNodes())
						connect(nd, arg);
				}
			}
			finally
			{
				// Clearing this lets the next Start create a new worker.
				AgentThread = null;
			}
		}

		public void AddRequest(string filename)
		{
			request.Add(filename);
			// Queues first, so a worker that is already running picks the entry up.
			Start();
		}

		public void AddHelloRequest()
		{
			AddRequest(":HELO");
		}

		public void Start()
		{
			// Network.Instance serves as the lock for starting and stopping the worker.
			lock(Network.Instance)
			{
				if(AgentThread != null)
					return;
				AgentThread = new Thread(new ThreadStart(run));
				AgentThread.Start();
			}
		}

		public void Stop()
		{
			lock(Network.Instance)
			{
				if(AgentThread != null)
				{
					AgentThread.Abort();
					AgentThread = null;
				}
			}
		}
	}
}
