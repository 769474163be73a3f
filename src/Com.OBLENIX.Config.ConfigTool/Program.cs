/*
 * Entry point: enables visual styles, then runs MainForm as the main window until it closes.
 */
using System;
using System.Windows.Forms;

namespace Com.OBLENIX.Config.ConfigTool
{
	/// <summary>
	/// 配置工具的入口
	/// </summary>
	public class Program
	{
		[STAThread]
		public static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run( new MainForm() );
		}
	}
}
