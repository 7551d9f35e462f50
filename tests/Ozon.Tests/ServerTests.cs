/*
 * Exercises Server over raw TCP: serving files from its root path while refusing paths outside it,
 * the HELO exchange that registers a calling node, a gateway with an Agent that fetches a missing
 * file from other nodes, and moving the listener to a new port. Each response is read whole, so
 * assertions see status line, headers and body together.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Telroren.Ozon.Tests
{
	public class ServerTests : PeerTest
	{
		[Fact]
		public void GetServesFileUnderRootPath()
		{
			string root = TempDir();
			WriteFile(root, "/sub/a.txt", "hello ozon");
			Server s = StartServer(root);

			string res = Get(s.ListenPort, "/sub/a.txt");

			Assert.StartsWith("HTTP/1.1 200 OK\r\n", res);
			// 10 is the byte length of "hello ozon".
			Assert.Contains("Content-length: 10\r\n", res);
			Assert.EndsWith("\r\n\r\nhello ozon", res);
		}

		[Fact]
		public void ServesOnlyWhatRootPathHolds()
		{
			string outside = TempDir();
			string root = Path.Combine(outside, "root");
			WriteFile(outside, "/secret.txt", "secret");
			WriteFile(root, "/sub/index.html", "index page");
			WriteFile(root, "/sub/a.txt", "a");
			Server s = StartServer(root);

			Assert.StartsWith("HTTP/1.1 404 Not Found", Get(s.ListenPort, "/missing.txt"));
			// "/../" would step out of the root to secret.txt in its parent, and a path without a
			// leading slash is refused as well.
			Assert.StartsWith("HTTP/1.1 404 Not Found", Get(s.ListenPort, "/../secret.txt"));
			Assert.StartsWith("HTTP/1.1 404 Not Found", Get(s.ListenPort, "sub/a.txt"));
			// A directory path is answered with its index.html.
			Assert.EndsWith("index page", Get(s.ListenPort, "/sub/"));
			Assert.StartsWith("HTTP/1.1 400 Bad Request", Send(s.ListenPort, "PUT /sub/a.txt HTTP/1.1\r\n\r\n"));
			using(TcpClient cut = new TcpClient("127.0.0.1", s.ListenPort))
			{	// a client that breaks off mid-request
				// Linger with a zero timeout makes Dispose reset the connection instead of closing
				// it gracefully; the GET afterwards checks that the server still answers.
				cut.LingerState = new LingerOption(true, 0);
				cut.GetStream().Write(Encoding.ASCII.GetBytes("GET /sub/a.txt HTTP/1.1\r\n"), 0, 25);
			}
			Assert.EndsWith("\r\n\r\na", Get(s.ListenPort, "/sub/a.txt"));
		}

		[Fact]
		public void HeloAddsCallerOnceAndTellsItsHost()
		{
			string root = TempDir();
			Server own = StartServer(root);
			Server caller = StartServer(TempDir());
			Join(own, root);
			string callerID = new Node(IPAddress.Loopback, caller.ListenPort).ID;
			string ownID = new Node(IPAddress.Loopback, own.ListenPort).ID;

			// A HELO without My-port gets a plain hello, and afterwards OwnNodeID equals the ID
			// sent in Host.
			Assert.Equal("OZON/0.0 200 Hello\r\n\r\n", Send(own.ListenPort, "HELO / OZON/0.0\r\nHost: " + ownID + "\r\n\r\n"));
			Assert.Equal(ownID, Network.Instance.OwnNodeID);

			string helo = "HELO / OZON/0.0\r\nHost: " + ownID + "\r\nMy-port: " + caller.ListenPort + "\r\n\r\n";
			// With My-port the reply names the caller's node in Host; sending the same HELO again
			// must still leave one entry for the caller.
			Assert.Equal("OZON/0.0 200 Hello\r\nHost: " + callerID + "\r\n\r\n", Send(own.ListenPort, helo));
			Send(own.ListenPort, helo);
			Assert.Equal(1, Count(callerID));
		}

		[Fact]
		public void GatewayFetchesMissingFileFromNode()
		{
			string nodeRoot = TempDir(), gateRoot = TempDir();
			WriteFile(nodeRoot, "/f/x.txt", "remote bytes");
			WriteFile(nodeRoot, "/short.txt", "short");
			WriteFile(gateRoot, "/short.txt", "longer local copy");
			Server node = StartServer(nodeRoot);
			Agent agent = Join(node, gateRoot);
			Server gateway = StartServer(gateRoot, agent, true);
			Network.Instance.AddNode(new Node(IPAddress.Loopback, node.ListenPort));
			TcpListener bad = new TcpListener(IPAddress.Loopback, 0); // a node whose replies hold a line without ':' and break off
			bad.Start();
			new Thread(() => { try { while(true) using(Socket c = bad.AcceptSocket()) {
				c.Receive(new byte[4096]);
				c.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nno colon\r\nContent-length: 1\r\n\r\npartial"));
				// A zero linger resets each connection after the send, so the reply is cut off
				// right after its headers.
				c.LingerState = new LingerOption(true, 0); } } catch(SocketException) {} }) { IsBackground = true }.Start();
			Network.Instance.AddNode(new Node(IPAddress.Loopback, ((IPEndPoint)bad.LocalEndpoint).Port));

			// The gateway holds a longer copy of short.txt than the node does; the last assertion
			// checks that the request leaves the local copy unchanged.
			agent.AddRequest("/short.txt");
			// The first GET misses because the file is not local yet; the test then polls until
			// the gateway serves the fetched copy.
			Assert.StartsWith("HTTP/1.1 404 Not Found", Get(gateway.ListenPort, "/f/x.txt"));
			WaitFor(() => Get(gateway.ListenPort, "/f/x.txt").StartsWith("HTTP/1.1 200 OK"));

			Assert.EndsWith("\r\n\r\nremote bytes", Get(gateway.ListenPort, "/f/x.txt"));
			Assert.Equal("longer local copy", File.ReadAllText(gateRoot + "/short.txt"));
			bad.Stop();
		}

		[Fact]
		public void NewListenPortMovesListener()
		{
			Server s = StartServer(TempDir());
			int old = s.ListenPort;

			// Assigning ListenPort rebinds: the new port answers and the old one no longer
			// listens.
			s.ListenPort = FreePort();

			Assert.StartsWith("HTTP/1.1 404", Get(s.ListenPort, "/none"));
			Assert.False(Listening(old));
		}
	}
}
