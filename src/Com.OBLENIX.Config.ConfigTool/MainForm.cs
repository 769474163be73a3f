/*
 * Edits the plug-in configuration and registration in a window. The constructor loads one config
 * object, and every handler reads and writes that object directly. Selecting a publishing point
 * rebuilds two lists from it: the web programs whose post data can be edited, and the IP rules.
 * Changes go straight into the point's objects, and nothing reaches storage until Save writes the
 * whole config back. The registration box passes name and code to RegisterManager and then shows
 * the edition it verifies.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using Com.OBLENIX.Config;

namespace Com.OBLENIX.Config.ConfigTool
{
	/// <summary>
	/// 配置工具主窗口：编辑发布点的 Web 程序提交数据和 IP 限制规则，保存配置，保存注册信息
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.GroupBox groupBox4;
		private System.Windows.Forms.ListBox pointListBox;
		private System.Windows.Forms.ListBox webAppListBox;
		private System.Windows.Forms.TextBox postDataTextBox;
		private System.Windows.Forms.Button variableButton;
		private System.Windows.Forms.ListBox ipListBox;
		private System.Windows.Forms.TextBox fromTextBox;
		private System.Windows.Forms.TextBox toTextBox;
		private System.Windows.Forms.NumericUpDown maxConnUpDown;
		private System.Windows.Forms.ComboBox actionComboBox;
		private System.Windows.Forms.Button addButton;
		private System.Windows.Forms.Button deleteButton;
		private System.Windows.Forms.Button saveButton;
		private System.Windows.Forms.TextBox nameTextBox;
		private System.Windows.Forms.TextBox codeTextBox;
		private System.Windows.Forms.Button registerButton;
		private System.Windows.Forms.Label editionLabel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.ComponentModel.Container components = null;

		private ConfigManager configManager = new ConfigManager();
		/// <summary>
		/// Stays null when loading fails, and the point list is then left empty.
		/// </summary>
		private OBLENIXConfig config;

		/// <summary>
		/// 发布点的一个 Web 程序配置项，以及该项插件可以填写的变量类型
		/// </summary>
		private class WebAppListItem
		{
			private string sName;
			private WebApp webApp;
			/// <summary>
			/// A bit mask of HttpVariable.Categorys flags that limits which variables
			/// HttpVariableForm offers for this web program.
			/// </summary>
			private int categorys;

			public string Name { get { return sName; } }
			public WebApp WebApp { get { return webApp; } }
			public int Categorys { get { return categorys; } }

			public WebAppListItem( string name, WebApp webApp, int categorys )
			{
				sName = name;
				this.webApp = webApp;
				this.categorys = categorys;
			}
		}

		public MainForm()
		{
			//
			// Windows 窗体设计器支持所必需的
			//
			InitializeComponent();

			// The chosen string is stored as-is in IPItem.Action.
			actionComboBox.Items.AddRange( new object[] { "allow", "deny" } );
			actionComboBox.SelectedIndex = 0;
			ipListBox.DisplayMember = "ListName";
			webAppListBox.DisplayMember = "Name";
			showEdition();

			try
			{
				// On failure the error is shown and the constructor returns before binding any
				// points.
				config = configManager.LoadByRegister();
			}
			catch( Exception e )
			{
				MessageBox.Show( e.Message, "配置加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error );
				return;
			}
			if( config.WMSPlugin != null && config.WMSPlugin.PublishPoint != null )
			{
				pointListBox.DataSource = config.WMSPlugin.PublishPoint;
				pointListBox.DisplayMember = "Name";
			}
		}

		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows 窗体设计器生成的代码
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.pointListBox = new System.Windows.Forms.ListBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.webAppListBox = new System.Windows.Forms.ListBox();
			this.postDataTextBox = new System.Windows.Forms.TextBox();
			this.variableButton = new System.Windows.Forms.Button();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.ipListBox = new System.Windows.Forms.ListBox();
			this.label1 = new System.Windows.Forms.Label();
			this.fromTextBox = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.toTextBox = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.maxConnUpDown = new System.Windows.Forms.NumericUpDown();
			this.label4 = new System.Windows.Forms.Label();
			this.actionComboBox = new System.Windows.Forms.ComboBox();
			this.addButton = new System.Windows.Forms.Button();
			this.deleteButton = new System.Windows.Forms.Button();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.label5 = new System.Windows.Forms.Label();
			this.nameTextBox = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.codeTextBox = new System.Windows.Forms.TextBox();
			this.registerButton = new System.Windows.Forms.Button();
			this.editionLabel = new System.Windows.Forms.Label();
			this.saveButton = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.groupBox4.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.maxConnUpDown)).BeginInit();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.pointListBox);
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(120, 312);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "发布点";
			// 
			// pointListBox
			// 
			this.pointListBox.ItemHeight = 12;
			this.pointListBox.Location = new System.Drawing.Point(8, 16);
			this.pointListBox.Name = "pointListBox";
			this.pointListBox.Size = new System.Drawing.Size(104, 280);
			this.pointListBox.TabIndex = 0;
			this.pointListBox.SelectedIndexChanged += new System.EventHandler(this.pointListBox_SelectedIndexChanged);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.webAppListBox);
			this.groupBox2.Controls.Add(this.postDataTextBox);
			this.groupBox2.Controls.Add(this.variableButton);
			this.groupBox2.Location = new System.Drawing.Point(136, 8);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(400, 152);
			this.groupBox2.TabIndex = 1;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Web 程序提交数据";
			// 
			// webAppListBox
			// 
			this.webAppListBox.ItemHeight = 12;
			this.webAppListBox.Location = new System.Drawing.Point(8, 16);
			this.webAppListBox.Name = "webAppListBox";
			this.webAppListBox.Size = new System.Drawing.Size(136, 124);
			this.webAppListBox.TabIndex = 0;
			this.webAppListBox.SelectedIndexChanged += new System.EventHandler(this.webAppListBox_SelectedIndexChanged);
			// 
			// postDataTextBox
			// 
			this.postDataTextBox.Location = new System.Drawing.Point(152, 16);
			this.postDataTextBox.Multiline = true;
			this.postDataTextBox.Name = "postDataTextBox";
			this.postDataTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.postDataTextBox.Size = new System.Drawing.Size(240, 96);
			this.postDataTextBox.TabIndex = 1;
			this.postDataTextBox.Text = "";
			this.postDataTextBox.TextChanged += new System.EventHandler(this.postDataTextBox_TextChanged);
			// 
			// variableButton
			// 
			this.variableButton.Location = new System.Drawing.Point(312, 120);
			this.variableButton.Name = "variableButton";
			this.variableButton.Size = new System.Drawing.Size(80, 24);
			this.variableButton.TabIndex = 2;
			this.variableButton.Text = "插入变量";
			this.variableButton.Click += new System.EventHandler(this.variableButton_Click);
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.ipListBox);
			this.groupBox3.Controls.Add(this.label1);
			this.groupBox3.Controls.Add(this.fromTextBox);
			this.groupBox3.Controls.Add(this.label2);
			this.groupBox3.Controls.Add(this.toTextBox);
			this.groupBox3.Controls.Add(this.label3);
			this.groupBox3.Controls.Add(this.maxConnUpDown);
			this.groupBox3.Controls.Add(this.label4);
			this.groupBox3.Controls.Add(this.actionComboBox);
			this.groupBox3.Controls.Add(this.addButton);
			this.groupBox3.Controls.Add(this.deleteButton);
			this.groupBox3.Location = new System.Drawing.Point(136, 168);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(400, 152);
			this.groupBox3.TabIndex = 2;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "IP 限制规则";
			// 
			// ipListBox
			// 
			this.ipListBox.ItemHeight = 12;
			this.ipListBox.Location = new System.Drawing.Point(8, 16);
			this.ipListBox.Name = "ipListBox";
			this.ipListBox.Size = new System.Drawing.Size(224, 124);
			this.ipListBox.TabIndex = 0;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(240, 20);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(48, 16);
			this.label1.Text = "起始IP";
			// 
			// fromTextBox
			// 
			this.fromTextBox.Location = new System.Drawing.Point(288, 16);
			this.fromTextBox.Name = "fromTextBox";
			this.fromTextBox.Size = new System.Drawing.Size(104, 21);
			this.fromTextBox.TabIndex = 1;
			this.fromTextBox.Text = "";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(240, 44);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(48, 16);
			this.label2.Text = "结束IP";
			// 
			// toTextBox
			// 
			this.toTextBox.Location = new System.Drawing.Point(288, 40);
			this.toTextBox.Name = "toTextBox";
			this.toTextBox.Size = new System.Drawing.Size(104, 21);
			this.toTextBox.TabIndex = 2;
			this.toTextBox.Text = "";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(240, 68);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(48, 16);
			this.label3.Text = "最大并发";
			// 
			// maxConnUpDown
			// 
			this.maxConnUpDown.Location = new System.Drawing.Point(288, 64);
			this.maxConnUpDown.Maximum = new decimal(new int[] {10000, 0, 0, 0});
			this.maxConnUpDown.Name = "maxConnUpDown";
			this.maxConnUpDown.Size = new System.Drawing.Size(104, 21);
			this.maxConnUpDown.TabIndex = 3;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(240, 92);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(48, 16);
			this.label4.Text = "动作";
			// 
			// actionComboBox
			// 
			this.actionComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.actionComboBox.Location = new System.Drawing.Point(288, 88);
			this.actionComboBox.Name = "actionComboBox";
			this.actionComboBox.Size = new System.Drawing.Size(104, 20);
			this.actionComboBox.TabIndex = 4;
			// 
			// addButton
			// 
			this.addButton.Location = new System.Drawing.Point(256, 116);
			this.addButton.Name = "addButton";
			this.addButton.Size = new System.Drawing.Size(64, 24);
			this.addButton.TabIndex = 5;
			this.addButton.Text = "添加";
			this.addButton.Click += new System.EventHandler(this.addButton_Click);
			// 
			// deleteButton
			// 
			this.deleteButton.Location = new System.Drawing.Point(328, 116);
			this.deleteButton.Name = "deleteButton";
			this.deleteButton.Size = new System.Drawing.Size(64, 24);
			this.deleteButton.TabIndex = 6;
			this.deleteButton.Text = "删除";
			this.deleteButton.Click += new System.EventHandler(this.deleteButton_Click);
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.Add(this.label5);
			this.groupBox4.Controls.Add(this.nameTextBox);
			this.groupBox4.Controls.Add(this.label6);
			this.groupBox4.Controls.Add(this.codeTextBox);
			this.groupBox4.Controls.Add(this.registerButton);
			this.groupBox4.Controls.Add(this.editionLabel);
			this.groupBox4.Location = new System.Drawing.Point(8, 328);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(440, 72);
			this.groupBox4.TabIndex = 3;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "注册";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(8, 20);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(48, 16);
			this.label5.Text = "注册名";
			// 
			// nameTextBox
			// 
			this.nameTextBox.Location = new System.Drawing.Point(56, 16);
			this.nameTextBox.Name = "nameTextBox";
			this.nameTextBox.Size = new System.Drawing.Size(144, 21);
			this.nameTextBox.TabIndex = 0;
			this.nameTextBox.Text = "";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(8, 44);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(48, 16);
			this.label6.Text = "注册码";
			// 
			// codeTextBox
			// 
			this.codeTextBox.Location = new System.Drawing.Point(56, 40);
			this.codeTextBox.Name = "codeTextBox";
			this.codeTextBox.Size = new System.Drawing.Size(288, 21);
			this.codeTextBox.TabIndex = 1;
			this.codeTextBox.Text = "";
			// 
			// registerButton
			// 
			this.registerButton.Location = new System.Drawing.Point(352, 38);
			this.registerButton.Name = "registerButton";
			this.registerButton.Size = new System.Drawing.Size(80, 24);
			this.registerButton.TabIndex = 2;
			this.registerButton.Text = "注册";
			this.registerButton.Click += new System.EventHandler(this.registerButton_Click);
			// 
			// editionLabel
			// 
			this.editionLabel.Location = new System.Drawing.Point(208, 20);
			this.editionLabel.Name = "editionLabel";
			this.editionLabel.Size = new System.Drawing.Size(224, 16);
			// 
			// saveButton
			// 
			this.saveButton.Location = new System.Drawing.Point(456, 368);
			this.saveButton.Name = "saveButton";
			this.saveButton.Size = new System.Drawing.Size(80, 24);
			this.saveButton.TabIndex = 4;
			this.saveButton.Text = "保存配置";
			this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.ClientSize = new System.Drawing.Size(544, 408);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.groupBox4);
			this.Controls.Add(this.saveButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "WMS 功能扩展插件配置工具";
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.groupBox4.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.maxConnUpDown)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		private PublishPoint selectedPoint
		{
			get { return (PublishPoint)pointListBox.SelectedItem; }
		}

		private void pointListBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			PublishPoint point = selectedPoint;
			// Every per-point web program gets the Common, ServerStatus and PublishPoint
			// variables. User validation entries add UserValidate, and timer and checker entries
			// add PlayTime. So the basic authentication timer gets all five flags.
			int pointVariables = (int)HttpVariable.Categorys.Common | (int)HttpVariable.Categorys.ServerStatus | (int)HttpVariable.Categorys.PublishPoint;
			int user = (int)HttpVariable.Categorys.UserValidate;
			int playTime = (int)HttpVariable.Categorys.PlayTime;
			ArrayList webApps = new ArrayList();

			// addWebApp skips null web programs, so only configured entries are listed, in this
			// fixed order.
			if( point.BasicAuthen != null )
			{
				addWebApp( webApps, "用户验证", point.BasicAuthen.WebApp, pointVariables | user );
				addWebApp( webApps, "用户验证－播放计时", point.BasicAuthen.Timer == null ? null : point.BasicAuthen.Timer.WebApp, pointVariables | user | playTime );
				addWebApp( webApps, "用户验证－定时检查", point.BasicAuthen.Checker == null ? null : point.BasicAuthen.Checker.WebApp, pointVariables | user | playTime );
			}
			if( point.AuthorAgent != null )
			{
				addWebApp( webApps, "授权代理", point.AuthorAgent.WebApp, pointVariables );
				addWebApp( webApps, "授权代理－播放计时", point.AuthorAgent.Timer == null ? null : point.AuthorAgent.Timer.WebApp, pointVariables | playTime );
				addWebApp( webApps, "授权代理－定时检查", point.AuthorAgent.Checker == null ? null : point.AuthorAgent.Checker.WebApp, pointVariables | playTime );
			}
			// 状态报告没有播放请求，只能使用服务器和发布点状态变量
			if( config.WMSPlugin.Global != null && config.WMSPlugin.Global.StatusReport != null )
			{
				// The global status report appears under every point but is one WebApp object, so
				// editing it from any point changes the same entry.
				addWebApp( webApps, "状态报告", config.WMSPlugin.Global.StatusReport.WebApp, (int)HttpVariable.Categorys.ServerStatus | (int)HttpVariable.Categorys.PublishPoint );
			}
			webAppListBox.DataSource = webApps;
			// Refreshes the post data box for the new list directly rather than relying on the
			// list box to raise its own event.
			webAppListBox_SelectedIndexChanged( sender, e );

			// The rule list is rebuilt from the point's IPItem array, with each rule wrapped for
			// display.
			ipListBox.Items.Clear();
			if( point.IPLimit != null && point.IPLimit.IPItem != null )
			{
				foreach( IPItem item in point.IPLimit.IPItem )
				{
					ipListBox.Items.Add( new IPItemListItem( item ) );
				}
			}
		}

		private void addWebApp( ArrayList webApps, string name, WebApp webApp, int categorys )
		{
			if( webApp != null )
			{
				webApps.Add( new WebAppListItem( name, webApp, categorys ) );
			}
		}

		private void webAppListBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			WebAppListItem item = ( WebAppListItem )webAppListBox.SelectedItem;
			// With nothing selected, both the box and the button are disabled, which is what lets
			// variableButton_Click cast the selection without a check.
			postDataTextBox.Enabled = variableButton.Enabled = item != null;
			// Setting Text raises postDataTextBox_TextChanged, which writes the same text back
			// into the selected item.
			postDataTextBox.Text = item == null ? "" : item.WebApp.PostData;
		}

		private void postDataTextBox_TextChanged(object sender, System.EventArgs e)
		{
			WebAppListItem item = ( WebAppListItem )webAppListBox.SelectedItem;
			if( item != null )
			{
				// Each keystroke updates the WebApp in the loaded config; the change is stored
				// only when Save is pressed.
				item.WebApp.PostData = postDataTextBox.Text;
			}
		}

		private void variableButton_Click(object sender, System.EventArgs e)
		{
			HttpVariableForm form = new HttpVariableForm( ( ( WebAppListItem )webAppListBox.SelectedItem ).Categorys );
			if( form.ShowDialog( this ) == DialogResult.OK )
			{
				// 将选定的变量插入到光标处
				string values = "";
				foreach( HttpVariable variable in form.SelectedVariables )
				{
					// Variables are joined in SelectedVariables order with no separator.
					values += variable.Value;
				}
				int caret = postDataTextBox.SelectionStart;
				postDataTextBox.Text = postDataTextBox.Text.Insert( caret, values );
				// The caret moves past the inserted text. With text "a=&b=", the caret at 2 and
				// values "X", the result is "a=X&b=" with the caret at 3.
				postDataTextBox.SelectionStart = caret + values.Length;
			}
			form.Dispose();
		}

		private void addButton_Click(object sender, System.EventArgs e)
		{
			IPItem item = new IPItem();
			item.From = fromTextBox.Text.Trim();
			item.To = toTextBox.Text.Trim();
			item.MaxConn = (int)maxConnUpDown.Value;
			// 未设置 MaxConnSpecified 时 XmlSerializer 不会保存 MaxConn
			item.MaxConnSpecified = true;
			item.Action = (string)actionComboBox.SelectedItem;
			try
			{
				// IPv6 addresses are accepted as well.
				System.Net.IPAddress.Parse( item.From );
				System.Net.IPAddress.Parse( item.To );
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message, "IP地址无效", MessageBoxButtons.OK, MessageBoxIcon.Error );
				return;
			}
			ipListBox.Items.Add( new IPItemListItem( item ) );
			storeRules();
		}

		private void deleteButton_Click(object sender, System.EventArgs e)
		{
			if( ipListBox.SelectedIndex != -1 )
			{
				ipListBox.Items.RemoveAt( ipListBox.SelectedIndex );
				storeRules();
			}
		}

		/// <summary>
		/// 将列表中的 IP 限制规则写回所选发布点的配置
		/// </summary>
		private void storeRules()
		{
			// Replaces the point's whole IPItem array with the list box contents in display order,
			// creating an IPLimit first if the point has none.
			PublishPoint point = selectedPoint;
			if( point.IPLimit == null )
			{
				point.IPLimit = new IPLimit();
			}
			IPItem[] items = new IPItem[ipListBox.Items.Count];
			for( int i = 0; i < items.Length; i++ )
			{
				items[i] = ( ( IPItemListItem )ipListBox.Items[i] ).ToIPItem();
			}
			point.IPLimit.IPItem = items;
		}

		private void saveButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Writes the whole config, including edits made under every point.
				configManager.SaveByRegister( config );
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message, "保存配置失败", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}

		private void registerButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				new RegisterManager().Register( nameTextBox.Text.Trim(), codeTextBox.Text.Trim() );
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message, "注册失败", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
			// The edition is refreshed even when registration failed.
			showEdition();
		}

		/// <summary>
		/// 显示注册信息验证出的版本
		/// </summary>
		private void showEdition()
		{
			// The checks run in order (license, advanced, trade), the first true flag wins, and
			// the trial label is the fallback.
			RegisterManager rm = new RegisterManager();
			rm.VerifyRegister();
			string edition = "试用版";
			if( rm.LicenseEdition )
			{
				edition = "许可版";
			}
			else if( rm.AdvancedEdition )
			{
				edition = "高级版";
			}
			else if( rm.TradeEdition )
			{
				edition = "普及版";
			}
			editionLabel.Text = "当前版本：" + edition;
		}
	}
}
