using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Com.OBLENIX.Config;

namespace Com.OBLENIX.Config
{
	/// <summary>
	/// ConfigManager 用于管理配置文件中的数据，可以通过注册表获取配置
	/// 文件中的配置信息，也可以将修改后的信息保存到配置文件中
	/// </summary>
	public class ConfigManager
	{
		// 保存从配置文件中解析出的配置
		private OBLENIXConfig config;

		/// <summary>
		/// 构造函数
		/// </summary>
		public ConfigManager()
		{
		}

		/// <summary>
		/// 从注册表中获取配置文件位置，然后读取配置文件
		/// </summary>
		/// <returns>解析出的配置信息</returns>
		public OBLENIXConfig LoadByRegister()
		{
			string filename; 
			RegistryKey rootKey = null, subKey = null;

			try
			{
				rootKey = Registry.LocalMachine;
				subKey = rootKey.OpenSubKey("SOFTWARE\\OBLENIX\\");
				filename = (string)subKey.GetValue("ConfigFile");
				return LoadFromFile(filename);
			}
			catch(Exception)
			{
				throw new Exception("无法从注册表中获取配置文件位置！");
			}
			finally
			{
				if(subKey != null)
				{
					subKey.Close();
				}
				if(rootKey != null)
				{
					rootKey.Close();
				}
			}
		}

		/// <summary>
		/// 通过注册表获取配置文件存储位置，然后保存配置
		/// </summary>
		/// <param name="newConfig">新的配置</param>
		public void SaveByRegister(OBLENIXConfig newConfig)
		{
			string filename; 

			try
			{
				RegistryKey rootKey = Registry.LocalMachine;
				RegistryKey subKey = rootKey.OpenSubKey("SOFTWARE\\OBLENIX\\");
				filename = (string)subKey.GetValue("ConfigFile");
				subKey.Close();
			}
			catch(Exception)
			{
				throw new Exception("无法从注册表中获取配置文件的保存位置！");
			}
			SaveToFile(filename, newConfig);
		}

		/// <summary>
		/// 读取并解析配置文件
		/// </summary>
		/// <param name="filename">配置文件名</param>
		/// <returns>解析出的配置信息</returns>
		public OBLENIXConfig LoadFromFile(string filename)
		{
			XmlSerializer xs = null;
			XmlReader xr = null;

			if(! File.Exists(filename))
			{
				throw new ArgumentException("配置文件不存在，" + filename);
			}

			try
			{
				xs = new XmlSerializer(typeof(OBLENIXConfig));
				xr = new XmlTextReader(filename);
				return config = (OBLENIXConfig) xs.Deserialize(xr);
			}
			catch(Exception e)
			{
				throw new Exception("无法解析配置文件，请重新运行配置工具配置插件，" + e.Message);
			}
			finally
			{
				if(xr != null)
				{
					xr.Close();
				}
			}
		}

		/// <summary>
		/// 保存配置
		/// </summary>
		/// <param name="filename">配置文件名</param>
		/// <param name="newConfig">新的配置</param>
		public void SaveToFile(string filename, OBLENIXConfig newConfig)
		{
			XmlSerializer xs = null;
			XmlWriter xw = null;

			try
			{
				xs = new XmlSerializer(typeof(OBLENIXConfig));
				xw = new XmlTextWriter(filename, Encoding.UTF8);
				xs.Serialize(xw, newConfig);
			}
			catch(Exception e)
			{
				throw new Exception("无法保存配置文件，" + e.Message);
			}
			finally
			{
				if(xw != null)
				{
					xw.Close();
				}
			}
		}

		/// <summary>
		/// 查找具有指定名称的发布点配置信息
		/// </summary>
		/// <param name="publishPointName">发布点名称</param>
		/// <param name="maxQuery">最大搜索次数</param>
		/// <returns>指定的发布点配置</returns>
		public PublishPoint QueryPublishPointConfig(string publishPointName, int maxQuery)
		{
			// 如果还没有解析配置文件则先解析配置文件
			if(config == null)
			{
				try
				{
					LoadByRegister();
				}
				catch(Exception e)
				{
					throw new Exception("无法加载插件配置，" + e.Message);
				}
			}

			// 查找指定的发布点配置
			lock(this)
			{
				if(config.WMSPlugin != null && config.WMSPlugin.PublishPoint != null)
				{
					for(int i = 0; i < config.WMSPlugin.PublishPoint.Length; i++)
					{
						// 如果指定了最大查询次数，则当查询次数超过最大查询次数时停止搜索
						// 如果最大查询次数为0，则不限制最大查询次数
						if(maxQuery > 0 && maxQuery <= i)
						{
							break;
						}
						if(config.WMSPlugin.PublishPoint[i].Name.ToLower().Equals(publishPointName.ToLower()))
						{
							return config.WMSPlugin.PublishPoint[i];
						}
					}
				}
				throw new Exception("配置文件中未包含发布点 " + publishPointName + " 的配置");
			}
		}
	}
}

