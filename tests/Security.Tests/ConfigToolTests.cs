/*
 * Drives the config tool's main window against a throwaway copy of the test config. The
 * constructor copies the file, points the registry's ConfigFile value at the copy, opens the form
 * and selects the first publishing point; Dispose closes the form and points the registry back.
 * Tests fill controls and press buttons with PerformClick, then use savedPoint to press Save and
 * reload the first point from the copy, which shows what reached disk. The variable picker is
 * answered by pick, which arms a timer before opening it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Com.OBLENIX.Config;
using Com.OBLENIX.Config.ConfigTool;
using Microsoft.Win32;
using Xunit;
using static Com.OBLENIX.Tests.TestEnvironment;

namespace Com.OBLENIX.Tests
{
	/// <summary>The config tool's main window on a copy of the test config (needs a display).</summary>
	public class ConfigToolTests : IDisposable
	{
		private readonly string copy = Path.Combine(Dir, "tool.xml");
		private readonly MainForm form;

		public ConfigToolTests()
		{
			// Overwriting on each construction gives every test the unchanged config, since
			// savedPoint writes its edits into this copy.
			File.Copy(ConfigFile, copy, true);
			setConfigFile(copy);
			form = new MainForm();
			form.Show();
			// Every edit then lands on the first publishing point, which is the one savedPoint
			// reads back as PublishPoint[0].
			find<ListBox>(form, "pointListBox").SelectedIndex = 0;
		}

		public void Dispose()
		{
			form.Close();
			// Other tests expect the registry to name the shared config file, so the value must be
			// put back.
			setConfigFile(ConfigFile);
		}

		private static void setConfigFile(string file)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OBLENIX\", true))
			{
				key.SetValue("ConfigFile", file);
			}
		}

		private static T find<T>(Control parent, string name) where T : Control
		{
			// Nested containers are searched too; Single throws when no control or more than one
			// has the name.
			return (T)parent.Controls.Find(name, true).Single();
		}

		private PublishPoint savedPoint()
		{
			find<Button>(form, "saveButton").PerformClick();
			return new ConfigManager().LoadFromFile(copy).WMSPlugin.PublishPoint[0];
		}

		/// <summary>Opens the variable picker for the chosen entry, answers it by clicking the named button
		/// after choosing the given category and variable (or none), and returns the categories it listed.</summary>
		private string[] pick(int category, int variable, string button)
		{
			string[] categories = null;
			// The click below returns only after the picker closes, so the answer has to come from
			// a timer tick that runs while the picker is up. The returned categories are filled by
			// that tick.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				HttpVariableForm picker = Application.OpenForms.OfType<HttpVariableForm>().FirstOrDefault();
				if (picker != null)
				{
					timer.Stop();
					ListBox categoryList = find<ListBox>(picker, "varCategoryListBox");
					categories = categoryList.Items.Cast<object>().Select(c => categoryList.GetItemText(c)).ToArray();
					// A variable of -1 skips choosing and only closes the picker with the given
					// button.
					if (variable >= 0)
					{
						categoryList.SelectedIndex = category;
						ListBox variableList = find<ListBox>(picker, "varListBox");
						variableList.ClearSelected();
						variableList.SetSelected(variable, true);
					}
					find<Button>(picker, button).PerformClick();
				}
			};
			timer.Start();
			find<Button>(form, "variableButton").PerformClick();
			return categories;
		}

		[Fact]
		public void AVariableChosenInThePickerLandsInTheEntrysPostData()
		{
			ListBox webApps = find<ListBox>(form, "webAppListBox");
			Assert.Equal(4, webApps.Items.Count);
			webApps.SelectedIndex = 2;
			TextBox postData = find<TextBox>(form, "postDataTextBox");
			// With the caret at the '&', the chosen variable goes in there. The fifth category's
			// second variable puts {PlayStart} between {Username} and '&'.
			postData.SelectionStart = postData.Text.IndexOf('&');
			Assert.Equal(new string[] { "通用", "用户验证", "服务器状态", "发布点状态", "播放计时" }, pick(4, 1, "button1"));
			Assert.Equal("Username={Username}{PlayStart}&Password={Password}", postData.Text);
			Assert.Equal(postData.Text, savedPoint().BasicAuthen.Checker.WebApp.PostData);
		}

		[Fact]
		public void TheStatusReportEntryOffersOnlyServerAndPointVariables()
		{
			ListBox webApps = find<ListBox>(form, "webAppListBox");
			webApps.SelectedIndex = 3;
			Assert.Equal("状态报告", webApps.GetItemText(webApps.SelectedItem));
			Assert.Equal(new string[] { "服务器状态", "发布点状态" }, pick(0, -1, "button2"));
		}

		[Fact]
		public void RulesAddedAndDeletedSurviveSaveAndReload()
		{
			ListBox rules = find<ListBox>(form, "ipListBox");
			Assert.Equal(2, rules.Items.Count);
			rules.SelectedIndex = 0;
			find<Button>(form, "deleteButton").PerformClick();
			find<TextBox>(form, "fromTextBox").Text = "127.0.7.1";
			find<TextBox>(form, "toTextBox").Text = "127.0.7.9";
			find<NumericUpDown>(form, "maxConnUpDown").Value = 3;
			find<ComboBox>(form, "actionComboBox").SelectedItem = "deny";
			find<Button>(form, "addButton").PerformClick();
			// After the first rule is deleted, the new rule is second and is listed as action, max
			// connections and range.
			Assert.Equal("[DENY] [3] [127.0.7.1-127.0.7.9]", rules.GetItemText(rules.Items[1]));

			IPItem[] items = savedPoint().IPLimit.IPItem;
			// Only the former second rule and the new one remain, in that order.
			Assert.Equal(new string[] { "127.0.5.255", "127.0.7.1" }, items.Select(i => i.From).ToArray());
			Assert.Equal(1, items[0].MaxConn);
			Assert.Equal(3, items[1].MaxConn);
			Assert.Equal("deny", items[1].Action);
		}

		[Fact]
		public void ARegistrationWithAWrongCodeStaysTrial()
		{
			find<TextBox>(form, "nameTextBox").Text = "127.0.0.1";
			find<TextBox>(form, "codeTextBox").Text = Convert.ToBase64String(new byte[128]);
			find<Button>(form, "registerButton").PerformClick();
			try
			{
				Assert.Equal("127.0.0.1", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OBLENIX\").GetValue("RegisterName"));
				Assert.Equal("当前版本：试用版", find<Label>(form, "editionLabel").Text);
			}
			finally
			{
				// Both values that Register writes are removed even when an assertion fails, so
				// later tests find no registration.
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OBLENIX\", true);
				key.DeleteValue("RegisterName");
				key.DeleteValue("RegisterCode");
			}
		}
	}
}
