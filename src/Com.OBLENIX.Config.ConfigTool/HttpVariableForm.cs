/*
 * Shows a modal picker for placeholder variables, grouped by category, drawn from a fixed built-in
 * list. The constructor builds one category for each flag bit set in its argument and binds them
 * to the category list. Picking a category sorts its variables by name and binds them to the
 * variable list. Selecting a variable shows its description. The add button or a double-click
 * copies the selected variables into SelectedVariables. HttpVariable holds a name and description,
 * formats the braced placeholder, and also serves as the comparer used for sorting.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace Com.OBLENIX.Config.ConfigTool
{
	public class HttpVariableForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.TextBox varTextBox;
		private System.Windows.Forms.ListBox varListBox;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ToolTip toolTip1;
		/// <summary>
		/// Stays null until button1_Click runs, so a cancelled dialog leaves it unset. After an add
		/// with nothing selected it is an empty array.
		/// </summary>
		public HttpVariable[] SelectedVariables;

		/// <summary>
		/// Pairs a display name with an ArrayList of HttpVariable items; that list is sorted in
		/// place each time the category is shown.
		/// </summary>
		private class HttpVariableCategory
		{
			private string sName;
			private ArrayList httpVariableList;

			public string Name { get { return sName; } }

			public ArrayList HttpVariableList { get { return httpVariableList; } set { httpVariableList = value; } }

			public HttpVariableCategory( string name ) { sName = name; }
		}

		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.ListBox varCategoryListBox;
		
		/// <summary>
		/// categorys is a bit mask of Categorys values; for example Common|ServerStatus = 1|2 = 3
		/// yields two categories. Categories are always added in the order Common, UserValidate,
		/// ServerStatus, PublishPoint, PlayTime, which is not the order of their flag values. A
		/// mask of 0 leaves the category list empty.
		/// </summary>
		public HttpVariableForm( int categorys )
		{
			//
			// Windows 窗体设计器支持所必需的
			//
			InitializeComponent();

			ArrayList varCategoryList = new ArrayList();

			HttpVariableCategory varCategory;
			ArrayList httpVariableList;

			if( ( categorys & (int)HttpVariable.Categorys.Common ) > 0 )
			{
				varCategory = new HttpVariableCategory( "通用" );
				httpVariableList = new ArrayList();
				httpVariableList.Add( new HttpVariable( "PublishPoint", "客户端请求的发布点的名称。" ) );
				httpVariableList.Add( new HttpVariable( "ClientIP", "客户端的 IP 地址，如果客户端是使用了代理服务器，则 ClientIP 表示的是代理服务器的 IP 地址。" ) );
				httpVariableList.Add( new HttpVariable( "ServerIP", "服务器的 IP 地址，如果服务器有多个网卡，则 ServerIP 表示的是目前与客户端连接的 IP 地址。" ) );
				httpVariableList.Add( new HttpVariable( "MediaUrl", "客户端点播的媒体 URL 地址，该 URL 是经过“协议翻转”后的 URL，关于“协议翻转”请参看 WMS 的帮助文档。" ) );
				httpVariableList.Add( new HttpVariable( "MediaPath", "客户端点播的媒体的实际物理路径。" ) );
				httpVariableList.Add( new HttpVariable( "SessionID", "会话 ID，第一个连接到 WMS 的会话ID为 1，第二个为 2，以此类推。" ) );
				httpVariableList.Add( new HttpVariable( "PlayerInfo", "客户端播放器的描述信息，包括播放器的名称和版本号以及GUID等信息。" ) );
				httpVariableList.Add( new HttpVariable( "PlayerGuid", "客户端播放器的标识符，如果客户端播放器没有启用“发送唯一标识”功能（Windows Media Player 默认为禁用），则 PlayerGuid 并不能唯一标识一个客户端播放器，因为播放器每次发送给服务器的都是临时产生的随机标识符。" ) );
				httpVariableList.Add( new HttpVariable( "Cookie", "客户端发送的Cookie。" ) );
				httpVariableList.Add( new HttpVariable( "CurrentTime", "服务器当前的时间，格式为：yyyy-mm-dd hh:mm:ss 。" ) );
				httpVariableList.Add( new HttpVariable( "OriginalParam", "点播 URL 中的原始参数，也就是URL中“?”号以后的部分。" ) );
				varCategory.HttpVariableList = httpVariableList;

				varCategoryList.Add( varCategory );
			}

			if( ( categorys & (int)HttpVariable.Categorys.UserValidate ) > 0 )
			{
				varCategory = new HttpVariableCategory( "用户验证" );
				httpVariableList = new ArrayList();
				httpVariableList.Add( new HttpVariable( "Username", "用户在播放器验证框中输入的用户名。" ) );
				httpVariableList.Add( new HttpVariable( "Password", "用户在播放器验证框中输入的密码。" ) );
				varCategory.HttpVariableList = httpVariableList;

				varCategoryList.Add( varCategory );
			}

			if( ( categorys & (int)HttpVariable.Categorys.ServerStatus ) > 0 )
			{
				varCategory = new HttpVariableCategory( "服务器状态" );
				httpVariableList = new ArrayList();
				httpVariableList.Add( new HttpVariable( "CpuUse", "当前的 CPU 负荷百分比值，0～100。" ) );
				httpVariableList.Add( new HttpVariable( "SBandwidth", "当前消耗的网络带宽，单位为 Kbps。" ) );
				httpVariableList.Add( new HttpVariable( "SClient", "当前已经连接到服务器的客户端数。" ) );
				httpVariableList.Add( new HttpVariable( "SName", "服务器的名称，也就是在“我的电脑”-“属性”-“计算机名”中显示的计算机名称。" ) );
				httpVariableList.Add( new HttpVariable( "StartTime", "服务器启动的时间，格式为：yyyy-mm-dd hh:mm:ss。" ) );
				httpVariableList.Add( new HttpVariable( "SStatus", "服务器的运行状态。\r\n\r\nRUN：运行正常\r\nWARN：发生非致命错误\r\nERROR：发生严重错误" ) );
				httpVariableList.Add( new HttpVariable( "Version", "服务器安装的 WMS 的版本号。" ) );
				httpVariableList.Add( new HttpVariable( "ServerIPs", "服务器的IP地址，如果有多个IP地址，使用“|”号进行分隔。" ) );
				varCategory.HttpVariableList = httpVariableList;

				varCategoryList.Add( varCategory );
			}

			if( ( categorys & (int)HttpVariable.Categorys.PublishPoint ) > 0 )
			{
				varCategory = new HttpVariableCategory( "发布点状态" );
				httpVariableList = new ArrayList();
				// Names ending in "[]" produce a Value such as "{PClient[]}" with empty brackets;
				// the description tells the user to fill in the publish-point name.
				httpVariableList.Add( new HttpVariable( "PClient[]", "当前已连接到发布点的客户端数，方括号中填入发布点的名称。" ) );
				httpVariableList.Add( new HttpVariable( "PBandwidth[]", "发布点消耗的网络带宽，单位为 Kbps，方括号中填入发布点的名称，如：PBandwidth[movie] 表示发布点 movie 的带宽消耗。\r\n安装WMS后的默认发布点的名称用 / 表示，如：PBandwidth[/]。" ) );
				httpVariableList.Add( new HttpVariable( "PStatus[]", "发布点的状态，方括号中填入发布点的名称。\r\n\r\nRUN：运行正常\r\nWARN：有非致命错误发生\r\nERROR：发生严重错误" ) );
				httpVariableList.Add( new HttpVariable( "PPath[]", "发布点发布的内容的实际位置，方括号中填入发布点的名称。" ) );
				httpVariableList.Add( new HttpVariable( "PType[]", "发布点的类型，方括号中填入发布点的名称。\r\n\r\nON_DEMAND：点播发布点\r\nBROADCAST：广播发布点\r\nCACHE_PROXY_ON_DEMAND：用于缓存/代理的点播发布点\r\nCACHE_PROXY_BROADCAST：用于缓存/代理的广播发布点" ) );
				varCategory.HttpVariableList = httpVariableList;

				varCategoryList.Add( varCategory );
			}

			if( ( categorys & (int)HttpVariable.Categorys.PlayTime ) > 0 )
			{
				varCategory = new HttpVariableCategory( "播放计时" );
				httpVariableList = new ArrayList();
				httpVariableList.Add( new HttpVariable( "PlayStart", "播放开始时刻，格式为：yyyy-mm-dd hh:mm:ss。" ) );
				httpVariableList.Add( new HttpVariable( "PlayEnd", "播放结束时刻，格式为：yyyy-mm-dd hh:mm:ss。" ) );
				httpVariableList.Add( new HttpVariable( "PlayTime", "播放的总时间，不包括暂停播放期间的时间，单位：秒。" ) );
				varCategory.HttpVariableList = httpVariableList;

				varCategoryList.Add( varCategory );
			}

			// varCategoryListBox_SelectedIndexChanged reads each bound HttpVariableCategory to
			// fill varListBox, and DisplayMember shows its Name.
			varCategoryListBox.DataSource = varCategoryList;
			varCategoryListBox.DisplayMember = "Name";

			// These are set before varListBox has a DataSource and take effect once a category's
			// list is bound. The list shows the bare name, while SelectedValue gives the braced
			// placeholder.
			varListBox.DisplayMember = "Name";
			varListBox.ValueMember = "Value";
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
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(HttpVariableForm));
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.varCategoryListBox = new System.Windows.Forms.ListBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.varTextBox = new System.Windows.Forms.TextBox();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.varListBox = new System.Windows.Forms.ListBox();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.BackColor = System.Drawing.Color.Transparent;
			this.groupBox1.Controls.Add(this.varCategoryListBox);
			this.groupBox1.Location = new System.Drawing.Point(8, 16);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(112, 104);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "变量类型";
			// 
			// varCategoryListBox
			// 
			this.varCategoryListBox.ItemHeight = 12;
			this.varCategoryListBox.Location = new System.Drawing.Point(8, 16);
			this.varCategoryListBox.Name = "varCategoryListBox";
			this.varCategoryListBox.Size = new System.Drawing.Size(96, 76);
			this.varCategoryListBox.TabIndex = 0;
			this.toolTip1.SetToolTip(this.varCategoryListBox, "可选择的变量类型");
			this.varCategoryListBox.SelectedIndexChanged += new System.EventHandler(this.varCategoryListBox_SelectedIndexChanged);
			// 
			// groupBox2
			// 
			this.groupBox2.BackColor = System.Drawing.Color.Transparent;
			this.groupBox2.Controls.Add(this.varTextBox);
			this.groupBox2.Location = new System.Drawing.Point(8, 128);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(280, 96);
			this.groupBox2.TabIndex = 2;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "变量说明";
			// 
			// varTextBox
			// 
			this.varTextBox.AcceptsReturn = true;
			this.varTextBox.AcceptsTab = true;
			this.varTextBox.BackColor = System.Drawing.Color.White;
			this.varTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.varTextBox.Location = new System.Drawing.Point(8, 16);
			this.varTextBox.Multiline = true;
			this.varTextBox.Name = "varTextBox";
			this.varTextBox.ReadOnly = true;
			this.varTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.varTextBox.Size = new System.Drawing.Size(264, 72);
			this.varTextBox.TabIndex = 0;
			this.varTextBox.Text = "";
			this.toolTip1.SetToolTip(this.varTextBox, "变量的说明。");
			// 
			// groupBox3
			// 
			this.groupBox3.BackColor = System.Drawing.Color.Transparent;
			this.groupBox3.Controls.Add(this.varListBox);
			this.groupBox3.Location = new System.Drawing.Point(128, 16);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(112, 104);
			this.groupBox3.TabIndex = 1;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "变量列表";
			// 
			// varListBox
			// 
			this.varListBox.ItemHeight = 12;
			this.varListBox.Location = new System.Drawing.Point(8, 16);
			this.varListBox.Name = "varListBox";
			this.varListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
			this.varListBox.Size = new System.Drawing.Size(96, 76);
			this.varListBox.TabIndex = 0;
			this.toolTip1.SetToolTip(this.varListBox, "双击添加选定的变量。");
			this.varListBox.DoubleClick += new System.EventHandler(this.varListBox_DoubleClick);
			this.varListBox.SelectedIndexChanged += new System.EventHandler(this.varListBox_SelectedIndexChanged);
			// 
			// toolTip1
			// 
			this.toolTip1.AutomaticDelay = 100;
			this.toolTip1.AutoPopDelay = 10000;
			this.toolTip1.InitialDelay = 100;
			this.toolTip1.ReshowDelay = 20;
			this.toolTip1.ShowAlways = true;
			// 
			// button1
			// 
			this.button1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("button1.BackgroundImage")));
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.button1.Location = new System.Drawing.Point(248, 32);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(40, 24);
			this.button1.TabIndex = 3;
			this.button1.Text = "添加";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("button2.BackgroundImage")));
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.button2.Location = new System.Drawing.Point(248, 72);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(40, 24);
			this.button2.TabIndex = 4;
			this.button2.Text = "取消";
			// 
			// HttpVariableForm
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.BackColor = System.Drawing.SystemColors.Control;
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(298, 232);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.button2);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "HttpVariableForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "变量选择";
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// ToString gives the name, a blank line, then the description; a null selection clears the
		/// box instead.
		/// </summary>
		private void varListBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if( varListBox.SelectedItem == null )
			{
				varTextBox.Text = "";
				return;
			}
			varTextBox.Text = varListBox.SelectedItem.ToString();
		}

		/// <summary>
		/// Reuses the add logic to fill SelectedVariables, then setting DialogResult closes the
		/// modal form with OK, just as button1 does.
		/// </summary>
		private void varListBox_DoubleClick(object sender, System.EventArgs e)
		{
			button1_Click( sender, e );
			DialogResult = DialogResult.OK;
		}

		private void varCategoryListBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Sort works in place with a throwaway HttpVariable as the comparer, so the category
			// keeps the sorted order on later visits. Rebinding DataSource replaces the shown
			// items and the current selection.
			ArrayList arrVariables = ( ( HttpVariableCategory )varCategoryListBox.SelectedItem ).HttpVariableList;
			arrVariables.Sort( new HttpVariable() );
			varListBox.DataSource = arrVariables;
		}

		/// <summary>
		/// The array is sized to the selection count, since MultiExtended allows several items; the
		/// form then closes with OK through button1's DialogResult.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
			SelectedVariables = new HttpVariable[varListBox.SelectedItems.Count];
			varListBox.SelectedItems.CopyTo( SelectedVariables, 0 );
		}

	}

	/// <summary>
	/// 可以在 HTTP 协议的连接参数中使用的动态变量
	/// </summary>
	public class HttpVariable : IComparer
	{
		/// <summary>
		/// Only the two-argument constructor sets sName, so the comparer-only instance has a null
		/// name.
		/// </summary>
		private string sName;
		private string sDescription;

		public string Name { get { return sName; } }
		/// <summary>
		/// For example a name of "ClientIP" gives "{ClientIP}".
		/// </summary>
		public string Value { get { return "{" + sName + "}"; } }
		public string Description { get { return sDescription; } set { sDescription = value; } }

		/// <summary>
		/// 变量是类型
		/// </summary>
		public enum Categorys : int
		{
			/// <summary>
			/// 通用变量
			/// </summary>
			Common = 1,

			/// <summary>
			/// 播放验证相关变量
			/// </summary>
			UserValidate = 8,

			/// <summary>
			/// 服务器状态
			/// </summary>
			ServerStatus = 2,

			/// <summary>
			/// 发布点状态
			/// </summary>
			PublishPoint = 4,

			/// <summary>
			/// 播放时间
			/// </summary>
			PlayTime = 16,
		}

		/// <summary>
		/// Leaves both fields null; such an instance is fit only to serve as the comparer.
		/// </summary>
		public HttpVariable()
		{
		}

		public HttpVariable( string name, string desc )
		{
			sName = name;
			sDescription = desc;
		}

		public override string ToString()
		{
			// The multiline varTextBox shows "\r\n\r\n" as a blank line between the name and the
			// description.
			return sName + "\r\n\r\n" + sDescription;
		}

		/// <summary>
		/// Sorts by Name using string.CompareTo, which is culture-sensitive; for example "CpuUse"
		/// sorts before "SBandwidth". The casts throw InvalidCastException if an item is not an
		/// HttpVariable.
		/// </summary>
		public int Compare( object x, object y )
		{
			HttpVariable first = (HttpVariable)x;
			HttpVariable second = (HttpVariable)y;

			return first.Name.CompareTo( second.Name );
		}
	}
}
