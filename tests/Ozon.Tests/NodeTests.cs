/*
 * Checks that a Node can be built from an address, a full ID or a 13-character ID prefix, that the
 * add-nodes dialog adds each valid line to Network once, and that a node with no listener is
 * dropped again. Each test inherits PeerTest, which empties Network's node list first and stops
 * its servers afterwards.
 */
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace Telroren.Ozon.Tests
{
	public class NodeTests : PeerTest
	{
		[Fact]
		public void NodeReadsAddressAndID()
		{
			Node byAddress = new Node("127.0.0.1:7744");
			Node byFullID = new Node(byAddress.ID);
			// The first 13 characters of an ID are enough to give back the same full ID and end
			// point.
			Node byID = new Node(byAddress.ID.Substring(0, 13));

			Assert.True(byAddress.OK);
			Assert.Equal(new IPEndPoint(IPAddress.Loopback, 7744), byAddress.EndPoint);
			Assert.Equal("@fwAAAQQB4AAA (127.0.0.1:7744)", byAddress.ID);
			Assert.Equal(byAddress.ID, byFullID.ID);
			Assert.Equal(byAddress.ID, byID.ID);
			Assert.Equal(byAddress.EndPoint, byID.EndPoint);
			Assert.False(new Node("not a node").OK);
			Assert.False(new Node("@short").OK);
		}

		[Fact]
		public void AddNodesDialogAddsValidLinesOnce()
		{
			Server first = StartServer(TempDir());
			Server second = StartServer(TempDir());
			Join(first, TempDir());
			string firstID = new Node(IPAddress.Loopback, first.ListenPort).ID;
			string secondID = new Node(IPAddress.Loopback, second.ListenPort).ID;

			using(AddNodesForm form = new AddNodesForm())
			{
				form.Show();
				// Five lines: the first server by address and again by full ID (one entry
				// expected), junk, the second server by ID prefix, and an empty line.
				Find<TextBox>(form, "tbNodes").Text = string.Join("\r\n",
					"127.0.0.1:" + first.ListenPort, "no node here", firstID, secondID.Substring(0, 13), "");
				Find<Button>(form, "btnOK").PerformClick();
			}

			Assert.Equal(new[] { firstID, secondID }, System.Array.ConvertAll(Network.GetNodes(), nd => nd.ID));
		}

		[Fact]
		public void AgentDropsNodeThatRefuses()
		{
			Server own = StartServer(TempDir());
			Join(own, TempDir());
			// FreePort returns a port whose listener was just stopped, so connecting to this node
			// is expected to fail.
			Node gone = new Node(IPAddress.Loopback, FreePort());

			Network.Instance.AddNode(gone);

			WaitFor(() => Count(gone.ID) == 0);
		}
	}
}
