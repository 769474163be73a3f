/*
 * Wraps one configured HTTP(S) call. The constructor copies the URL, timeout, method and
 * credentials from a WebApp config. Run then sends either a GET with the data in the query string
 * or a form-encoded POST, and returns the body decoded as GB2312. For HTTPS it attaches an
 * optional client certificate and can install a process-wide certificate policy.
 */
using System;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Text;
using System.Security.Cryptography.X509Certificates;

using Com.OBLENIX.Config;

namespace Com.OBLENIX
{
	public class WebApplication
	{
        private ICredentials credentials;

		public bool CheckServerCert;

		// 未配置超时时使用 HttpWebRequest 的默认值 100 秒
		private int timeout = 100000;
		private string url;
		private string method;
		private string postData;

		private X509Certificate cert;

		/// <summary>
		/// Values under 1000 ms are ignored and the previous timeout is kept; the constructor
		/// multiplies config seconds by 1000, so 0 is dropped and 1 second becomes 1000 ms.
		/// </summary>
		public int Timeout
		{
			set
			{
				if(value>=1000)
				{
					this.timeout=value;
				}
			}
		}

		public string Url
		{
			get
			{				
				return this.url;
			}
			set
			{
				if(value==null || value.ToLower().StartsWith("http")==false)
				{
					throw new ArgumentException("无效的 URL");
				}
				this.url=value;
			}
		}

		public string Method
		{
			get
			{				
				return this.method;
			}
			set
			{
				// Values other than GET or POST (in any case), and null, are ignored, leaving the
				// previous method in place.
				if(value!=null)
				{
					string newValue=value.ToUpper();

					// 仅支持 GET 和 POST 方法
					if(newValue.Equals("GET") || newValue.Equals("POST"))
					{
						this.method = newValue;
					}
				}
			}
		}

		public string PostData
		{
			get
			{				
				return this.postData;
			}
			set
			{
				if(value==null)
				{
					this.postData="";
				}
				else
				{
					this.postData=value;
				}
			}
		}

		public X509Certificate ClientCertificate
		{
			get
			{				
				return this.cert;
			}
			set
			{
				this.cert=value;
			}
		}

		public WebApplication(WebApp config)
		{
			// Url is assigned first because SetCredential builds Uri objects from this.url; config
			// seconds are turned into milliseconds, e.g. 30 becomes 30000.
			this.Url=config.Url;
			this.Timeout=config.Timeout*1000;
			this.Method=config.Method;
			this.SetCredential(config.Username, config.Password, config.Domain);
		}

		public void SetCredential(string username, string password, string domain)
		{
			try
			{
				// The following C# illustrates how a credential cache is used by an HTTP client-based application.
				// 通过指定网络资源地址和认证方式，保证凭证仅仅发给带认证的站点
				CredentialCache myCache = new CredentialCache();
				// One user is registered for Basic, Digest, NTLM and Kerberos on this URL, with no
				// domain for Basic; an invalid URL fails in new Uri and is rethrown with a prefix.
				myCache.Add(new Uri(this.url), "Basic", new NetworkCredential(username, password));
				myCache.Add(new Uri(this.url), "Digest", new NetworkCredential(username, password, domain));
				myCache.Add(new Uri(this.url), "NTLM", new NetworkCredential(username, password, domain));
				myCache.Add(new Uri(this.url), "Kerberos", new NetworkCredential(username, password, domain));

				this.credentials=myCache;
			}
			catch(Exception e)
			{
				throw new Exception("Web访问凭据初始化错误，"+e.Message);
			}
		}

		public string Run()
		{
            HttpWebRequest request = null;
            HttpWebResponse response = null;
			try
			{
                if (this.method.Equals("POST"))
                {
                    request = (HttpWebRequest)WebRequest.Create(this.url);
                }
                else
                {
                    request = (HttpWebRequest)WebRequest.Create(this.url + "?" + this.postData);
                }

                request.Timeout = this.timeout;
				request.Method = this.method;

				if(this.credentials!=null)
				{
					request.Credentials = this.credentials;
				}

				if(this.url.ToLower().StartsWith("https://"))
				{
					// HTTPS 请求，设置服务器证书策略
					if(this.CheckServerCert==false)
					{
						// CertificatePolicy is static on ServicePointManager, so this replaces the
						// policy for every later request in the process and is not reset.
						ServicePointManager.CertificatePolicy=new AnyCertificatePolicy();
					}

					// 添加客户端证书
					if(this.cert!=null)
					{
						request.ClientCertificates.Add(this.cert);
					}
				}

				if(this.method.Equals("POST"))
				{
					// POST方式
					request.ContentType = "application/x-www-form-urlencoded";
					byte[] datas = null;
                    Stream stream = null;
					try
					{
						// The body is encoded as ASCII, and ContentLength is set before the
						// request stream is opened and written.
						datas = Encoding.ASCII.GetBytes(this.postData);
						request.ContentLength = datas.Length;
						stream = request.GetRequestStream();
						stream.Write(datas, 0, datas.Length);
					}
					catch(Exception e)
					{
						throw e;
					}
					finally
					{
						if(stream!=null)
						{
							stream.Close();
						}
					}
				}
				else
				{
					// GET方式
					request.Timeout=this.timeout;
				}
				
				// 发送请求
                response = (HttpWebResponse)request.GetResponse();
				// The response is decoded as GB2312 regardless of any charset the server sends.
				return new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("gb2312")).ReadToEnd();
			}
			catch(System.Threading.ThreadAbortException e)
			{
				// Thread aborts are rethrown unchanged instead of being wrapped by the general
				// handler below.
				throw e;
			}				
			catch(Exception e)
			{
				throw new Exception("访问 Web 程序错误，"+e.Message);
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
                request = null;
                response = null;
            }
		}
	}

	// 接受经平台验证无错误的服务器证书
	public class AnyCertificatePolicy : ICertificatePolicy
	{
		public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem)
		{
			// Returns true only when the platform reports no problem (code 0), so a flagged server
			// certificate is still rejected.
			return certificateProblem == 0;
		}
	}
}
