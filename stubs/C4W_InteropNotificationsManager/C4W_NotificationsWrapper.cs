// Stand-in for the maker's native notifications kernel and its managed wrapper, which can't be had:
// a small working replacement that signs in to the SmileWeb service and polls it for the notifications on cases.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace C4W_InteropNotificationsManager
{
	public class C4WKernel_Data_NotificationSmilWeb_Managed
	{
		public string m_StrCaseID;
		public string m_StrURL;
		public string m_StrType;
		public string m_StrLastUser;
		public string m_StrUser;
	}

	public class C4WKernel_Data_NotificationsSetSmilWeb_Managed
	{
		public long NbNotifications;
		public C4WKernel_Data_NotificationSmilWeb_Managed[] Notifications;
	}

	public class C4W_NotificationsWrapper
	{
		private const int m_nMaxFailures = 3;
		private const int m_nPollInterval = 2000; // 2 sec

		public event EventHandler<C4WKernel_Data_NotificationsSetSmilWeb_Managed> NotifyEvent;
		public event EventHandler<int> NotifyEventConnected;
		public event EventHandler<int> NotifyEventReconnect;
		public event EventHandler NotifyEventFailed;

		private readonly object m_Lock = new object();
		private string m_StrDomainAuthentification = "";
		private string m_StrPortAuthentification = "";
		private string m_StrDomainViewer = "";
		private string m_StrPortViewer = "";
		private bool m_bSecured = false;
		private string m_StrAuthentificationURL = "";
		private string m_StrViewerURL = "";
		private string m_StrToken = "";
		private string m_StrTokenExpirationDate = "";
		// Each Connect starts a new session; a listener stops as soon as its session is no longer the current one
		private int m_nSession = 0;
		private bool m_bConnected = false;

		public void set_DomainAuthentification(string in_strValue)
		{
			m_StrDomainAuthentification = in_strValue;
		}

		public void set_PortAuthentification(string in_strValue)
		{
			m_StrPortAuthentification = in_strValue;
		}

		public void set_DomainViewer(string in_strValue)
		{
			m_StrDomainViewer = in_strValue;
		}

		public void set_PortViewer(string in_strValue)
		{
			m_StrPortViewer = in_strValue;
		}

		public void set_Secured(bool in_bValue)
		{
			m_bSecured = in_bValue;
		}

		public void Create()
		{
			string strScheme = m_bSecured ? "https://" : "http://";
			m_StrAuthentificationURL = strScheme + m_StrDomainAuthentification + ":" + m_StrPortAuthentification;
			m_StrViewerURL = strScheme + m_StrDomainViewer + ":" + m_StrPortViewer;
		}

		// 0: connected, 2: the service can't be reached, 3: the service refuses the credentials
		public int Connect(string in_strUser, string in_strPassword, string in_strLatestConnectionDate)
		{
			JObject answer;
			try
			{
				using (WebClient client = new WebClient())
				{
					byte[] response = client.UploadValues(m_StrAuthentificationURL + "/login", new NameValueCollection { { "user", in_strUser }, { "password", in_strPassword } });
					answer = Parse(Encoding.UTF8.GetString(response));
				}
			}
			catch (WebException e)
			{
				HttpWebResponse response = e.Response as HttpWebResponse;
				return (response != null && response.StatusCode == HttpStatusCode.Unauthorized) ? 3 : 2;
			}

			// null: from now on; not an ISO date (a user never seen): all
			DateTime since = DateTime.UtcNow;
			if (in_strLatestConnectionDate != null && !DateTime.TryParseExact(in_strLatestConnectionDate, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out since))
			{
				since = DateTime.MinValue;
			}

			lock (m_Lock)
			{
				m_StrToken = (string)answer["token"];
				m_StrTokenExpirationDate = (string)answer["expires"];
				m_bConnected = true;
				int nSession = ++m_nSession;
				string strToken = m_StrToken;
				new Thread(() => Listen(nSession, strToken, since.ToString("o"))) { IsBackground = true }.Start();
			}
			return 0;
		}

		public void IsConnected(ref bool out_bConnected)
		{
			lock (m_Lock)
			{
				out_bConnected = m_bConnected;
			}
		}

		public void Disconnect()
		{
			lock (m_Lock)
			{
				++m_nSession;
				m_bConnected = false;
				m_StrToken = "";
				m_StrTokenExpirationDate = "";
			}
		}

		public void getISOCurrentTimestamp(ref string out_strTimestamp)
		{
			out_strTimestamp = DateTime.UtcNow.ToString("o");
		}

		public void get_Token(ref string out_strToken)
		{
			lock (m_Lock)
			{
				out_strToken = m_StrToken;
			}
		}

		public void get_TokenExpirationDate(ref string out_strDate)
		{
			lock (m_Lock)
			{
				out_strDate = m_StrTokenExpirationDate;
			}
		}

		private bool IsCurrentSession(int in_nSession)
		{
			lock (m_Lock)
			{
				return in_nSession == m_nSession;
			}
		}

		private void Listen(int in_nSession, string in_strToken, string in_strSince)
		{
			bool bFirstAnswer = true;
			int nFailures = 0;
			string strSince = in_strSince;
			while (IsCurrentSession(in_nSession))
			{
				JObject answer = null;
				try
				{
					using (WebClient client = new WebClient())
					{
						answer = Parse(client.DownloadString(m_StrViewerURL + "/notifications?token=" + Uri.EscapeDataString(in_strToken) + "&since=" + Uri.EscapeDataString(strSince)));
					}
				}
				catch (WebException)
				{
				}

				if (!IsCurrentSession(in_nSession))
				{
					return;
				}
				if (answer == null)
				{
					if (++nFailures < m_nMaxFailures)
					{
						NotifyEventReconnect?.Invoke(this, nFailures);
					}
					else
					{
						lock (m_Lock)
						{
							if (in_nSession != m_nSession)
							{
								return;
							}
							Disconnect();
						}
						NotifyEventFailed?.Invoke(this, EventArgs.Empty);
						return;
					}
				}
				else
				{
					nFailures = 0;
					strSince = (string)answer["now"];
					if (bFirstAnswer)
					{
						bFirstAnswer = false;
						NotifyEventConnected?.Invoke(this, -1);
					}
					C4WKernel_Data_NotificationSmilWeb_Managed[] notifications = answer["notifications"].Select(n => new C4WKernel_Data_NotificationSmilWeb_Managed
					{
						m_StrCaseID = (string)n["caseId"],
						m_StrURL = (string)n["url"],
						m_StrType = (string)n["type"],
						m_StrLastUser = (string)n["lastUser"],
						m_StrUser = (string)n["user"]
					}).ToArray();
					if (notifications.Length != 0)
					{
						NotifyEvent?.Invoke(this, new C4WKernel_Data_NotificationsSetSmilWeb_Managed { NbNotifications = notifications.Length, Notifications = notifications });
					}
				}
				Thread.Sleep(m_nPollInterval);
			}
		}

		// Dates stay the strings the service sent
		private static JObject Parse(string in_strJson)
		{
			return JsonConvert.DeserializeObject<JObject>(in_strJson, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
		}
	}
}
