/*
 * Decides whether an RTSP request may go on, reading its headers through a WMSContextTool. A
 * request passes only when the Accept-Charset and Accept-Language headers named by GlobalConstant
 * are both present and its User-Agent contains none of the GUID strings held in a fixed list.
 */
using System;
using System.Collections;

namespace Com.OBLENIX
{
	public class AntiDownloadChecker
	{
		private WMSContextTool ctxTool;
		private ArrayList revokedGuidList;
		public AntiDownloadChecker(WMSContextTool ctxTool)
		{
			if (ctxTool == null)
			{
				throw new ArgumentException("参数不能为null");
			}

			this.ctxTool = ctxTool;

			
			// Each entry is matched as a case-sensitive substring of the User-Agent, so adding a
			// string here blocks any agent text that contains it.
			revokedGuidList = new ArrayList(10);
			revokedGuidList.Add("00000000-0000-0000-0000-000000000000");

			revokedGuidList.Add("3300AD50-2C39-46C0-AE0A-4662DC707C5B");
			revokedGuidList.Add("3300AD50-2C39-46C0-AE0A-8038C077EF16");
			revokedGuidList.Add("0084A22F-E7A8-45A6-B0C0-E67B7A44F047");
		}

		public bool Check()
		{
			// Any exception returns false, including a missing User-Agent: IndexOf on a null
			// string throws. A missing header therefore denies the request rather than allowing
			// it.
			try
			{
				if (null != ctxTool.GetHeaderLine(GlobalConstant.RTSP_HEADER_ACCEPT_CHARSET))
				{
					if (null != ctxTool.GetHeaderLine(GlobalConstant.RTSP_HEADER_ACCEPT_LANGUAGE))
					{
						String userAgent = ctxTool.GetHeaderLine(GlobalConstant.RTSP_HEADER_USER_AGENT);

						for (int i = 0; i < revokedGuidList.Count; i++)
						{
							if (-1 != userAgent.IndexOf((String)revokedGuidList[i]))
							{
								return false;
							}
						}

						return true;
					}
				}
			}
			catch (Exception e)
			{}

			return false;
		}
	}
}
