/*
 * Parses a certificate from a DER file or a Base64 text file, finds the same certificate by hash
 * in the local machine's personal store through WSE, and returns that store copy after checking
 * that its key can be read. A lock on the class type serializes callers, and every failure is
 * rethrown as a plain Exception.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Wse = Microsoft.Web.Services2.Security.X509;

namespace Com.OBLENIX
{
	public class CertificateLoader
	{
		private CertificateLoader()
		{
		}

		public static X509Certificate Load(string fileName, string format)
		{
			if(fileName==null || format==null)
			{
				throw new ArgumentNullException();
			}

			lock(typeof(CertificateLoader))
			{
				X509Certificate cert=null;
				Wse.X509Certificate cert2=null;
				Wse.X509CertificateStore store=null;

				try
				{
					// 读取证书文件内容
					if(format.ToLower().Equals("der"))
					{
						// 读取二进制DER格式证书文件
						cert=X509Certificate.CreateFromCertFile(fileName);
					}
					else if(format.ToLower().Equals("base64"))
					{
						// 读取Base64-Encode的ASCII格式证书文件
						StreamReader reader=new StreamReader(fileName);
						string line="";
						string base64Str="";
						while((line=reader.ReadLine())!=null)
						{
							// Every line containing a hyphen is dropped, which removes the BEGIN
							// and END armor lines, so only the trimmed body lines are joined into
							// one string.
							if(line.IndexOf("-")==-1)
							{
								base64Str+=line.Trim();
							}
						}

						// Base64解码
						FromBase64Transform base64Decoder=new FromBase64Transform();
						Encoding base64Encoder=Encoding.ASCII;
						byte[] base64Bytes=base64Encoder.GetBytes(base64Str);
						byte[] binaryCert=base64Decoder.TransformFinalBlock(base64Bytes, 0, base64Bytes.Length);

						cert=new X509Certificate(binaryCert);
					}
					else
					{
						throw new ArgumentException("无效的证书格式参数 \""+format+"\"");
					}

					// 如果证书存储区域中存在相应的私钥，则获取该私钥
					store=Wse.X509CertificateStore.LocalMachineStore("My");
					if(store.OpenRead())
					{
						Wse.X509CertificateCollection signingCertColl=store.FindCertificateByHash(cert.GetCertHash());
						// Exactly one match is required; zero or several matches both raise the
						// "not found" error.
						if(signingCertColl!=null && signingCertColl.Count==1)
						{
							cert2=signingCertColl[0];
							try
							{
								// 检验是否具有访问权限
								object key=cert2.Key;
								object publicKey=cert2.PublicKey;
							}
							catch(Exception e)
							{
								// 不具有私钥访问权限
								throw new Exception(@"没有权限访问目录“\Documents and Settings\All Users\Application Data\Microsoft\Crypto\RSA\MachineKeys”，"+e.Message);
							}
						}
						else
						{
							throw new Exception(@"证书存储区域“本地计算机\个人”中不存在相应的证书");
						}
					}
					else
					{
						throw new Exception(@"打开证书存储区域“本地计算机\个人”失败");
					}
				}
				catch(Exception e)
				{
					throw new Exception("无法加载证书，"+e.Message);
				}
				finally
				{
					if(store!=null)
					{
						store.Close();
					}
				}

				// The certificate returned is the store's instance found by hash, not the one
				// parsed from the file.
				return cert2;
			}
		}
	}
}
