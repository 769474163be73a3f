/*
 * Decides the licensed edition by checking a name and code stored in the registry. The code must
 * be a Base64 RSA SHA-1 signature of the name's GB2312 bytes, verified against the public key
 * GlobalConstant holds for each edition. VerifyRegister sets all four edition flags in one pass,
 * while the Verify*Edition methods return a single answer and leave the flags alone. Register
 * writes a new name and code for later checks.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Com.OBLENIX
{
	public class RegisterManager
	{
		private String registerName = null;
		/// <summary>
		/// These defaults describe an unverified install until VerifyRegister runs.
		/// </summary>
		public bool TrailEdition = true;
		public bool TradeEdition = false;
		public bool AdvancedEdition = false;
		public bool LicenseEdition = false;

		public RegisterManager() {}

		/// <summary>
		/// 获得注册的用户名
		/// </summary>
		public String RegisterName
		{
			get
			{
				return registerName;
			}
		}

		/// <summary>
		/// 验证标准版注册码
		/// </summary>
		/// <returns></returns>
		public bool VerifyTradeEdition()
		{
			return this.verifyRegister(EDITION.TRADE);
		}

		/// <summary>
		/// 验证增强版注册码
		/// </summary>
		/// <returns></returns>
		public bool VerifyAdvancedEdition()
		{
			return this.verifyRegister(EDITION.ADVANCED);
		}

		/// <summary>
		/// 验证授权版注册码
		/// </summary>
		/// <returns></returns>
		public bool VerifyLicenseEdition()
		{
			return this.verifyRegister(EDITION.LICENSE);
		}

		/// <summary>
		/// 验证是否试用版
		/// </summary>
		/// <returns></returns>
		public bool VerifyTrailEdition()
		{
			// Runs up to three signature checks and stops at the first one that matches.
			if (this.VerifyTradeEdition() || this.VerifyAdvancedEdition() || this.VerifyLicenseEdition())
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// 全部验证注册
		/// </summary>
		public void VerifyRegister()
		{
			TradeEdition = this.verifyRegister(EDITION.TRADE);
			AdvancedEdition = this.verifyRegister(EDITION.ADVANCED);
			LicenseEdition = this.verifyRegister(EDITION.LICENSE);
			
			// The editions are not exclusive. A code valid under several keys sets several flags,
			// and TrailEdition is false whenever any of them is set.
			if (TradeEdition || AdvancedEdition || LicenseEdition)
			{
				TrailEdition = false;
			}
			else
			{
				TrailEdition = true;
			}
		}
		/// <summary>
		/// 比较RegisterName 和 RegisterCode,指定用户版本
		/// </summary>
		/// <returns></returns>
		private bool verifyRegister(EDITION edition)
		{
			RegistryKey LM = null;
			RegistryKey Software = null;

			try
			{
				LM = Registry.LocalMachine;
				// Opened read-only. If the key is missing, Software is null, GetValue below
				// throws, and the method returns false.
				Software = LM.OpenSubKey("SOFTWARE\\OBLENIX\\");
				
				String PUBLIC_KEY;
				
				if (edition.Equals(EDITION.TRADE))
				{
					PUBLIC_KEY = GlobalConstant.PUBLIC_KEY_TRADE_EDITION;
				}
				else if (edition.Equals(EDITION.ADVANCED))
				{
					PUBLIC_KEY = GlobalConstant.PUBLIC_KEY_ADVANCED_EDITION;
				}
				else if (edition.Equals(EDITION.LICENSE))
				{
					PUBLIC_KEY = GlobalConstant.PUBLIC_KEY_LICENSE_EDITION;
				}
				else
				{
					// An unknown edition throws into the catch and verifies as false.
					throw new Exception();
				}

				String regName = (String)Software.GetValue("RegisterName");
				String regCode = (String)Software.GetValue("RegisterCode");

				// 验证注册名是否与注册码匹配
				RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider(); //实例化一个 RSACryptoServiceProvider 类
				rsaKey.FromXmlString(PUBLIC_KEY); // 初始化密钥 
				// The signature covers GB2312 bytes, so the name must encode to exactly the bytes
				// that were signed.
				byte[] oriData = Encoding.GetEncoding("gb2312").GetBytes(regName);
				byte[] rData = Convert.FromBase64String(regCode); //合法的 regCode 是注册名的签名
	
				// 记下用户名, 以种方便
				registerName = regName;

				// VerifyData hashes oriData with SHA-1 and checks rData against the public key.
				return rsaKey.VerifyData(oriData, "SHA1", rData);
			}
			catch (Exception e)
			{
				return false;
			}
			finally
			{
				// Errors while closing are swallowed so they cannot replace the return value.
				if(LM != null)
				{
					try
					{
						LM.Close();
					}
					catch (Exception e)
					{}
				}

				if (Software != null)
				{
					try
					{
						Software.Close();
					}
					catch (Exception e)
					{}
				}
			}
		}

		/// <summary>
		/// 保存注册信息
		/// </summary>
		/// <param name="regName">用户名</param>
		/// <param name="regCode">注册码</param>
		/// <exception cref="System.Exception">保存过程中发生错误</exception>
		public void Register(String regName, String regCode)
		{
			RegistryKey LM = null;
			RegistryKey Software = null;

			try
			{
				LM = Registry.LocalMachine;
				// Opened for writing. If the key does not exist, Software is null, SetValue
				// throws, and the error is rethrown with its message.
				Software = LM.OpenSubKey("SOFTWARE\\OBLENIX\\", true);

				Software.SetValue("RegisterName", regName);
				Software.SetValue("RegisterCode", regCode);
			}
			catch (Exception e)
			{
				throw new Exception("无法保存注册信息，" + e.Message);
			}
			finally 
			{
				if(Software != null)
				{
					Software.Close();
				}

				if (LM != null)
				{
					LM.Close();
				}
			}
		}
	}
}
