/*
 * Holds a peer's IPv4 address, port and text ID, built from typed text or from an address and
 * port. The compact ID is '@' followed by six base64 characters for the four address bytes and six
 * for the port's bytes. GetID builds that ID, the text constructor parses it, and OK marks a node
 * that is usable.
 */
using System;
using System.Collections;
using System.Net;
using System.Text;

namespace Telroren.Ozon
{
	/// <summary>
	/// ノード
	/// </summary>
	public class Node
	{
		private string id;
		private IPAddress ip;
		private int port;
		private Hashtable board;
		private DateTime lastConnect;
        public bool OK;

        public string ID{get{return id;}}
        public IPAddress IP{get{return ip;}}
        public int Port{get{return port;}}
        public IPEndPoint EndPoint{get{return new IPEndPoint(ip,port);}}

        public Node(string id)
        {
            try
            {
                if(id.StartsWith("@"))
                {
                    //@xxxxxxYYYYYY
                    //xxxxxx ・・・ base64-encoded IP
                    //YYYYYY ・・・ base64-encoded Port
                    this.id = id.Substring(0,13);
                    string head = id.Substring(1,6)+"==";
                        //xxxxxx ・・・ 先頭から6
                    byte[] ipba = Convert.FromBase64String(head);
                    string ipstr = ipba[0] + "." + ipba[1] + "." + ipba[2] + "." + ipba[3];
                    ip = IPAddress.Parse(ipstr);
                    
                    head = id.Substring(7,6)+"==";
                        // YYYYYY ・・・ base64-encoded Port
                    byte[] b = Convert.FromBase64String(head);
                    port = BitConverter.ToInt32(b,0);
                }
                else if( id.IndexOf(":") > 0 )
                {
                    int index = id.IndexOf(":");
                    string ipString = id.Substring(0,index);
                    string portString = id.Substring(index+1);
                    ip = IPAddress.Parse(ipString);
                    port = Convert.ToInt32(portString);
                    this.id = GetID(ip,port);
                }
                else
                {
                    OK = false;
                    return;
                }
            }
            catch (Exception)
            {
                // Any parse failure, such as short text, bad base64 or a bad address, leaves OK
                // false without running init.
                OK = false;
                return;
            }
            init();
        }

		public Node(IPAddress ip,int port)
		{
			this.ip = ip;
			this.port = port;
			id = GetID(ip,port);
            init();
        }

        private void init()
        {
			board = new Hashtable();
			lastConnect = DateTime.MinValue;
			OK = true;

            byte[] b = ip.GetAddressBytes();
            id += " (";
            id += b[0].ToString();
            id += ".";
            id += b[1].ToString();
            id += ".";
            id += b[2].ToString();
            id += ".";
            id += b[3].ToString();
            id += ":";
            id += port.ToString();
            id += ")";
        }

        public void SetOK()
		{
			lastConnect = DateTime.Now;
			OK = true;
		}

        /// <summary>
        /// Takes every (length/4)-th address byte, so it yields four bytes for IPv4 or IPv6. From
        /// each eight-character base64 string it keeps six characters, dropping only the '=='
        /// padding.
        /// </summary>
        public static string GetID(IPAddress ip, int port)
        {
            byte[] b = ip.GetAddressBytes();
            byte[] res = new byte[4];
            int step = b.Length/4;
            for(int i=0;i<4;i++)
                res[i] = b[ i * step ];
            string host = Convert.ToBase64String(res);
            host = host.Substring(0,6);
            string p = Convert.ToBase64String(BitConverter.GetBytes(port));
            p = p.Substring(0,6);
            return "@" + host + p;
        }
    }
}
