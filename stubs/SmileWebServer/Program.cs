// Stand-in for the SmileWeb service, which can't be had: sign-in on the authentification port, notifications on cases
// and the case page on the viewer port, on localhost only.
// SmileWebServer.exe <authentification port> <viewer port> user:password [user:password ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;

namespace SmileWebServer
{
	static class Program
	{
		private static readonly Dictionary<string, DateTime> m_TokenAndExpirationDate = new Dictionary<string, DateTime>();
		private static readonly List<Dictionary<string, string>> m_Notifications = new List<Dictionary<string, string>>();

		static void Main(string[] args)
		{
			Dictionary<string, string> accounts = args.Skip(2).Select(a => a.Split(new[] { ':' }, 2)).ToDictionary(a => a[0], a => a[1]);
			string strViewerURL = "http://localhost:" + args[1];
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://localhost:" + args[0] + "/");
			listener.Prefixes.Add(strViewerURL + "/");
			listener.Start();
			Console.WriteLine("SmileWeb stand-in: sign-in on port {0}, viewer on port {1}", args[0], args[1]);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				HttpListenerRequest request = context.Request;
				string strRoute = request.HttpMethod + " " + request.Url.AbsolutePath;
				if (strRoute == "POST /login")
				{
					var form = ReadForm(request);
					string strPassword;
					if (form["user"] == null || !accounts.TryGetValue(form["user"], out strPassword) || strPassword != form["password"])
					{
						Answer(context, 401, "");
						continue;
					}
					string strToken = Guid.NewGuid().ToString("N");
					DateTime expirationDate = DateTime.UtcNow.AddHours(1);
					m_TokenAndExpirationDate[strToken] = expirationDate;
					Answer(context, 200, JsonConvert.SerializeObject(new { token = strToken, expires = expirationDate.ToString("o") }));
				}
				else if (strRoute == "POST /notifications")
				{
					var form = ReadForm(request);
					m_Notifications.Add(new Dictionary<string, string>
					{
						{ "time", DateTime.UtcNow.ToString("o") },
						{ "type", form["type"] },
						{ "caseId", form["caseId"] },
						{ "user", form["user"] },
						{ "lastUser", form["lastUser"] },
						{ "url", strViewerURL + "/case?id=" + Uri.EscapeDataString(form["caseId"] ?? "") }
					});
					Answer(context, 200, "");
				}
				else if (!IsValidToken(request.QueryString[strRoute == "GET /case" ? "u" : "token"]))
				{
					Answer(context, 401, "");
				}
				else if (strRoute == "GET /case")
				{
					Answer(context, 200, request.QueryString["id"]);
				}
				else if (strRoute == "GET /notifications")
				{
					string strNow = DateTime.UtcNow.ToString("o");
					DateTime since = DateTime.Parse(request.QueryString["since"], null, System.Globalization.DateTimeStyles.RoundtripKind);
					var notifications = m_Notifications.Where(n => DateTime.Parse(n["time"], null, System.Globalization.DateTimeStyles.RoundtripKind) > since);
					Answer(context, 200, JsonConvert.SerializeObject(new { now = strNow, notifications = notifications }));
				}
				else
				{
					Answer(context, 404, "");
				}
			}
		}

		private static bool IsValidToken(string in_strToken)
		{
			DateTime expirationDate;
			return in_strToken != null && m_TokenAndExpirationDate.TryGetValue(in_strToken, out expirationDate) && expirationDate > DateTime.UtcNow;
		}

		private static System.Collections.Specialized.NameValueCollection ReadForm(HttpListenerRequest in_Request)
		{
			using (StreamReader reader = new StreamReader(in_Request.InputStream))
			{
				return HttpUtility.ParseQueryString(reader.ReadToEnd());
			}
		}

		private static void Answer(HttpListenerContext in_Context, int in_nStatus, string in_strBody)
		{
			byte[] body = Encoding.UTF8.GetBytes(in_strBody);
			in_Context.Response.StatusCode = in_nStatus;
			in_Context.Response.OutputStream.Write(body, 0, body.Length);
			in_Context.Response.Close();
		}
	}
}
