/*
 * Drives the main WinForm end to end: once shown it listens on 7743 and 50000, applying settings
 * moves both listeners and the root path, and cancelling restores the applied values. The nodes
 * tab then lists the form's own node, shows its ID and deletes it from Network.Instance. The ports
 * are read from the controls afterwards, so the test checks the values the form kept.
 */
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace Telroren.Ozon.Tests
{
	// Needs a display: run under xvfb-run.
	public class WindowTests : PeerTest
	{
		[Fact]
		public void WindowRunsServersAndAppliesSettingsAndNodes()
		{
			string root = TempDir();
			WriteFile(root, "/a.txt", "from root");
			int p2p = FreePort(), gateway = FreePort();
			using(WinForm form = new WinForm())
			{
				form.Show();
				Assert.True(Listening(7743));
				Assert.True(Listening(50000));

				Find<NumericUpDown>(form, "udListenPort").Value = p2p;
				Find<NumericUpDown>(form, "udGatewayPort").Value = gateway;
				Find<TextBox>(form, "tbPathBase").Text = root;
				// Apply moves the P2P server to p2p and the gateway to gateway, both serving from
				// root, and the old ports stop listening.
				Find<Button>(form, "btnUpdateSetting").PerformClick();
				Assert.False(Listening(7743));
				Assert.False(Listening(50000));
				Assert.EndsWith("from root", Get(p2p, "/a.txt"));
				Assert.EndsWith("from root", Get(gateway, "/a.txt"));

				Find<NumericUpDown>(form, "udListenPort").Value = 7000;
				Find<TextBox>(form, "tbPathBase").Text = "elsewhere";
				// Cancel drops the unapplied edits and puts back the values last applied.
				Find<Button>(form, "btnCancelSetting").PerformClick();
				Assert.Equal(p2p, Find<NumericUpDown>(form, "udListenPort").Value);
				Assert.Equal(root, Find<TextBox>(form, "tbPathBase").Text);

				Find<TabControl>(form, "tabMain").SelectedIndex = 1;
				string ownID = new Node(IPAddress.Loopback, p2p).ID;
				// The node added is the form's own P2P server; OwnNodeID is set only some time
				// after the add, so the test polls for it.
				Network.Instance.AddNode(new Node(IPAddress.Loopback, p2p));
				WaitFor(() => Network.Instance.OwnNodeID == ownID);
				Find<Button>(form, "btnShowNodes").PerformClick();
				ListBox list = Find<ListBox>(form, "lbNodes");
				Assert.Equal(new object[] { ownID }, new System.Collections.ArrayList(list.Items).ToArray());
				Assert.Equal(ownID, Find<TextBox>(form, "tbOwnNodeID").Text);

				list.SelectedIndex = 0;
				// Deleting the selected entry removes it from Network and from the list box alike.
				Find<Button>(form, "btnDelNode").PerformClick();
				Assert.Empty(Network.GetNodes());
				Assert.Empty(list.Items);
				form.Close();
			}
		}
	}
}
