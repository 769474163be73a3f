/*
 * Wraps media server context objects to read user, presentation and request values for one client
 * request. The two-argument constructor is enough for user and presentation values. GetHeaderLine
 * also needs the request context, which only the three-argument constructor fetches from the
 * command context. Most getters pass errors to the caller, while GetHeaderLine returns null and
 * GetPublishPoint falls back to parsing the media URL.
 */
using System;
using System.Text;
using System.Web;

using Microsoft.WindowsMediaServices.Interop;
using Microsoft.Win32;

namespace Com.OBLENIX
{
	/// <summary>
	/// WMSContent 系列接口工具类
	/// </summary>
	public class WMSContextTool
	{
		private IWMSContext userCtx;
		private IWMSContext presentationCtx;

		private IWMSCommandContext commandCtx;
		private IWMSContext requestCtx;
		private IWMSContext responseCtx;

		
		/// <exception cref="System.ArgumentNullException"></exception>
		public WMSContextTool(IWMSContext userCtx, IWMSContext presentationCtx)
		{
			if (null == userCtx || null == presentationCtx)
			{
				throw new ArgumentNullException();
			}

			this.userCtx = userCtx;
			this.presentationCtx = presentationCtx;
		}

		
		/// <exception cref="System.ArgumentNullException"></exception>
		public WMSContextTool(IWMSContext userCtx, IWMSContext presentationCtx, IWMSCommandContext commandCtx)
		{
			if (null == userCtx || null == presentationCtx || null == commandCtx)
			{
				throw new ArgumentNullException();
			}

			this.userCtx = userCtx;
			this.presentationCtx = presentationCtx;
			this.commandCtx = commandCtx;
			
			// requestCtx is set only here. With the other constructor, GetHeaderLine meets a null
			// context, catches the error and returns null.
			commandCtx.GetCommandRequest(out requestCtx);
			commandCtx.GetCommandResponse(out responseCtx);
		}

		public String GetPublishPoint()
		{
			String publishPoint =  null;
			Object varPointType;
			
			try
			{	
				// This is the preferred source. If reading it throws, the catch derives the
				// publish point instead.
				presentationCtx.GetStringValue("WMS_PRESENT_VROOT_URL_PREFIX", -1, out publishPoint, 0);
			}
			catch (Exception e)
			{	
				String requestUrlPath;
				try
				{
					presentationCtx.GetValue("WMS_PRESENT_VROOT_TYPE", -1, out varPointType, 0); // 1: file folder 2: the rest
					presentationCtx.GetStringValue("WMS_PRESENT_REQUEST_URL_PATH", -1, out requestUrlPath, 0);
				}
				catch (Exception e2)
				{
					// These fallbacks make the next step find a backslash, take the path from the
					// media URL, and treat the result as type 2.
					requestUrlPath = @"\";
					varPointType = 2;
				}

				int pos = requestUrlPath.IndexOf(@"\");
				if (-1 != pos)
				{
					requestUrlPath = GetMediaUrl();
					pos = requestUrlPath.IndexOf("://");
					
					if (-1 != pos)
					{
						pos = requestUrlPath.IndexOf("/", pos + 3);
						if (-1 != pos)
						{
							requestUrlPath = requestUrlPath.Substring(pos + 1);
						}
						else
						{
							requestUrlPath = "";
						}
					}
					else
					{
						requestUrlPath = "";
					}
				}

				// Type 1 keeps the whole path. Any other type keeps only the first segment, so
				// pp/file.wmv gives pp, and a path without "/" leaves publishPoint null, which
				// becomes "/" below.
				if ((Int32)varPointType == 1)
				{
					publishPoint = requestUrlPath;
				}
				else
				{
					pos = requestUrlPath.IndexOf("/");
					if (-1 != pos)
					{
						publishPoint = requestUrlPath.Substring(0, pos);
					}
				}
			}
			
			if (null == publishPoint || publishPoint.Equals(""))
			{
				publishPoint = "/";
			}

			return publishPoint;
		}
		
		
		public String GetPlayerInfo()
		{
			String val;
			
			userCtx.GetStringValue("WMS_USER_AGENT", 1, out val, 0);
			
			return val;
		}

		public String GetPlayerGuid()
		{
			String playerGUID;

			userCtx.GetStringValue("WMS_USER_GUID", 2, out playerGUID, 0);

			return playerGUID;
		}

		public int GetPlayerId()
		{
			int playerId;

			userCtx.GetLongValue("WMS_USER_ID", 0x0000008, out playerId, 0);

			return playerId;
		}

		public String GetServerIP()
		{
			string val;
			
			userCtx.GetStringValue("WMS_USER_SERVER_IP_ADDRESS", -1, out val, 0);

			return val;
		}


		public String GetClientIP()
		{
			String val;

			userCtx.GetStringValue("WMS_USER_IP_ADDRESS_STRING", 5, out val, 0);

			return val;
		}

		/// <summary>
		/// Full Media Url, rtsp://192.168.1.1:555/publishpoint/file.wmv -> rtsp://192.168.1.1:555/publishpoint/file.wmv
		/// </summary>
		/// <returns></returns>
		public String GetMediaUrl()
		{
			string val;
			
			presentationCtx.GetStringValue("WMS_PRESENT_ORIGINAL_REQUEST_NAME", 17, out val, 0);

			return val;
		}
		
		/// <summary>
		/// Get media physical path
		/// </summary>
		/// <returns></returns>
		public String GetMediaPath()
		{
			string val;
			
			presentationCtx.GetStringValue("WMS_PRESENT_PHYSICAL_NAME", 4, out val, 0);

			return val;
		}
		
		
		public String GetOriginalParam()
		{
			string val;
			
			presentationCtx.GetStringValue("WMS_PRESENT_ORIGINAL_REQUEST_NAME", 17, out val, 0);
			
			// Returns everything after the first '?', so a.wmv?x=1&y=2 gives x=1&y=2. It returns
			// null when there is no query string.
			int start = val.IndexOf('?');
			
			if (start != -1)
			{
				return val.Substring(start + 1);
			}

			return null;
		}

		
		public String GetPlaylist()
		{
			String val;

			presentationCtx.GetStringValue("WMS_PRESENT_PARENT_PLAYLIST_LIST", -1, out val, 0);

			return val;
		}
		

		public String GetHeaderLine(String name)
		{
			object val;
			string rs;

			try
			{
				requestCtx.GetValue(name, -1, out val, 0);
				
				((IWMSHeaderLine)val).GetValue(out rs);

				// The value is trimmed and URL-decoded as GB2312. Any exception, including one
				// from a null requestCtx, yields null.
				return HttpUtility.UrlDecode(rs.Trim(), Encoding.GetEncoding("gb2312"));
			}
			catch (Exception e)
			{
				return null;
			}
		}

		/// <summary>
		/// Get the host from the media Url.
		/// </summary>
		/// <returns></returns>
		public String GetUrlDomain()
		{
			String url = this.GetMediaUrl();

			int start = url.IndexOf("://");
			if (-1 != start)
			{
				url = url.Substring(start + 3);
					
				start = url.IndexOf(":");
				if (-1 != start)
				{
					url = url.Substring(0, start);
				}
				else
				{
					start = url.IndexOf("/");
					if (-1 != start)
					{
						url = url.Substring(0, start);
					}
				}
			}
			else
			{
				// A media URL without "://" throws instead of returning a host.
				throw new Exception("无效URL");
			}

			return url;
		}
	}
}
