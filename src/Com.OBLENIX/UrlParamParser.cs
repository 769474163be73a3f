/*
 * Expands {variable} placeholders in a query-string template with values taken from the WMS
 * context, server and publishing-point counters, and OtherParam. Each name=value pair is then
 * URL-encoded as GB2312, and its value is encrypted first when CryptoUtility is set. Parse drives
 * the work: fetchValue resolves each name and escapes & in values as %26, so that encodeParams,
 * which splits on &, keeps them whole and restores them before encoding. Pairs that came from
 * originalparam are recorded in originalPairs during the same Parse call and are left unencrypted.
 * A failed variable does not throw: the failure is added to PromptInfo and the placeholder expands
 * to nothing.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Web;
using Microsoft.WindowsMediaServices.Interop;

namespace Com.OBLENIX
{
	/// <summary>
	/// 提供对带有特定格式和变量的用于发送到服务器的字符串参数的解析
	/// 数据定义格式如：url?param={variable}
	/// </summary>
	public class UrlParamParser
	{
		// 插件统计上下文工具
		private WMSContextTool ctxTool;
		// 开始插件配置文件中的提示信息
		private ArrayList promptInfo;
		// 用于加密请求参数
		private CryptoUtility encrypt;
		// 存储其它可用变量
		private Hashtable otherParam;
		// 本次解析中 OriginalParam 的各个参数，它们不加密
		private ArrayList originalPairs = new ArrayList();

		/// <summary>
		/// 在解析过程中发生的可恢复错误信息
		/// </summary>
		public ArrayList PromptInfo
		{
			// Messages accumulate across Parse calls until ClearPrompt is called.
			get{return promptInfo;}
		}

		/// <summary>
		/// 用于加密 HTTP 请求参数的对象，对除 OriginalParam 以外的参数全部进行GB2312编码＋URL编码＋Base64编码
		/// 如果为 null 则对所有参数都进行GB2312编码＋URL编码
		/// 对于返回包中的URL不进行加密
		/// </summary>
		public CryptoUtility CryptoUtility
		{
			get{return encrypt;}
			// It is read for each pair inside encodeParams, so setting it takes effect from the
			// next Parse.
			set{encrypt = value;}
		}

		/// <summary>
		/// 读取任何其它额外可用变量
		/// </summary>
		public Hashtable OtherParam
		{
			// Callers fill the keys Username, Password, PlayStart, PlayEnd and PlayTime, which
			// fetchValue reads.
			get{return otherParam;}
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="ctxTool">插件上下文工具，用于读取变量</param>
		public UrlParamParser(WMSContextTool ctxTool)
		{
			this.ctxTool = ctxTool;
			promptInfo = new ArrayList();
			otherParam = new Hashtable();
		}

		/// <summary>
		/// 使用 HTTP 变量代替字符串中定义的变量，
		/// 字符串定义格式如：url?param={variable}，其中 variable 是系统能够识别的 HTTP 变量名
		/// </summary>
		/// <param name="format">带有特定格式和变量的字符串</param>
		/// <returns>替换并且编码后的字符串</returns>
		public string Parse(string format)
		{
			if(format == null)
			{
				return null;
			}

			// 用于定位变量位置
			int pos1 = 0, pos2 = 0, fpos = 0;
			// 存储变量
			string variable = null;
			// 存储替换变量后的字符串
			string ret = "";
			// Cleared so that only this call's originalparam pairs escape encryption.
			originalPairs.Clear();

			// Trace for "a={x}&b=1": the '{' is at index 2, so "a=" is copied; the '}' is at index
			// 4, so variable is "x" and pos2 is 5; no further '{' follows, and the tail "&b=1" is
			// appended after the loop.
			fpos = format.IndexOf("{");
			while(fpos != -1)
			{
				// 更新前一变量结束位置
				pos1 = fpos + 1;
				// 将前一变量结束位置一直到下一变量开始位置之前的内容复制到返回字符串中
				ret += format.Substring(pos2, pos1-pos2-1);

				fpos = format.IndexOf("}", pos1);
				if(fpos != -1)
				{
					// 将变量位置移动到“}”之后的下一个字符（下一次循环时再寻找“{”）
					pos2 = fpos + 1;
					// 提取变量名
					variable = format.Substring(pos1, pos2-pos1-1);
					// 获取变量值并将其复制到返回字符串中
					ret += fetchValue(variable);
				}
				else
				{
					// 没有匹配的“}”，剩余内容按原样保留
					pos2 = pos1 - 1;
					// With no closing brace, pos2 points back at the '{', so the tail copy keeps
					// "{x..." literally.
					break;
				}

				// 寻找下一个“{”
				fpos = format.IndexOf("{", pos2);
			}

			// 将最后一个变量之后剩余的字符串复制到返回字符串中
			ret += format.Substring(pos2);
			// 对替换变量后的字符串进行GB2312编码和URL编码
			ret = encodeParams(ret);
			
			// The result always ends in '&', because encodeParams appends one after every pair.
			return ret;
		}

		/// <summary>
		/// 清空提示信息列表
		/// </summary>
		public void ClearPrompt()
		{
			promptInfo.Clear();
		}

		/// <summary>
		/// 针对URL传递的参数进行编码
		/// </summary>
		/// <param name="paramStr">URL链接中的参数字符串</param>
		/// <returns>编码后的参数字符串</returns>
		private string encodeParams(string paramStr)
		{
			if(paramStr == null)
			{
				return null;
			}

			Encoding encodeFormat = Encoding.GetEncoding("gb2312");	
			// Pieces without '=' are dropped entirely: "a=1&flag&b=2" becomes "a=1&b=2&".
			string[] paramArr = paramStr.Split('&');
			int pos = 0;
			string encodeParamStr = "";
			string v = "";

			for(int i = 0; i < paramArr.Length; i++)
			{
				pos = paramArr[i].IndexOf('=');

				if(pos == -1)
					continue;

				// The name and its '=' are copied without encoding; only the value is encoded.
				encodeParamStr += paramArr[i].Substring(0, pos+1);
				// This restores the & that fetchValue escaped; a literal %26 written in the
				// template also becomes & here.
				v = paramArr[i].Substring(pos+1).Replace("%26", "&");
				// originalPairs holds the raw "k=v" strings, so a pair skips encryption only if
				// its text is exactly unchanged.
				if(encrypt != null && !originalPairs.Contains(paramArr[i]))
				{
					// The Base64 output can contain '+', '/' and '=', which UrlEncode escapes.
					encodeParamStr += HttpUtility.UrlEncode(encrypt.Encrypt(v), encodeFormat);
				}
				else
				{
					encodeParamStr += HttpUtility.UrlEncode(v, encodeFormat);
				}
				encodeParamStr += "&";
			}
			return encodeParamStr;
		}

		/// <summary>
		/// 从 WMS 上下文获取 HTTP 变量值
		/// </summary>
		/// <param name="variable">HTTP 变量名</param>
		/// <returns>如果变量名定义正确并能获取到有效值则返回指定变量的值，否则返回 null</returns>
		private string fetchValue(string variable)
		{
			if(variable == null)
			{
				return null;
			}

			// Variable names match case-insensitively.
			string temp = variable.ToLower();
			string ret = null;
			IWMSServer server;

			try
			{
				if(temp.Equals("publishpoint"))
				{
					ret = ctxTool.GetPublishPoint();
				}
				else if(temp.Equals("clientip"))
				{
					ret = ctxTool.GetClientIP();
				}
				else if(temp.Equals("serverip"))
				{
					ret = ctxTool.GetServerIP();
				}
				else if(temp.Equals("mediaurl"))
				{
					ret = ctxTool.GetMediaUrl();
				}
				else if(temp.Equals("mediapath"))
				{
					ret = ctxTool.GetMediaPath();
				}
				else if(temp.Equals("sessionid"))
				{
					ret = ctxTool.GetPlayerId().ToString();
				}
				else if(temp.Equals("playerinfo"))
				{
					ret = ctxTool.GetPlayerInfo();
				}
				else if(temp.Equals("playerguid"))
				{
					ret = ctxTool.GetPlayerGuid();
				}
				else if(temp.Equals("cookie"))
				{
					ret = ctxTool.GetHeaderLine("Cookie");
				}
				else if(temp.Equals("currenttime"))
				{
					ret = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				}
				else if(temp.Equals("cpuuse"))
				{
					server = new WMSServer();
					ret = server.CPUUtilization.ToString();
				}
				else if(temp.Equals("sbandwidth"))
				{
					server = new WMSServer();
					ret = server.CurrentCounters.PlayerAllocatedBandwidth.ToString();
				}
				else if(temp.Equals("sclient"))
				{
					server = new WMSServer();
					ret = server.CurrentCounters.ConnectedPlayers.ToString();
				}
				else if(temp.Equals("sname"))
				{
					server = new WMSServer();
					ret = server.Name;
				}
				else if(temp.Equals("starttime"))
				{
					server = new WMSServer();
					DateTime time = server.StartTime;
					ret = time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
				}
				else if(temp.Equals("sstatus"))
				{
					server = new WMSServer();
					WMS_SERVER_STATUS status = server.Status;
					if(status.Equals(WMS_SERVER_STATUS.WMS_SERVER_RUNNING))
					{
						ret = "RUN";
					}
					else if(status.Equals(WMS_SERVER_STATUS.WMS_SERVER_ERROR))
					{
						ret = "WARN";
					}
					else
					{
						ret = "ERROR";
					}
				}
				else if(temp.Equals("version"))
				{
					server = new WMSServer();
					ret = server.Version;
				}
				else if(temp.Equals("serverips"))
				{
					server = new WMSServer();
					IWMSAvailableIPAddresses ips = server.AvailableIPAddresses;
					if(ips != null)
					{
						for(int i = 0; i < ips.Count; i++)
						{
							// ret starts as null, and adding a string to null yields the string,
							// so two addresses give "a|b|", trimmed to "a|b"; with no addresses
							// ret stays null and the null check below records a prompt.
							ret += ips[i] + "|";
						}
						if(ret != null)
						{
							ret = ret.Substring(0, ret.Length-1);
						}
					}
				}
				else if(temp.StartsWith("pclient"))
				{
					// Names take the form pclient[name]; findPublishPoint reads the name from
					// between the brackets.
					IWMSPublishingPoint pp = findPublishPoint(temp);
					ret = pp.CurrentCounters.ConnectedPlayers.ToString();
				}
				else if(temp.StartsWith("pbandwidth"))
				{
					IWMSPublishingPoint pp = findPublishPoint(temp);
					ret = pp.CurrentCounters.PlayerAllocatedBandwidth.ToString();
				}
				else if(temp.StartsWith("ppath"))
				{
					IWMSPublishingPoint pp = findPublishPoint(temp);
					ret = pp.Path;
				}
				else if(temp.StartsWith("pstatus"))
				{
					IWMSPublishingPoint pp = findPublishPoint(temp);
					WMS_PUBLISHING_POINT_STATUS status = pp.Status;
					if(status.Equals(WMS_PUBLISHING_POINT_STATUS.WMS_PUBLISHING_POINT_RUNNING))
					{
						ret = "RUN";
					}
					else if(status.Equals(WMS_PUBLISHING_POINT_STATUS.WMS_PUBLISHING_POINT_ERROR))
					{
						ret = "WARN";
					}
					else
					{
						ret = "ERROR";
					}
				}
				else if(temp.StartsWith("ptype"))
				{
					IWMSPublishingPoint pp = findPublishPoint(temp);
					WMS_PUBLISHING_POINT_TYPE type = pp.Type;
					if(type.Equals(WMS_PUBLISHING_POINT_TYPE.WMS_PUBLISHING_POINT_TYPE_ON_DEMAND))
					{
						ret = "ON_DEMAND";
					}
					else if(type.Equals(WMS_PUBLISHING_POINT_TYPE.WMS_PUBLISHING_POINT_TYPE_BROADCAST))
					{
						ret = "BROADCAST";
					}
					else if(type.Equals(WMS_PUBLISHING_POINT_TYPE.WMS_PUBLISHING_POINT_TYPE_CACHE_PROXY_ON_DEMAND))
					{
						ret = "CACHE_PROXY_ON_DEMAND";
					}
					else
					{
						ret = "CACHE_PROXY_BROADCAST";
					}
				}
				else if(temp.Equals("username"))
				{
					ret = (string)otherParam["Username"];
				}
				else if(temp.Equals("password"))
				{
					ret = (string)otherParam["Password"];
				}
				else if(temp.Equals("playstart"))
				{
					// A missing key makes ToString throw, which the catch below records as a
					// prompt.
					ret = otherParam["PlayStart"].ToString();
				}
				else if(temp.Equals("playend"))
				{
					ret = otherParam["PlayEnd"].ToString();
				}
				else if(temp.Equals("playtime"))
				{
					ret = otherParam["PlayTime"].ToString();
				}
				else if(temp.Equals("originalparam"))
				{
					ret = ctxTool.GetOriginalParam();
					if(ret != null)
					{
						// The pairs are recorded here so that encodeParams leaves them
						// unencrypted.
						originalPairs.AddRange(ret.Split('&'));
					}
				}
				else
				{
					// Unknown names fall here, are recorded, and expand to nothing because ret is
					// still null.
					throw new Exception("无效的 HTTP 变量");
				}

				if(ret == null)
				{
					throw new Exception("指定的 HTTP 变量值为空");
				}
				if(! temp.Equals("originalparam"))
				{
					// originalparam keeps its & so that its own pairs stay separate once
					// encodeParams splits the string.
					ret = ret.Replace("&", "%26");
				}
			}
			catch(Exception e)
			{
				// After a failure ret is usually still null, and appending null in Parse adds
				// nothing.
				promptInfo.Add("解析变量失败 " + variable + "，" + e.Message);
			}

			return ret;
		}

		/// <summary>
		/// 在 fetchValue 方法中使用，用于从变量中提取发布点名称，
		/// 变量定义的格式如：pclient[发布点名称]
		/// </summary>
		/// <param name="variable">定义变量的字符串</param>
		/// <returns>如果变量定义正确则返回指定的发布点，否则抛出异常</returns>
		private IWMSPublishingPoint findPublishPoint(string variable)
		{
			// Only the text between the first '[' and the first ']' is used as the name.
			int start = variable.IndexOf("[");
			int end = variable.IndexOf("]");
			IWMSPublishingPoint pp;

			if(start != -1 && end != -1)
			{
				string name = variable.Substring(start+1, end-start-1);
				IWMSPublishingPoints pps = new WMSServer().PublishingPoints;
				for(int i = 0; i < pps.Count; i++)
				{
					pp = pps[i];
					// The name is already lowercase because fetchValue lowered the whole variable,
					// so only pp.Name needs lowering.
					if(pp.Name.ToLower().Equals(name))
					{
						return pp;
					}
				}
			}
			// This is also reached when the brackets are present but no publishing point has that
			// name.
			throw new Exception("发布点不存在");
		}
	}
}
