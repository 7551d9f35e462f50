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
			Network ntwk = Network.Instance;
			lock(ntwk.Nodes)
			{
				int num = ntwk.Nodes.Count;
				Node[] array = new Node[ num ];
				for(int i = 0; i < num; i++)
					array[ i ] = (Node)ntwk.Nodes[ i ];
				return array;
			}
		}

		public Node GetNode(int index) { return (Node)Nodes[index]; }
		public void AddNode(Node nd) { lock(Nodes) { foreach( Node t in Nodes ) if(t.ID == nd.ID) return; Nodes.Add(nd); } Agent.AddHelloRequest(); }
		public void RemoveNode(string id) { lock(Nodes) for(int i = Nodes.Count - 1; i >= 0 ; i--) if(GetNode(i).ID == id) Nodes.RemoveAt(i); }
		public void RemoveNode(Node nd) { RemoveNode(nd.ID); }

		public IEnumerator GetEnumerator() { return GetNodes().GetEnumerator(); }
	}

}
