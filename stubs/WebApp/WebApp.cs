// Stand-in for the customer's own web program, which the config's WebApp entries call and which
// cannot be had here: a small console server on 127.0.0.1 with a users file of lines
// "name password reply", reread on each request.
//   /auth   answers the user's reply when Username and Password match a line, else "deny"
//   /check  answers "success" while the pair still matches a line, else "deny"
//   /timer, /report  print the parameters received and answer "success"
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace WebApp
{
	public class WebAppStub
	{
		private static readonly Encoding gb2312 = Encoding.GetEncoding("gb2312");
		private readonly HttpListener listener = new HttpListener();
		private readonly string usersFile;

		public WebAppStub(int port, string usersFile)
		{
			this.usersFile = usersFile;
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		}

		public static void Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: WebApp.exe PORT USERS_FILE");
				Environment.Exit(2);
			}
			WebAppStub stub = new WebAppStub(int.Parse(args[0]), args[1]);
			stub.listener.Start();
			Console.WriteLine("listening on 127.0.0.1:" + args[0]);
			stub.serve();
		}

		public void Start()
		{
			listener.Start();
			new Thread(serve) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		private void serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				string raw = context.Request.RawUrl;
				int query = raw.IndexOf('?');
				string text = query == -1 ? "" : raw.Substring(query + 1);
				if (context.Request.HasEntityBody)
				{
					string body = new StreamReader(context.Request.InputStream, Encoding.ASCII).ReadToEnd();
					text = text.Length == 0 ? body : text + "&" + body;
				}
				NameValueCollection parameters = HttpUtility.ParseQueryString(text, gb2312);
				string path = query == -1 ? raw : raw.Substring(0, query);
				string answer = this.answer(path, parameters);
				Console.WriteLine(context.Request.HttpMethod + " " + path + " " + HttpUtility.UrlDecode(text, gb2312) + " -> " + answer);
				byte[] reply = gb2312.GetBytes(answer ?? "");
				context.Response.StatusCode = answer == null ? 404 : 200;
				context.Response.OutputStream.Write(reply, 0, reply.Length);
				context.Response.Close();
			}
		}

		/// <summary>The answer to one request, or null for an unknown path.</summary>
		private string answer(string path, NameValueCollection parameters)
		{
			switch (path.ToLower())
			{
				case "/auth":
					return findReply(parameters["Username"], parameters["Password"]) ?? "deny";
				case "/check":
					return findReply(parameters["Username"], parameters["Password"]) != null ? "success" : "deny";
				case "/timer":
				case "/report":
					return "success";
			}
			return null;
		}

		private string findReply(string name, string password)
		{
			foreach (string line in File.ReadAllLines(usersFile, gb2312))
			{
				string[] fields = line.Trim().Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
				if (fields.Length >= 2 && fields[0] == name && fields[1] == password)
				{
					return fields.Length == 3 ? fields[2] : "";
				}
			}
			return null;
		}
	}
}
