/*
 * Decides whether a client IPv4 address may play by applying the configured default action and
 * connection limit, overridden by the first IP range that contains the address. When play is
 * allowed, it then counts the server's current players from that same address and compares the
 * count with the limit. Permit turns every address into a 32-bit integer with toIntIP so that
 * ranges compare as numbers. Info is overwritten on each call with a text describing the outcome.
 */
using System;
using Microsoft.WindowsMediaServices.Interop;
using System.Net;
using System.Net.Sockets;
using Com.OBLENIX.Config;

namespace Com.OBLENIX
{
	/// <summary>
	/// 基于IP地址的播放控制器
	/// </summary>
	public class IPControl
	{
		/// <summary>
		/// 基于IP地址的播放控制情况
		/// </summary>
		public string Info;

		private Config.IPLimit limit;

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="limit">IP播放限制配置</param>
		public IPControl(Config.IPLimit limit)
		{
			// Permit reads limit without checking it, so a null limit is rejected here instead.
			if(limit == null)
			{
				throw new ArgumentNullException("limit");
			}
			this.limit = limit;
		}

		/// <summary>
		/// 判断指定的IP是否具有播放权限，同时判断是否超过最大并发请求限制
		/// </summary>
		/// <param name="ip">客户端的IP地址</param>
		/// <returns>true 表示有播放权限，false 表示没有</returns>
		public bool Permit(string ip)
		{
			if(ip == null)
			{
				throw new ArgumentNullException("ip");
			}
			int maxConn = 0;
			bool allow = false;
			uint intIp = 0;
			uint from = 0;
			uint to = 0;

            try
            {
				// Both unparsable text and non-IPv4 addresses (toIntIP throws for those) end up as
				// this ArgumentException naming the ip.
				intIp = toIntIP(IPAddress.Parse(ip));
			}
			catch(Exception e)
			{
				throw new ArgumentException("IP地址无效：" + ip + "，" + e.Message);
			}

			// 解析配置文件中的 IP 播放限制
			try
			{
				// 检查默认IP配置
				maxConn = limit.DefaultMaxConn;
				// When DefaultAction is missing, allow stays false, so an address matched by no
				// range is denied; only "allow", in any letter case, permits.
				if(limit.DefaultAction != null)
				{
					allow = limit.DefaultAction.ToLower().Equals("allow");
				}
				// 逐个查找服务器端IP地址段中是否有匹配的
				if(limit.IPItem != null)
				{
					IPItem item = null;
					for(int i = 0; i < limit.IPItem.Length; i++)
					{
						item = limit.IPItem[i];
						from = toIntIP(IPAddress.Parse(item.From));
						to = toIntIP(IPAddress.Parse(item.To));
						if((intIp >= from && intIp <= to) || (intIp >= to && intIp <= from))
						{
							if(item.Action != null)
							{
								allow = item.Action.ToLower().Equals("allow");
							}
							// The item's MaxConn replaces the default even when its Action is
							// null, in which case allow keeps the default decision.
							maxConn = item.MaxConn;
							break;
						}
					}
				}
			}
			catch(Exception e)
			{
				throw new Exception("IP限制配置错误，" + e.Message);
			}

			// 如果允许播放，则继续查询具有播放权限的情况下还需要判断是否超过最大并发数
			if(allow)
			{
				int allowedPlayers = 0;

				IWMSServer server = new WMSServer();
				IWMSPlayers players = server.Players;
				string playerIp;

				players.Refresh();
				foreach(IWMSPlayer player in players)
				{
					playerIp = player.NetworkAddress;
					// Players are counted by exact string equality between their NetworkAddress
					// and the ip argument.
					if(playerIp.Equals(ip))
					{
						allowedPlayers++;
					}
				}
				// A limit of 0 means unlimited.
				if(maxConn == 0)
				{
					Info = "当前并发数 " + allowedPlayers + "，无最大并发限制";
				}
				else
				{
					// The test is strict: with maxConn 2, two current players still pass and three
					// are refused.
					if(allowedPlayers > maxConn)
					{
						allow = false;
					}
					Info = "当前并发数 " + allowedPlayers + "，最大允许并发 " + maxConn;
				}
			}
			else
			{
				Info = "不在许可的IP地址范围";
			}

			return allow;
		}

		/// <summary>
		/// 将字符IP地址转换为无符号整形
		/// </summary>
		/// <param name="address">IP地址</param>
		/// <returns>IP地址的无符号整形</returns>
		private uint toIntIP(IPAddress address)
		{
			if(address.AddressFamily == AddressFamily.InterNetwork)
			{
				uint ret = 0;
				byte[]buffer = address.GetAddressBytes();
				ret = buffer[0] * (uint)256 * (uint)256 * (uint)256;
				ret += buffer[1] * (uint)256 * (uint)256;
				ret += buffer[2] * (uint)256;
				ret += buffer[3];

				return ret;
			}
			else
			{
				throw new ArgumentException("IP地址格式不受支持！");
			}
		}
	}
}
