/*
 * Base class for the Ozon tests that starts servers on free loopback ports with temporary root
 * directories. It clears the node list of the shared static Network.Instance before each test, and
 * stops the servers and deletes the directories in Dispose. Helpers send raw requests over TCP,
 * find form controls by name and poll a condition with a timeout. Test parallelization is off for
 * the assembly because every test uses the same Network.Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telroren.Ozon.Tests
{
	// Servers on free loopback ports with temporary Root Paths, joined to Network.Instance as WinForm_Load joins them.
	public abstract class PeerTest : IDisposable
	{
		readonly List<Server> servers = new List<Server>();
		readonly List<string> dirs = new List<string>();

		/// <summary>
		/// xUnit builds a new instance for each test, so each test starts with no nodes left by an
		/// earlier one.
		/// </summary>
		protected PeerTest()
		{
			foreach(Node nd in Network.GetNodes())
				Network.Instance.RemoveNode(nd);
		}

		public void Dispose()
		{
			// Servers are stopped before their root directories are deleted.
			foreach(Server s in servers) s.Stop();
			foreach(string d in dirs) Directory.Delete(d, true);
		}

		protected string TempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "ozon-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			dirs.Add(dir);
			return dir;
		}

		protected static void WriteFile(string root, string path, string text)
		{
			// The path is appended as is, so it must begin with a separator, as in "/sub/a.txt".
			string fn = root + path;
			Directory.CreateDirectory(Path.GetDirectoryName(fn));
			File.WriteAllText(fn, text);
		}

		// A P2P server (or a gateway, with an Agent) started on a free port.
		protected Server StartServer(string root, Agent agent = null, bool local = false)
		{
			Server s = new Server(FreePort(), root, agent, local);
			s.Start();
			servers.Add(s);
			return s;
		}

		// Agent and OwnServer of Network.Instance, as WinForm_Load sets them.
		protected Agent Join(Server own, string root)
		{
			Agent agent = new Agent(root);
			Network.Instance.Agent = agent;
			Network.Instance.OwnServer = own;
			return agent;
		}

		protected static int FreePort()
		{
			// Binding port 0 lets the system pick an unused port; the listener is stopped so the
			// caller can bind that port itself.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		protected static string Send(int port, string request)
		{
			using(TcpClient client = new TcpClient("127.0.0.1", port))
			using(NetworkStream stream = client.GetStream())
			{
				byte[] b = Encoding.ASCII.GetBytes(request);
				stream.Write(b, 0, b.Length);
				// ReadToEnd returns only when the server closes the connection, so the server must
				// close after its one reply.
				return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
			}
		}

		protected static string Get(int port, string path)
		{
			return Send(port, "GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
		}

		protected static bool Listening(int port)
		{
			// A refused connection raises SocketException, meaning no listener; any reply at all
			// counts as listening.
			try { return Get(port, "/") != null; }
			catch(SocketException) { return false; }
		}

		protected static T Find<T>(Form form, string name) where T : Control
		{
			// Searches child controls recursively and takes the first match; with no match,
			// indexing the empty array throws IndexOutOfRangeException.
			return (T)form.Controls.Find(name, true)[0];
		}

		protected static int Count(string id)
		{
			int n = 0;
			foreach(Node nd in Network.GetNodes()) if(nd.ID == id) n++;
			return n;
		}

		protected static void WaitFor(Func<bool> done)
		{
			// Polls up to 100 times at 50 ms, about 5 seconds, then checks once more so a timeout
			// fails the test.
			for(int i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
			Assert.True(done());
		}
	}
}
