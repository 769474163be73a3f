using System;
using System.Text;
using System.Security.Cryptography;

namespace Com.OBLENIX
{
	/// <summary>
	/// 实现AES对称算法加密和解密算法，使用 Rijndael 实现
	/// 根据密钥长度自动选择128bit、192bit、256bit对称算法
	/// AES算法是以128bit为数据模块，而Rijndael支持不同长度的数据模块，两者并不相同
	/// 这里为了描述方便，凡提到128bit/AES/Rijndael128bit指的都是系统中为AES保留的128位Rijndael，
	/// 用于加密视频网址及密钥，而256bit/Rijndael256bit密钥是指非AES的Rijndael算法，用于加密登录密钥
	/// </summary>
	public class CryptoUtility
	{
		/// <summary>
		/// AES对称算法对象，包含加密和解密算法
		/// </summary>
		private RijndaelManaged aes;
		
		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="key">初始化密钥</param>
		/// <param name="iv">初始化向量</param>
		/// <param name="keySize">密钥长度</param>
		public CryptoUtility(string key, string iv, int keySize)
		{
			aes = new RijndaelManaged();
			try
			{
				// Setting KeySize first; assigning Key afterward changes KeySize to the key's own
				// length, which the check below compares.
				aes.KeySize = keySize;
				aes.Key = Convert.FromBase64String(key);
				aes.IV = Convert.FromBase64String(iv);
				// 指定的密钥和初始化向量的长度与密钥长度必须一致，
				// 而 RijndaelManaged 允许指定初始化向量和密钥的长度任意，
				// 因此要检查所指定的初始化向量和密钥长度与密钥长度是否一致
				if(aes.KeySize != keySize)
				{
					throw new ArgumentException("key或iv与加密长度不匹配");
				}
			}
			catch(Exception e)
			{
				// Rethrowing this way resets the stack trace to this line.
				throw e;
			}
		}

		/// <summary>
		/// AES加密算法，使用GB2312编码
		/// </summary>
		/// <param name="data">需要加密的字符串</param>
		/// <returns>返回加密后的Base64字符串</returns>
		public string Encrypt(string data)
		{
			if(data == null)
			{
				return null;
			}
			
			try
			{
				// 创建之前对密钥和初始化向量所指定的加密算法
				ICryptoTransform encryptor = aes.CreateEncryptor();
				// 对字符串按照 GB2312 编码后的数组数据
				byte[] bcode = Encoding.GetEncoding("gb2312").GetBytes(data);
				// 对加密算法进行字节流加密
				byte[] fcode = encryptor.TransformFinalBlock(bcode, 0, bcode.Length);
				return Convert.ToBase64String(fcode);
			}
			catch(Exception e)
			{
				throw new Exception("无法加密数据，" + e.Message);
			}
		}
		
		/// <summary>
		/// AES解密算法，采用GB2312编码
		/// </summary>
		/// <param name="data">需要解密的Base64字符串</param>
		/// <returns>返回解密后的字符串</returns>
		public string Decrypt(string data)
		{
			if(data == null)
			{
				return null;
			}
			
			try
			{
				// 创建之前对密钥和初始化向量所指定的加密算法
				ICryptoTransform decryptor = aes.CreateDecryptor();
				// 直接对原数据按Base64解密后的字节流进行解密
				byte[] fcode = Convert.FromBase64String(data);
				// 对数据按GB2312进行解码
				byte[] bcode = decryptor.TransformFinalBlock(fcode, 0, fcode.Length);
				return Encoding.GetEncoding("gb2312").GetString(bcode);
			}
			catch(Exception e)
			{
				throw new Exception("无法解密密数据，" + e.Message);
			}
		}
	}
}
