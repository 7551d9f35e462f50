/*
 * A process-wide singleton holding the list of peer nodes along with this node's server, agent and
 * ID. Nodes is guarded by locking on itself, and GetNodes returns a copy, so callers can iterate
 * while nodes are added or removed. Adding a new node starts a HELO round through Agent, so Agent
 * must be set before AddNode is called.
 */
using System;
using System.Collections;

namespace Telroren.Ozon
{
	public class Network : IEnumerable
	{
		public static string Version = "0.0";

		private static Network instance = new Network();
		public static Network Instance { get { return instance; } }

		private ArrayList Nodes;
		public Server OwnServer;
		public Agent Agent;
		public string OwnNodeID = "Unknown";
		private Network() { Nodes = new ArrayList(); }

		public static Node[] GetNodes()
		{
			Network network = Network.Instance;
			lock(network.Nodes)
			{
				int count = network.Nodes.Count;
				Node[] nodes = new Node[ count ];
				for(int i = 0; i < count; i++)
					nodes[ i ] = (Node)network.Nodes[ i ];
				return nodes;
			}
		}

		public Node GetNode(int index) { return (Node)Nodes[index]; }
		/// <summary>
		/// A node whose ID is already listed is ignored, and no greeting is sent for it.
		/// </summary>
		public void AddNode(Node nd) { lock(Nodes) { foreach( Node t in Nodes ) if(t.ID == nd.ID) return; Nodes.Add(nd); } Agent.AddHelloRequest(); }
		/// <summary>
		/// Walks backwards so RemoveAt never shifts entries not yet visited, and removes every node
		/// with that ID.
		/// </summary>
		public void RemoveNode(string id) { lock(Nodes) for(int i = Nodes.Count - 1; i >= 0 ; i--) if(GetNode(i).ID == id) Nodes.RemoveAt(i); }
		public void RemoveNode(Node nd) { RemoveNode(nd.ID); }

		public IEnumerator GetEnumerator() { return GetNodes().GetEnumerator(); }
	}

}
