/*
 * Lets the user paste node addresses, one per line, and adds each line that parses to the shared
 * Network when OK is pressed; Cancel closes without adding.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Telroren.Ozon
{
	public class AddNodesForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox tbNodes;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private System.ComponentModel.Container components = null;

		public AddNodesForm()
		{
			InitializeComponent();
        }

		protected override void Dispose( bool disposing )
		{
			if( disposing ){
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.tbNodes = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// tbNodes
			// 
			this.tbNodes.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.tbNodes.Location = new System.Drawing.Point(8, 8);
			this.tbNodes.Multiline = true;
			this.tbNodes.Name = "tbNodes";
			this.tbNodes.Size = new System.Drawing.Size(272, 216);
			this.tbNodes.TabIndex = 0;
			this.tbNodes.Text = "";
			// 
			// btnOK
			// 
			this.btnOK.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.btnOK.Location = new System.Drawing.Point(16, 232);
			this.btnOK.Name = "btnOK";
			this.btnOK.TabIndex = 1;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.btnCancel.Location = new System.Drawing.Point(104, 232);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "キャンセル";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// AddNodesForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(292, 266);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.tbNodes);
			this.Name = "AddNodesForm";
			this.Text = "ノード追加";
			this.ResumeLayout(false);

		}
		#endregion

        private void btnCancel_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			// Each line goes through the Node text constructor, and lines it cannot parse leave OK
			// false and are skipped without a message.
			foreach(string line in tbNodes.Lines)
			{
				Node node = new Node(line);
				if(node.OK)
					Network.Instance.AddNode(node);
			}
			Close();
		}
	}
}