namespace Com.OBLENIX.Config
{
	/// <summary>
	/// 插件基于特定IP地址进行播放控制的数据结构
	/// </summary>
	[SerializableAttribute()]
	[XmlTypeAttribute(AnonymousType=true)]
	[XmlRootAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd", IsNullable=false)]
	[GeneratedCodeAttribute("xsd", "2.0.50727.42")]
	[DesignerCategoryAttribute("code")]
	[DebuggerStepThroughAttribute()]
	public class IPLimit
	{
		
		private IPItem[] iPItemField;
		
		private string defaultActionField;
		
		private int defaultMaxConnField;
		
		private bool defaultMaxConnFieldSpecified;
		
		/// <remarks/>
		[XmlElementAttribute("IPItem")]
		public IPItem[] IPItem
		{
			get
			{
				return this.iPItemField;
			}
			set
			{
				this.iPItemField = value;
			}
		}
		
		/// <remarks/>
		[XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
		public string DefaultAction
		{
			get
			{
				return this.defaultActionField;
			}
			set
			{
				this.defaultActionField = value;
			}
		}
		
		/// <remarks/>
		[XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
		public int DefaultMaxConn
		{
			get
			{
				return this.defaultMaxConnField;
			}
			set
			{
				this.defaultMaxConnField = value;
			}
		}
		
		/// <remarks/>
		[XmlIgnoreAttribute()]
		public bool DefaultMaxConnSpecified
		{
			get
			{
				return this.defaultMaxConnFieldSpecified;
			}
			set
			{
				this.defaultMaxConnFieldSpecified = value;
			}
		}
	}
	
	/// <remarks/>
	[SerializableAttribute()]
	[XmlTypeAttribute(AnonymousType=true)]
	[XmlRootAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd", IsNullable=false)]
	[GeneratedCodeAttribute("xsd", "2.0.50727.42")]
	[DesignerCategoryAttribute("code")]
	[DebuggerStepThroughAttribute()]
	public class Global
	{
		
		private Log logField;
		
		private StatusReport statusReportField;
		
		private Encrypt encryptField;
		
		private Certificate certificateField;
		
		private int updateIntervalField;
		
		private bool updateIntervalFieldSpecified;
		
		/// <remarks/>
		public Log Log
		{
			get
			{
				return this.logField;
			}
			set
			{
				this.logField = value;
			}
		}
		
		/// <remarks/>
		public StatusReport StatusReport
		{
			get
			{
				return this.statusReportField;
			}
			set
			{
				this.statusReportField = value;
			}
		}
		
		/// <remarks/>
		public Encrypt Encrypt
		{
			get
			{
				return this.encryptField;
			}
			set
			{
				this.encryptField = value;
			}
		}
		
		/// <remarks/>
		public Certificate Certificate
		{
			get
			{
				return this.certificateField;
			}
			set
			{
				this.certificateField = value;
			}
		}
		
		/// <remarks/>
		[XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
		public int UpdateInterval
		{
			get
			{
				return this.updateIntervalField;
			}
			set
			{
				this.updateIntervalField = value;
			}
		}
		
		/// <remarks/>
		[XmlIgnoreAttribute()]
		public bool UpdateIntervalSpecified
		{
			get
			{
				return this.updateIntervalFieldSpecified;
			}
			set
			{
				this.updateIntervalFieldSpecified = value;
			}
		}
	}
}

namespace Com.OBLENIX.Config
{
	/// <summary>
	/// ConfigManager.QueryPublishPointConfig 的最大搜索次数
	/// </summary>
	public class PublishPointConfigType
	{
		/// <summary>
		/// 试用版只搜索前两个发布点配置
		/// </summary>
		public const int BASIC_AUTHEN_TRAIL_EDITION = 2;
		/// <summary>
		/// 搜索全部发布点配置
		/// </summary>
		public const int BASIC_AUTHEN = 0;
	}
}
