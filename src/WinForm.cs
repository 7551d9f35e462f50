/*
 * Main window that starts two file servers on a dat folder beside the executable. One faces peers
 * on port 7743 on all interfaces; the other is a loopback gateway on port 50000 whose missing
 * files go to the Agent. The Setting tab edits both ports and the root path, applied together by
 * the update button. The Node tab lists, adds and removes nodes in the shared Network and shows
 * this node's own ID.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Telroren.Ozon
{
	public class WinForm : System.Windows.Forms.Form
	{
        private System.Windows.Forms.TabControl tabMain;
        private System.Windows.Forms.TabPage tpNodes;
        private System.Windows.Forms.ListBox lbNodes;
        private System.Windows.Forms.Button btnAddNode;
        private System.Windows.Forms.Button btnDelNode;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tbOwnNodeID;
        private System.Windows.Forms.TabPage tpSetting;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.NumericUpDown udListenPort;
        private System.Windows.Forms.NumericUpDown udGatewayPort;
        private System.Windows.Forms.Button btnUpdateSetting;
        private System.Windows.Forms.Button btnCancelSetting;
        private System.Windows.Forms.Button btnShowNodes;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox tbPathBase;
        private Server Server;
        private Server Gateway;
        private Agent Agent;
        const int DefaultListenPort = 7743;
        const int DefaultGatewayPort = 50000;
		private System.ComponentModel.Container components = null;

		public WinForm()
		{
			InitializeComponent();
		}
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
            this.tabMain = new System.Windows.Forms.TabControl();
            this.tpSetting = new System.Windows.Forms.TabPage();
            this.tbPathBase = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.btnCancelSetting = new System.Windows.Forms.Button();
            this.btnUpdateSetting = new System.Windows.Forms.Button();
            this.udGatewayPort = new System.Windows.Forms.NumericUpDown();
            this.udListenPort = new System.Windows.Forms.NumericUpDown();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.tpNodes = new System.Windows.Forms.TabPage();
            this.btnShowNodes = new System.Windows.Forms.Button();
            this.tbOwnNodeID = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnDelNode = new System.Windows.Forms.Button();
            this.btnAddNode = new System.Windows.Forms.Button();
            this.lbNodes = new System.Windows.Forms.ListBox();
            this.tabMain.SuspendLayout();
            this.tpSetting.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.udGatewayPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.udListenPort)).BeginInit();
            this.tpNodes.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabMain
            // 
            this.tabMain.Controls.Add(this.tpSetting);
            this.tabMain.Controls.Add(this.tpNodes);
            this.tabMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabMain.Location = new System.Drawing.Point(0, 0);
            this.tabMain.Name = "tabMain";
            this.tabMain.SelectedIndex = 0;
            this.tabMain.Size = new System.Drawing.Size(292, 266);
            this.tabMain.TabIndex = 0;
            // 
            // tpSetting
            // 
            this.tpSetting.Controls.Add(this.tbPathBase);
            this.tpSetting.Controls.Add(this.label4);
            this.tpSetting.Controls.Add(this.btnCancelSetting);
            this.tpSetting.Controls.Add(this.btnUpdateSetting);
            this.tpSetting.Controls.Add(this.udGatewayPort);
            this.tpSetting.Controls.Add(this.udListenPort);
            this.tpSetting.Controls.Add(this.label3);
            this.tpSetting.Controls.Add(this.label2);
            this.tpSetting.Location = new System.Drawing.Point(4, 21);
            this.tpSetting.Name = "tpSetting";
            this.tpSetting.Size = new System.Drawing.Size(284, 241);
            this.tpSetting.TabIndex = 1;
            this.tpSetting.Text = "Setting";
            // 
            // tbPathBase
            // 
            this.tbPathBase.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbPathBase.Location = new System.Drawing.Point(96, 72);
            this.tbPathBase.Name = "tbPathBase";
            this.tbPathBase.Size = new System.Drawing.Size(176, 19);
            this.tbPathBase.TabIndex = 5;
            this.tbPathBase.Text = "";
            this.tbPathBase.TextChanged += new System.EventHandler(this.tbPathBase_TextChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(8, 72);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(57, 15);
            this.label4.TabIndex = 4;
            this.label4.Text = "Root Path";
            // 
            // btnCancelSetting
            // 
            this.btnCancelSetting.Location = new System.Drawing.Point(88, 104);
            this.btnCancelSetting.Name = "btnCancelSetting";
            this.btnCancelSetting.TabIndex = 7;
            this.btnCancelSetting.Text = "キャンセル";
            this.btnCancelSetting.Click += new System.EventHandler(this.btnCancelSetting_Click);
            // 
            // btnUpdateSetting
            // 
            this.btnUpdateSetting.Location = new System.Drawing.Point(8, 104);
            this.btnUpdateSetting.Name = "btnUpdateSetting";
            this.btnUpdateSetting.TabIndex = 6;
            this.btnUpdateSetting.Text = "設定更新";
            this.btnUpdateSetting.Click += new System.EventHandler(this.btnUpdateSetting_Click);
            // 
            // udGatewayPort
            // 
            this.udGatewayPort.Location = new System.Drawing.Point(96, 40);
            this.udGatewayPort.Maximum = new System.Decimal(new int[] {
                                                                          65535,
                                                                          0,
                                                                          0,
                                                                          0});
            this.udGatewayPort.Name = "udGatewayPort";
            this.udGatewayPort.TabIndex = 3;
            this.udGatewayPort.ValueChanged += new System.EventHandler(this.udListenPort_ValueChanged);
            this.udGatewayPort.Leave += new System.EventHandler(this.udGatewayPort_Leave);
            // 
            // udListenPort
            // 
            this.udListenPort.Location = new System.Drawing.Point(96, 8);
            this.udListenPort.Maximum = new System.Decimal(new int[] {
                                                                         65535,
                                                                         0,
                                                                         0,
                                                                         0});
            this.udListenPort.Name = "udListenPort";
            this.udListenPort.TabIndex = 1;
            this.udListenPort.ValueChanged += new System.EventHandler(this.udListenPort_ValueChanged);
            this.udListenPort.Leave += new System.EventHandler(this.udListenPort_Leave);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(8, 40);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(76, 15);
            this.label3.TabIndex = 2;
            this.label3.Text = "Gateway Port";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(8, 16);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(52, 15);
            this.label2.TabIndex = 0;
            this.label2.Text = "P2P Port";
            // 
            // tpNodes
            // 
            this.tpNodes.Controls.Add(this.btnShowNodes);
            this.tpNodes.Controls.Add(this.tbOwnNodeID);
            this.tpNodes.Controls.Add(this.label1);
            this.tpNodes.Controls.Add(this.btnDelNode);
            this.tpNodes.Controls.Add(this.btnAddNode);
            this.tpNodes.Controls.Add(this.lbNodes);
            this.tpNodes.Location = new System.Drawing.Point(4, 21);
            this.tpNodes.Name = "tpNodes";
            this.tpNodes.Size = new System.Drawing.Size(284, 241);
            this.tpNodes.TabIndex = 0;
            this.tpNodes.Text = "Node";
            // 
            // btnShowNodes
            // 
            this.btnShowNodes.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.btnShowNodes.Location = new System.Drawing.Point(168, 184);
            this.btnShowNodes.Name = "btnShowNodes";
            this.btnShowNodes.TabIndex = 5;
            this.btnShowNodes.Text = "表示更新";
            this.btnShowNodes.Click += new System.EventHandler(this.btnShowNodes_Click);
            // 
            // tbOwnNodeID
            // 
            this.tbOwnNodeID.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.tbOwnNodeID.Location = new System.Drawing.Point(72, 216);
            this.tbOwnNodeID.Name = "tbOwnNodeID";
            this.tbOwnNodeID.ReadOnly = true;
            this.tbOwnNodeID.Size = new System.Drawing.Size(144, 19);
            this.tbOwnNodeID.TabIndex = 4;
            this.tbOwnNodeID.Text = "Unknown";
            // 
            // label1
            // 
            this.label1.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(8, 216);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(58, 15);
            this.label1.TabIndex = 3;
            this.label1.Text = "自ノードID:";
            // 
            // btnDelNode
            // 
            this.btnDelNode.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.btnDelNode.Location = new System.Drawing.Point(88, 184);
            this.btnDelNode.Name = "btnDelNode";
            this.btnDelNode.TabIndex = 2;
            this.btnDelNode.Text = "削除";
            this.btnDelNode.Click += new System.EventHandler(this.btnDelNode_Click);
            // 
            // btnAddNode
            // 
            this.btnAddNode.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.btnAddNode.Location = new System.Drawing.Point(8, 184);
            this.btnAddNode.Name = "btnAddNode";
            this.btnAddNode.TabIndex = 1;
            this.btnAddNode.Text = "追加";
            this.btnAddNode.Click += new System.EventHandler(this.btnAddNode_Click);
            // 
            // lbNodes
            // 
            this.lbNodes.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbNodes.ItemHeight = 12;
            this.lbNodes.Location = new System.Drawing.Point(8, 8);
            this.lbNodes.Name = "lbNodes";
            this.lbNodes.Size = new System.Drawing.Size(264, 172);
            this.lbNodes.TabIndex = 0;
            // 
            // WinForm
            // 
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Controls.Add(this.tabMain);
            this.Name = "WinForm";
            this.Text = "Ozon dat server 0.0";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.WinForm_Closing);
            this.Load += new System.EventHandler(this.WinForm_Load);
            this.tabMain.ResumeLayout(false);
            this.tpSetting.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.udGatewayPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.udListenPort)).EndInit();
            this.tpNodes.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

		/// <summary>
		/// Windows Forms needs the UI thread in a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new WinForm());
		}

        // For Form

        private void WinForm_Load(object sender, System.EventArgs e)
        {
            string path = System.Windows.Forms.Application.StartupPath + "\\dat";
            Agent = new Agent(path);
            Server = new Server(DefaultListenPort,path,null,false);
            Server.Start();
            Gateway = new Server(DefaultGatewayPort,path,Agent,true);
            Gateway.Start();
            Network.Instance.Agent = Agent;
            Network.Instance.OwnServer = Server;
            // Filling the controls fires their change handlers, which enable the update and cancel
            // buttons, so the buttons are disabled only afterwards.
            udListenPort.Value = Server.ListenPort;
            udGatewayPort.Value = Gateway.ListenPort;
            tbPathBase.Text = Server.PathBase;
            btnUpdateSetting.Enabled = false;
            btnCancelSetting.Enabled = false;
            this.Text = "Ozon dat server " + Network.Version;
        }

        private void WinForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Server.Stop();
            Gateway.Stop();
            Agent.Stop();
        }

        /// <summary>
        /// Both port boxes share this handler for ValueChanged.
        /// </summary>
        private void udListenPort_ValueChanged(object sender, System.EventArgs e)
        {
            btnUpdateSetting.Enabled = true;
            btnCancelSetting.Enabled = true;
        }

        private void udListenPort_Leave(object sender, System.EventArgs e)
        {
            // On leaving the box, the buttons are enabled again only if the shown value differs
            // from the port in use.
            if(udListenPort.Value != Server.ListenPort) udListenPort_ValueChanged(sender,null);
        }

        private void udGatewayPort_Leave(object sender, System.EventArgs e)
        {
            if(udGatewayPort.Value != Gateway.ListenPort) udListenPort_ValueChanged(sender,null);
        }

        private void tbPathBase_TextChanged(object sender, System.EventArgs e)
        {
            btnUpdateSetting.Enabled = true;
            btnCancelSetting.Enabled = true;        
        }

        private void btnUpdateSetting_Click(object sender, System.EventArgs e)
        {
            // The path is copied to all three objects first. Each ListenPort assignment restarts
            // its server only when the value changed, and Stop and Start take this same lock again
            // on this thread, which is allowed.
            lock(Network.Instance)
            {
                Server.PathBase = tbPathBase.Text;
                Gateway.PathBase = tbPathBase.Text;
                Agent.PathBase = tbPathBase.Text;
                Server.ListenPort = Convert.ToInt32(udListenPort.Value);
                Gateway.ListenPort = Convert.ToInt32(udGatewayPort.Value);
                btnUpdateSetting.Enabled = false;
                btnCancelSetting.Enabled = false;
            }
        }

        private void btnCancelSetting_Click(object sender, System.EventArgs e)
        {
            // Restores the controls from the running servers; the buttons are disabled last
            // because these assignments fire the change handlers.
            udListenPort.Value = Server.ListenPort;
            udGatewayPort.Value = Gateway.ListenPort;
            tbPathBase.Text = Server.PathBase;
            btnUpdateSetting.Enabled = false;
            btnCancelSetting.Enabled = false;
        }

        private void btnAddNode_Click(object sender, System.EventArgs e)
        {
            using(AddNodesForm form = new AddNodesForm())
                form.ShowDialog(this);
            btnShowNodes_Click(null,null);
        }

        private void btnDelNode_Click(object sender, System.EventArgs e)
        {
            object obj = lbNodes.SelectedItem;
            // The list holds ID strings, so removal goes by ID; with nothing selected, only the
            // list is refreshed.
            if(obj!=null) Network.Instance.RemoveNode(obj.ToString());
            btnShowNodes_Click(null,null);
        }

        private void btnShowNodes_Click(object sender, System.EventArgs e)
        {
            // Rebuilds the list from Network.Instance, which server threads also add to, then
            // shows the own ID held there.
            lbNodes.Items.Clear();
            foreach(Node n in Network.Instance)
            {
                lbNodes.Items.Add(n.ID);
            }
            tbOwnNodeID.Text = Network.Instance.OwnNodeID;
        }
	}
}
