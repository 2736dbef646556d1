/*
 * Runs a tray application that keeps a native notification connection alive, signs the user in
 * through a login window on its own STA thread, and turns incoming notification batches into
 * Windows toast notifications. The constructor configures the native wrapper from settings, starts
 * the login window thread and waits for it, loads per-user last-connection times from a JSON file
 * beside the executable, then wires the tray menu, toast clicks, a 10-second timer and the
 * wrapper's events. A named mutex serialises the timer, toast clicks, menu actions and most
 * wrapper callbacks, and most calls into the login window go through that window's dispatcher. On
 * each tick the timer reconnects, refreshes the token or exits, depending on the connection state
 * and on how long ago the current user last connected. Connection times are saved on exit, on
 * session end and on each first successful connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;

namespace C4W_SmileWebNotifications
{
	/// <summary>
	/// Owns the tray icon and acts as the WinForms message-loop context, so the application runs
	/// until Application.Exit is called.
	/// </summary>
	public sealed class C4W_SmileWebNotifications_Context : System.Windows.Forms.ApplicationContext
	{
		/// <summary>
		/// Created unowned; because it is named, every process that opens "MainMutex" shares it.
		/// Windows mutexes are re-entrant for the owning thread, so nested WaitOne calls on one
		/// thread do not block.
		/// </summary>
		static private readonly System.Threading.Mutex m_Mutex = new System.Threading.Mutex(false, "MainMutex");
		/// <summary>
		/// Dispatcher of the "AuthWin" thread. It is set before the constructor goes on, because
		/// the constructor waits on WindowReadyEvent.
		/// </summary>
		private System.Windows.Threading.Dispatcher m_AuthentificationWindowDispatcher = null;

		/// <summary>
		/// Never assigned in this class, so it stays false and the non-modal path (separate window
		/// thread, Show instead of ShowDialog) is the one that runs.
		/// </summary>
		static private bool m_bUseShowDialog = false;
		/// <summary>
		/// System.Timers ticks run on pool threads and can overlap, so this flag makes a tick
		/// return at once while an earlier tick is still working.
		/// </summary>
		static private bool m_bTimerCheckAlreadyWaiting = false;
		/// <summary>
		/// Number of 10-second ticks to skip; 3 gives roughly a 30-second pause after a reconnect
		/// or exit decision.
		/// </summary>
		static private long m_lWaitLonger = 0;

		private const string m_StrDataFileName = "Data.json";
		public static string LogFile = "/Log.txt";
		private SettingsWindow m_SettingsWindow = null;
		private C4W_SmileWebNotifications_Data m_Data = null;
		/// <summary>
		/// Working copy of user name to ISO timestamp. It is updated on each notification batch and
		/// reconnect, and copied into m_Data only on exit or session end.
		/// </summary>
		public Dictionary<string, string> m_UserNameAndLatestConnectionTemp = new Dictionary<string, string>();
		/// <summary>
		/// Case id to the time of the user's own recent chat activity on that case, used to hold
		/// back toasts for 180 seconds. Cleared whenever the user asks to reconnect.
		/// </summary>
		private Dictionary<string, string> m_CaseIDAndLatestConnection = new Dictionary<string, string>();

		private System.Windows.Forms.NotifyIcon m_NotifyIcon = new System.Windows.Forms.NotifyIcon();
		private C4W_InteropNotificationsManager.C4W_NotificationsWrapper m_Wrapper = new C4W_InteropNotificationsManager.C4W_NotificationsWrapper();
		private AuthentificationControl m_AuthentificationWindow = new AuthentificationControl();
		/// <summary>
		/// Starts true so the first successful Connected event saves the login and hides the
		/// window. While it is true, the timer does not reconnect automatically.
		/// </summary>
		private bool m_bDisconnectedByUser = true;
		/// <summary>
		/// Set by the wrapper's Failed event and cleared by a successful Connected event; the timer
		/// uses it to reopen the login window.
		/// </summary>
		private bool m_bHasFailed = false;

		/// <summary>
		/// Roundtrip-format string taken from the wrapper on connection; an empty string means no
		/// token refresh is scheduled.
		/// </summary>
		private string m_strTokenExpirationDate = "";

		private static System.Timers.Timer myTimerCheck = new System.Timers.Timer();
		/// <summary>
		/// URL from a toast click that needed a reconnect; it is opened, with the token, after the
		/// next successful connection and then cleared.
		/// </summary>
		private string m_StrURLToOpenOnConnection = "";

		/// <summary>
		/// Accepts only absolute http or https URLs; for example, an ftp URL or a relative path
		/// returns false.
		/// </summary>
		static public bool IsValidUri(string in_strUri)
		{
			if (!System.Uri.IsWellFormedUriString(in_strUri, System.UriKind.Absolute))
				return false;

			System.Uri tmp;
			if (!System.Uri.TryCreate(in_strUri, System.UriKind.Absolute, out tmp))
				return false;

			return tmp.Scheme == System.Uri.UriSchemeHttp || tmp.Scheme == System.Uri.UriSchemeHttps;
		}

		/// <summary>
		/// Compares only the host, case-insensitively, with the viewer and authentication domain
		/// settings, so scheme, port and path are ignored. Empty settings are skipped.
		/// </summary>
		static private bool IsServiceUri(string in_strUri)
		{
			System.Uri uri;
			if (!IsValidUri(in_strUri) || !System.Uri.TryCreate(in_strUri, System.UriKind.Absolute, out uri))
				return false;

			foreach (string strDomain in new string[] { Properties.Settings.Default.DomainViewer, Properties.Settings.Default.DomainAuthentification })
			{
				if (string.IsNullOrEmpty(strDomain))
					continue;
				System.Uri domainUri;
				// A setting may be a full URL or a bare host. A bare host does not parse as an
				// absolute Uri, so it is trimmed and any trailing slashes are removed, e.g.
				// "host/" becomes "host".
				string strHost = (System.Uri.TryCreate(strDomain, System.UriKind.Absolute, out domainUri) && domainUri.Host.Length != 0) ? domainUri.Host : strDomain.Trim().TrimEnd('/');
				if (string.Equals(uri.Host, strHost, System.StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Passes the URL as the file to start, so the system's handler for the scheme opens it.
		/// Returns false without starting anything when IsValidUri rejects the URL.
		/// </summary>
		static public bool OpenUri(string in_strURI)
		{
			if (!IsValidUri(in_strURI))
			{
				return false;
			}

			System.Diagnostics.ProcessStartInfo ProcessInfo = new System.Diagnostics.ProcessStartInfo();
			ProcessInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Maximized;
			ProcessInfo.FileName = in_strURI;
			System.Diagnostics.Process.Start(ProcessInfo);

			return true;
		}

		public C4W_SmileWebNotifications_Context()
		{
			// Held for the whole setup, so timer ticks and wrapper callbacks registered below
			// block until everything is wired at the ReleaseMutex further down.
			m_Mutex.WaitOne();

			string StrAuthentificationDomain = Properties.Settings.Default.DomainAuthentification;
			m_Wrapper.set_DomainAuthentification(StrAuthentificationDomain);
			string StrAuthentificationPort = Properties.Settings.Default.PortAuthentification;
			m_Wrapper.set_PortAuthentification(StrAuthentificationPort);

			string StrViewerDomain = Properties.Settings.Default.DomainViewer;
			m_Wrapper.set_DomainViewer(StrViewerDomain);
			string StrViewerPort = Properties.Settings.Default.PortViewer;
			m_Wrapper.set_PortViewer(StrViewerPort);

			bool bSecured = Properties.Settings.Default.Secured;
			m_Wrapper.set_Secured(bSecured);

			// Called only after every domain, port and security setting has been passed to the
			// wrapper.
			m_Wrapper.Create();

			Microsoft.Win32.SystemEvents.SessionEnding += new Microsoft.Win32.SessionEndingEventHandler(this.SystemEvents_SessionEnding);

			if (!m_bUseShowDialog)
			{
				System.Threading.ManualResetEvent WindowReadyEvent = new System.Threading.ManualResetEvent(false);
				var thread = new Thread(() =>
				{
					new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher);

					m_AuthentificationWindowDispatcher = Dispatcher.CurrentDispatcher;

					// Replaces the window built by the field initializer, so the field refers to a
					// window owned by this thread and its dispatcher.
					m_AuthentificationWindow = new AuthentificationControl();

					m_AuthentificationWindow.Show();

					// Make login default to the user that initiated the latest connection
					m_AuthentificationWindow.SetUserName(Properties.Settings.Default.LatestConnectedUser);


					// Closing the window shuts down its dispatcher, which ends Dispatcher.Run and
					// lets the thread finish.
					m_AuthentificationWindow.Closed += (sender2, e2) => m_AuthentificationWindow.Dispatcher.InvokeShutdown();
					WindowReadyEvent.Set();

					// Blocks this thread in the message loop until the shutdown above.
					Dispatcher.Run();
				})
				{ Name = "AuthWin" };
				// WPF windows require a single-threaded apartment.
				thread.SetApartmentState(ApartmentState.STA);
				thread.Start();
				// The rest of the constructor uses the dispatcher and the window that this thread sets
				WindowReadyEvent.WaitOne();
			}

			if (Properties.Settings.Default.UpgradeNeeded)
			{
				// Runs once when the flag is set; the flag is then cleared and saved so later
				// starts skip this step.
				Properties.Settings.Default.Upgrade();
				Properties.Settings.Default.UpgradeNeeded = false;
				Properties.Settings.Default.Save();
			}

			//Load last users and date
			try
			{
				string strThisExePath = System.AppDomain.CurrentDomain.BaseDirectory;
				// BaseDirectory ends with a directory separator, so plain concatenation gives a
				// path next to the executable.
				m_Data = C4W_SmileWebNotifications_Data.Load(strThisExePath + m_StrDataFileName);
			}
			catch
			{
				// Any load failure, such as a missing or unreadable file, starts with empty data
				// instead of stopping the constructor.
				m_Data = new C4W_SmileWebNotifications_Data();
			}
			// Copied so that m_Data keeps the last saved snapshot while the working map changes.
			m_UserNameAndLatestConnectionTemp = new Dictionary<string, string>(m_Data.UserNameAndLatestConnection);

			// Listen to notification activation
			ToastNotificationManagerCompat.OnActivated += EventToast;

			// Check recurrentely if disconnection happened
			myTimerCheck.Elapsed += new ElapsedEventHandler(this.TimerEventCheck);
			// The skip counts in m_lWaitLonger are measured in these 10-second ticks.
			myTimerCheck.Interval = 10000;  // 10 sec
			myTimerCheck.AutoReset = true;
			myTimerCheck.Start();

			// Add context menu to notifier
			string StrReconnect = "";
			string StrExit = "";
			// Menu labels are localized strings looked up through the login window.
			m_AuthentificationWindow.GetMessage("ReconnectStr", ref StrReconnect);
			m_AuthentificationWindow.GetMessage("ExitStr", ref StrExit);
			System.Windows.Forms.ToolStripMenuItem UserReconnectMenuItem = new System.Windows.Forms.ToolStripMenuItem(StrReconnect, null, EventUserWantReconnect);
			System.Windows.Forms.ToolStripMenuItem ExitMenuItem = new System.Windows.Forms.ToolStripMenuItem(StrExit, null, Exit);
			m_NotifyIcon.Icon = C4W_SmileWebNotifications.Properties.Resources.AppIcon;
			m_NotifyIcon.DoubleClick += new System.EventHandler(this.CheckNewActions);
			m_NotifyIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip() { Items = { UserReconnectMenuItem, ExitMenuItem } };
			m_NotifyIcon.Visible = true;

			// Reapplies the stored startup preference to the registry on each launch.
			LaunchAtStartup(Properties.Settings.Default.LaunchAtStartup);

			// Handle Events of native code			
			m_Wrapper.NotifyEvent += new EventHandler<C4W_InteropNotificationsManager.C4WKernel_Data_NotificationsSetSmilWeb_Managed>(this.OnEvent_NotificationsManager);
			m_Wrapper.NotifyEventConnected += new EventHandler<int>(this.OnEvent_NotificationsManager_Connected);
			m_Wrapper.NotifyEventReconnect += new EventHandler<int>(this.OnEvent_NotificationsManager_Reconnect);
			m_Wrapper.NotifyEventFailed += new EventHandler(this.OnEvent_NotificationsManager_Failed);

			// Prepare authentification window for user inputs
			m_AuthentificationWindow.MouseLeftButtonDown += (object s, MouseButtonEventArgs e) => CloseSettingsOnFocus(s, e);
			m_AuthentificationWindow.GotFocus += (object s, RoutedEventArgs e) => CloseSettingsOnFocus(s, e);

			C4W_SmileWebNotifications.ViewModel.C4W_AuthentificationWindowViewModel context = null;
			// DataContext belongs to a WPF object, so it is read on the window's own thread.
			m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
			{
				context = m_AuthentificationWindow.DataContext as C4W_SmileWebNotifications.ViewModel.C4W_AuthentificationWindowViewModel;
			}));
			if (context != null)
			{
				context.EventConnection += new System.EventHandler<string>(this.Connect);
				context.EventGoToWebSite += new System.EventHandler<string>(this.GoToWebSite);
				context.EventOpenSettings += new System.EventHandler<string>(this.OpenSettings);
			}

			// Released before the window is shown, so pending ticks and callbacks can run.
			m_Mutex.ReleaseMutex();

			m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
			{
				m_AuthentificationWindow.Show();
			}));
		}

		/// <summary>
		/// Works on the current user's Run key. True writes ProductName mapped to the executable
		/// path. False removes every Run value whose data contains the executable's folder, then
		/// the ProductName value.
		/// </summary>
		private void LaunchAtStartup(bool in_bNewValue)
		{
			RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
			if (in_bNewValue)
			{
				rkApp.SetValue(System.Windows.Forms.Application.ProductName, System.Windows.Forms.Application.ExecutablePath);
			}
			else
			{
				foreach (string valueName in rkApp.GetValueNames())
				{
					string value = rkApp.GetValue(valueName).ToString();
					string procValue = System.Windows.Forms.Application.ExecutablePath;
					int nIndex = procValue.LastIndexOf("\\");
					// Drops the file name: everything from the last backslash onward is removed,
					// leaving the folder path used for matching.
					procValue = procValue.Remove(nIndex);
					if (value.Contains(procValue))
					{
						rkApp.DeleteValue(valueName, false);
					}
				}
				rkApp.DeleteValue(System.Windows.Forms.Application.ProductName, false);
			}
		}

		/// <summary>
		/// Each tick, in turn: if disconnected without the user asking, it reopens the login window
		/// after a failure and tries an automatic reconnect; if connected, it checks whether the
		/// DisconnectPeriod has run out and whether the token is about to expire.
		/// </summary>
		private void TimerEventCheck(System.Object in_Source, ElapsedEventArgs in_EventArgs)
		{
			// Re-entrancy test
			if (m_bTimerCheckAlreadyWaiting)
			{
				return;
			}

			// Example: after m_lWaitLonger is set to 3, the next three ticks only count it down,
			// and the fourth tick runs the checks again.
			if (m_lWaitLonger > 0)
			{
				--m_lWaitLonger;
				return;
			}

			m_bTimerCheckAlreadyWaiting = true;
			m_Mutex.WaitOne();

			bool bShouldQuitApplication = false;

			bool bIsConnected = false;
			m_Wrapper.IsConnected(ref bIsConnected);
			if (!bIsConnected)
			{
				if (!m_bDisconnectedByUser)
				{
					if (m_bHasFailed)
					{
						if (!m_AuthentificationWindow.IsVisible)
						{
							// launch repair mode
							System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => this.UserWantReconnect(!m_bUseShowDialog)));
							m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
							{
								m_AuthentificationWindow.ShowHideInvalidCredentials(2, "");
							}));
						}
					}
					// Reconnects on its own only when the user's last connection is within
					// DisconnectPeriod. CheckConnectionDuration then releases the mutex itself,
					// which is why the wait is set here.
					if (CheckConnectionDuration(false, true))
					{
						m_lWaitLonger = 3; //wait 30sec before restabilishing connection
					}
					else
					{
						m_NotifyIcon.Icon = C4W_SmileWebNotifications.Properties.Resources.AppIcon;
					}
				}
			}
			else
			{
				// With timeout checking on, this returns true once the last connection is older
				// than DisconnectPeriod, and calls Exit when CloseWhenDisconnect is set.
				bShouldQuitApplication = CheckConnectionDuration(true, Properties.Settings.Default.CloseWhenDisconnect);
				if (bShouldQuitApplication)
				{
					m_NotifyIcon.Icon = C4W_SmileWebNotifications.Properties.Resources.AppIcon;
					m_lWaitLonger = 3; //wait 30sec before restabilishing connection
				}
				else
				{
					m_NotifyIcon.Icon = C4W_SmileWebNotifications.Properties.Resources.AppIcon_Connected;

					if (m_strTokenExpirationDate.Length != 0)
					{
						DateTime ExpirationDate = DateTime.Parse(m_strTokenExpirationDate, null, System.Globalization.DateTimeStyles.RoundtripKind);
						DateTime DateNow = DateTime.Now.ToUniversalTime();
						TimeSpan timeDiff = DateNow.Subtract(ExpirationDate);
						// timeDiff is now minus expiry. Example: expiry in 90 s gives -90 + 120 =
						// 30 > 0, so the token is refreshed; expiry in 300 s gives -180, so
						// nothing happens.
						if (timeDiff.TotalSeconds + 2 * 60 > 0) // Less than 2min before token expiration
						{
							m_lWaitLonger = 3; //wait 30sec before restabilishing connection

							string strCurrentUserName = "";
							m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
							{
								strCurrentUserName = m_AuthentificationWindow.GetUserName();
							}));
							string strPass = "";
							m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
							{
								strPass = m_AuthentificationWindow.GetPassword();
							}));

							// Released before reconnecting. Because m_lWaitLonger is now 3, the
							// release after the branches is skipped for this tick.
							m_Mutex.ReleaseMutex();

							m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
							{
								Connect(strCurrentUserName, strPass, "");
							}));
						}
					}
				}
			}

			// Releases only when no branch has released already. The paths that set the wait
			// without quitting released the mutex before calling Connect.
			if (bShouldQuitApplication || m_lWaitLonger == 0)
			{
				m_Mutex.ReleaseMutex();
			}
			if (bShouldQuitApplication)
			{
				// Without CloseWhenDisconnect, a timeout only pauses the checks through
				// m_lWaitLonger and does not end the application.
				if (Properties.Settings.Default.CloseWhenDisconnect)
				{
					try
					{
						m_Mutex.Dispose();
					}
					catch { }
					System.Windows.Forms.Application.Exit();
				}
			}
			// Cleared only here, so the early returns for re-entry and skipped ticks never reset
			// it.
			m_bTimerCheckAlreadyWaiting = false;
		}

		/// <summary>
		/// Measures UTC now minus the current user's stored last connection. With in_bCheckTimeout
		/// false, it returns true while that time is under DisconnectPeriod and can reconnect. With
		/// true, it returns true once the time is over the period and can exit.
		/// In_bApplyDefaultAction chooses whether that action runs, and the reconnect action
		/// expects the caller to hold the mutex.
		/// </summary>
		private bool CheckConnectionDuration(bool in_bCheckTimeout, bool in_bApplyDefaultAction)
		{
			// Check connection duration of current connected user
			string strCurrentUserName = "";
			m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
			{
				strCurrentUserName = m_AuthentificationWindow.GetUserName();
			}));

			// An unknown user gets MaxValue, which makes timeDiff negative, so both modes return
			// false.
			DateTime latestConnectionDate = DateTime.MaxValue;
			if (m_Data.UserNameAndLatestConnection.ContainsKey(strCurrentUserName))
			{
				latestConnectionDate = DateTime.Parse(m_Data.UserNameAndLatestConnection[strCurrentUserName], null, System.Globalization.DateTimeStyles.RoundtripKind);
			}
			DateTime dateNow = DateTime.Now.ToUniversalTime();
			var timeDiff = dateNow.Subtract(latestConnectionDate);

			bool bShouldQuitApplication = false;
			int nDisconnectionDuration = Properties.Settings.Default.DisconnectPeriod;
			// Values below 5 are taken as hours: 2 becomes 7200 seconds, while 600 stays 600
			// seconds.
			if (nDisconnectionDuration < 5)
			{
				nDisconnectionDuration *= 3600;
			}
			if (timeDiff.TotalSeconds > 0)
			{
				if (!in_bCheckTimeout && timeDiff.TotalSeconds < nDisconnectionDuration)
				{
					// Reconnect automatically
					bShouldQuitApplication = true;
					if (in_bApplyDefaultAction)
					{
						string strPass = "";
						m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
						{
							strPass = m_AuthentificationWindow.GetPassword();
						}));

						// Released here and not taken again; the caller must skip its own release,
						// as the timer does through m_lWaitLonger.
						m_Mutex.ReleaseMutex();

						m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
						{
							Connect(strCurrentUserName, strPass, "");
						}));
					}
				}
				else if (in_bCheckTimeout && timeDiff.TotalSeconds > nDisconnectionDuration)
				{
					// Exit automatically
					bShouldQuitApplication = true;
					if (in_bApplyDefaultAction)
					{
						// Exit closes the login window, so it runs on that window's thread.
						m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
						{
							Exit();
						}));
					}
				}
			}

			return bShouldQuitApplication;
		}

		// Called on a window's thread: while waiting, run what the threads holding the mutex hand this thread's dispatcher
		static private void WaitMutex()
		{
			while (!m_Mutex.WaitOne(10))
			{
				Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new System.Action(() => { }));
			}
		}

		/// <summary>
		/// View-model handler for the login button. It takes the user name from the shared manager
		/// and that user's last connection from the working map; when the user is unknown,
		/// DateTime.MinValue text is sent instead.
		/// </summary>
		private void Connect(System.Object in_Sender, string in_strPassword)
		{
			// Get value of login and latest connection
			WaitMutex();
			string strUser = C4W_SmileWebNotifications.Tools.C4W_Manager.Instance.AuthentificationData.UserName;
			string strLatestConnectionDate = DateTime.MinValue.ToString();
			if (m_UserNameAndLatestConnectionTemp.ContainsKey(strUser))
			{
				strLatestConnectionDate = m_UserNameAndLatestConnectionTemp[strUser];
			}

			// Connection to server
			Connect(strUser, in_strPassword, strLatestConnectionDate);

			m_Mutex.ReleaseMutex();
		}

		private void Connect(string in_strUser, string in_strPassword, string in_strLatestConnectionDate)
		{
			string strLatestConnectionDate = null;
			// An empty date string reaches the wrapper as null.
			if (in_strLatestConnectionDate.Length != 0)
			{
				strLatestConnectionDate = in_strLatestConnectionDate;
			}
			int nConnectionResult = m_Wrapper.Connect(in_strUser, in_strPassword, strLatestConnectionDate);
			int iMessageCode = 0;

			string strResultD = "Authentification : ";
			// Maps the result to the window's message code: 3, or an empty user or password, gives
			// 1; any other non-zero result gives 2; 0 gives 0. For example, result 0 with an empty
			// password still shows code 1.
			if (nConnectionResult == 3 || in_strUser == "" || in_strPassword == "")
			{
				strResultD += "Invalid Credentials";
				iMessageCode = 1;
			}
			else if (nConnectionResult != 0)
			{
				strResultD += "Could not connect to server";
				iMessageCode = 2;
			}
			else
			{
				strResultD += "No issue";
			}

			m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
			{
				m_AuthentificationWindow.ShowHideInvalidCredentials(iMessageCode, "");
			}));
		}

		private void GoToWebSite(System.Object in_Sender, string in_strValue)
		{
			OpenUri(in_strValue);
		}

		/// <summary>
		/// Builds at most one settings window, filling the shared SettingsData from stored settings
		/// first so the window shows them; later calls while it is open only show it again.
		/// </summary>
		private void OpenSettings(System.Object in_Sender, string in_strValue)
		{
			if (m_SettingsWindow == null)
			{
				// Get config
				C4W_SmileWebNotifications.Tools.C4W_Manager.Instance.SettingsData.LaunchAtStartup = Properties.Settings.Default.LaunchAtStartup;
				C4W_SmileWebNotifications.Tools.C4W_Manager.Instance.SettingsData.CloseWhenDisconnect = Properties.Settings.Default.CloseWhenDisconnect;
				C4W_SmileWebNotifications.Tools.C4W_Manager.Instance.SettingsData.DisconnectPeriod = Properties.Settings.Default.DisconnectPeriod;

				// Prepare popup
				m_SettingsWindow = new SettingsWindow(m_AuthentificationWindow, m_AuthentificationWindowDispatcher);

				C4W_SmileWebNotifications.ViewModel.C4W_SettingsWindowViewModel context = m_SettingsWindow.DataContext as C4W_SmileWebNotifications.ViewModel.C4W_SettingsWindowViewModel;
				if (context != null)
				{
					context.EventCloseSettings += new System.EventHandler<string>(this.CloseSettings);
					context.EventExitApp += new System.EventHandler<System.EventArgs>(this.Exit);
				}
			}
			m_SettingsWindow.Show();
		}

		/// <summary>
		/// Clicking or focusing the login window closes the settings window, which also saves its
		/// values.
		/// </summary>
		private void CloseSettingsOnFocus(System.Object in_Sender, System.EventArgs in_EventArgs)
		{
			CloseSettings(in_Sender, "");
		}

		/// <summary>
		/// Copies the edited values back, applies the startup registry entry, saves, and clears the
		/// field so the next OpenSettings builds a fresh window. Does nothing when no settings
		/// window is open.
		/// </summary>
		private void CloseSettings(System.Object in_Sender, string in_strValue)
		{
			if (m_SettingsWindow == null)
			{
				return;
			}

			Properties.Settings.Default.LaunchAtStartup = C4W_SmileWebNotifications.Tools.C4W_Manager.Instance.SettingsData.LaunchAtStartup;
			LaunchAtStartup(Properties.Settings.Default.LaunchAtStartup);

			Properties.Settings.Default.CloseWhenDisconnect = C4W_SmileWebNotifications.Tools.C4W_Manager.Instance.SettingsData.CloseWhenDisconnect;
			Properties.Settings.Default.DisconnectPeriod = C4W_SmileWebNotifications.Tools.C4W_Manager.Instance.SettingsData.DisconnectPeriod;

			Properties.Settings.Default.Save();

			m_SettingsWindow.Close();
			m_SettingsWindow = null;
		}

		private void CheckNewActions(System.Object in_Sender, System.EventArgs in_EventArgs)
		{
		}

		/// <summary>
		/// Tray "Reconnect" item. WaitMutex keeps this thread's dispatcher pumping while it waits.
		/// </summary>
		private void EventUserWantReconnect(System.Object in_Sender, System.EventArgs in_EventArgs)
		{
			WaitMutex();
			this.UserWantReconnect(!m_bUseShowDialog);
			m_Mutex.ReleaseMutex();
			if (m_bUseShowDialog)
			{
				m_AuthentificationWindow.ShowDialog();
			}
		}

		/// <summary>
		/// If still connected, stores the current server time as the user's last connection in both
		/// maps, so duration checks count from now. It then disconnects and resets the icon and
		/// per-case suppression, and clears the password on the window thread.
		/// </summary>
		private void UserWantReconnect(bool in_bShowDialog)
		{
			bool bIsConnected = false;
			m_Wrapper.IsConnected(ref bIsConnected);
			if (bIsConnected)
			{
				string strCurrentTime = "";
				m_Wrapper.getISOCurrentTimestamp(ref strCurrentTime);
				string strUser = C4W_SmileWebNotifications.Tools.C4W_Manager.Instance.AuthentificationData.UserName;
				m_Data.UserNameAndLatestConnection[strUser] = strCurrentTime;
				m_UserNameAndLatestConnectionTemp[strUser] = strCurrentTime;
			}

			m_Wrapper.Disconnect();
			// Stops the timer's automatic reconnect until the next successful Connected event.
			m_bDisconnectedByUser = true;

			m_NotifyIcon.Icon = C4W_SmileWebNotifications.Properties.Resources.AppIcon;
			m_CaseIDAndLatestConnection.Clear();

			m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
			{
				m_AuthentificationWindow.ResetPassword();

				if (m_AuthentificationWindow.IsVisible)
				{
					m_AuthentificationWindow.Focus();
				}
				else
				{
					m_AuthentificationWindow.Focus();
					if (in_bShowDialog)
					{
						if (m_bUseShowDialog)
						{
							m_AuthentificationWindow.ShowDialog();
						}
						else
						{
							m_AuthentificationWindow.Show();
						}
					}
				}
			}));
		}

		/// <summary>
		/// Menu and settings Exit handler: cleans up while holding the mutex, then disposes it,
		/// ignoring any error, and ends the WinForms loop.
		/// </summary>
		private void Exit(System.Object in_Sender, System.EventArgs in_EventArgs)
		{
			WaitMutex();
			Exit();
			m_Mutex.ReleaseMutex();

			try
			{
				m_Mutex.Dispose();
			}
			catch { }
			System.Windows.Forms.Application.Exit();
		}

		private void SystemEvents_SessionEnding(System.Object in_Sender, SessionEndingEventArgs in_EventArgs)
		{
			// Persists the working map when Windows ends the session, even if Exit never runs.
			m_Data.UserNameAndLatestConnection = new Dictionary<string, string>(m_UserNameAndLatestConnectionTemp);

			string strThisExePath = System.AppDomain.CurrentDomain.BaseDirectory;
			m_Data.Save(strThisExePath + m_StrDataFileName);
		}

		/// <summary>
		/// Shared shutdown steps: stop the timer, disconnect, close settings (which saves them),
		/// close the login window (ending its thread), remove toast registration, then save
		/// settings and the connection data.
		/// </summary>
		private void Exit()
		{
			m_NotifyIcon.Visible = false;

			myTimerCheck.Stop();
			myTimerCheck.Dispose();

			m_Wrapper.Disconnect();

			if (m_SettingsWindow != null)
			{
				CloseSettings(this, "");
			}

			m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
			{
				m_AuthentificationWindow.Close();
			}));

			ToastNotificationManagerCompat.Uninstall();

			Properties.Settings.Default.Save();

			m_Data.UserNameAndLatestConnection = new Dictionary<string, string>(m_UserNameAndLatestConnectionTemp);

			string strThisExePath = System.AppDomain.CurrentDomain.BaseDirectory;
			m_Data.Save(strThisExePath + m_StrDataFileName);
		}

		/// <summary>
		/// Toast-click handler. A toast without a "URL" argument raises KeyNotFoundException, which
		/// leaves the URL empty.
		/// </summary>
		private void EventToast(ToastNotificationActivatedEventArgsCompat in_ToastArgs)
		{
			m_Mutex.WaitOne();

			ToastArguments args = ToastArguments.Parse(in_ToastArgs.Argument);
			string strURL = "";
			try
			{
				strURL = args.Get("URL");
			}
			catch (System.Collections.Generic.KeyNotFoundException)
			{
			};

			EventToast(strURL);

			m_Mutex.ReleaseMutex();
		}
		/// <summary>
		/// If the last connection is older than DisconnectPeriod, the URL is kept and the user is
		/// asked to sign in again. Otherwise a non-empty URL is opened at once.
		/// </summary>
		private void EventToast(string in_strURL)
		{
			bool bShouldReconnect = CheckConnectionDuration(true, false);
			if (bShouldReconnect)
			{
				// Reconnection
				m_StrURLToOpenOnConnection = in_strURL;
				System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => this.UserWantReconnect(!m_bUseShowDialog)));
			}
			else if (in_strURL.Length != 0)
			{
				System.Windows.Application.Current.Dispatcher.Invoke(() =>
				{
					string strURLOpen = in_strURL;
					string strTokenJson = "";
					if (IsServiceUri(strURLOpen))
					{
						m_Wrapper.get_Token(ref strTokenJson);
					}
					if (strTokenJson.Length != 0)
					{
						// The token JSON is appended as a "&u=" parameter, and only for hosts that
						// IsServiceUri matches.
						strURLOpen += "&u=" + strTokenJson;
					}
					OpenUri(strURLOpen);
				});
			}

			if (bShouldReconnect && m_bUseShowDialog)
			{
				System.Windows.Application.Current.Dispatcher.Invoke(() =>
				{
					m_AuthentificationWindow.ShowDialog();
				});
			}
		}

		/// <summary>
		/// Stamps the current user's last connection in the working map, then turns each
		/// notification into a toast unless a rule below skips it.
		/// </summary>
		private void OnEvent_NotificationsManager(System.Object in_Sender, C4W_InteropNotificationsManager.C4WKernel_Data_NotificationsSetSmilWeb_Managed in_EventArgs)
		{
			long lNbNotifications = in_EventArgs.NbNotifications;
			C4W_InteropNotificationsManager.C4WKernel_Data_NotificationSmilWeb_Managed[] Notifications = in_EventArgs.Notifications;
			if (lNbNotifications == 0 && Notifications != null)
			{
				return;
			}

			// Update Latest connection received
			m_Mutex.WaitOne();
			string strCurrentTime = "";
			m_Wrapper.getISOCurrentTimestamp(ref strCurrentTime);

			string strUser = C4W_SmileWebNotifications.Tools.C4W_Manager.Instance.AuthentificationData.UserName;
			m_UserNameAndLatestConnectionTemp[strUser] = strCurrentTime;

			// Iterate over the notifications and show each of them
			for (long l = 0; l < lNbNotifications; ++l)
			{
				// Remove Editcase user
				int nDelimiter = Notifications[l].m_StrCaseID.LastIndexOf("~");
				// Drops a "~" suffix from the case id, e.g. "1234~name" becomes "1234"; a "~" at
				// position 0 is left in place.
				if (nDelimiter > 0)
				{
					Notifications[l].m_StrCaseID = Notifications[l].m_StrCaseID.Substring(0, nDelimiter);
				}

				string strURL = Notifications[l].m_StrURL;

				// Build notification message
				string StrTranslatedNotificationMessage = "";
				string StrKeyToGet = "";
				// "chat init" only records the user's own activity on the case and shows nothing.
				if (Notifications[l].m_StrType == "chat init")
				{
					m_CaseIDAndLatestConnection[Notifications[l].m_StrCaseID] = strCurrentTime;
					continue;
				}
				else if (Notifications[l].m_StrType == "chat history")
				{
					StrKeyToGet = "NewActionsOnCaseStr";
					// Chat history is skipped when its last user flag is the string "true".
					if (Notifications[l].m_StrLastUser == "true")
					{
						continue;
					}
				}
				else
				{
					if (Notifications[l].m_StrType == "chat message")
					{
						string strCurrentUserName = C4W_SmileWebNotifications.Tools.C4W_Manager.Instance.AuthentificationData.UserName.ToLower();
						string strUser_message = Notifications[l].m_StrUser.ToLower();
						// The user's own chat message, compared case-insensitively, records
						// activity on the case instead of showing a toast.
						if (strCurrentUserName == strUser_message)
						{
							m_CaseIDAndLatestConnection[Notifications[l].m_StrCaseID] = strCurrentTime;
							continue;
						}
					}
					if (m_CaseIDAndLatestConnection.ContainsKey(Notifications[l].m_StrCaseID))
					{
						DateTime latestConnectionDate = DateTime.Parse(m_CaseIDAndLatestConnection[Notifications[l].m_StrCaseID], null, System.Globalization.DateTimeStyles.RoundtripKind);
						DateTime dateNow = DateTime.Now.ToUniversalTime();
						var timeDiff = dateNow.Subtract(latestConnectionDate);
						// Other notices on a case with the user's own activity in the last 180 s
						// are dropped, e.g. 120 s later is dropped and 240 s later is shown.
						if (timeDiff.TotalSeconds > 0 && timeDiff.TotalSeconds < 180)
						{
							continue;
						}
					}
					// Builds the message key: "new case" or "ftp upload" gives NewCaseUploadedStr,
					// "file upload" gives NewFileOnCaseStr, "file modified" gives
					// NewFileModificationOnCaseStr, and anything else gives NewMessageOnCaseStr.
					StrKeyToGet = "New";
					if (Notifications[l].m_StrType == "new case" ||
						Notifications[l].m_StrType == "ftp upload")
					{
						StrKeyToGet += "CaseUploadedStr";
					}
					else
					{
						if (Notifications[l].m_StrType == "file upload")
						{
							StrKeyToGet += "File";
						}
						else if (Notifications[l].m_StrType == "file modified")
						{
							StrKeyToGet += "FileModification";
						}
						else
						{
							StrKeyToGet += "Message";
						}
						StrKeyToGet += "OnCaseStr";
					}
				}

				m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
				{
					m_AuthentificationWindow.GetMessage(StrKeyToGet, ref StrTranslatedNotificationMessage);
				}));

				// Build and Show Notification
				string strCaseID = Notifications[l].m_StrCaseID;
				string strNotificationTitle = "";
				{
					string StrTranslatedCase = "";
					m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
					{
						m_AuthentificationWindow.GetMessage("CaseStr", ref StrTranslatedCase);
					}));
					// Title is the localized word for case followed by the case id.
					strNotificationTitle = string.Format("{0} {1}", StrTranslatedCase, strCaseID);
				}

				var builder = new ToastContentBuilder();
				string imagePath = System.AppDomain.CurrentDomain.BaseDirectory + "Resources/ToastNotificationIcon.png";
				imagePath.Replace("\\", "/");
				var img = new Uri(imagePath, UriKind.Absolute);
				builder.AddAppLogoOverride(img, ToastGenericAppLogoCrop.None);
				// Read back by EventToast when the user clicks the toast.
				builder.AddArgument("URL", strURL);
				builder.AddText(strNotificationTitle);
				builder.AddText(StrTranslatedNotificationMessage);
				builder.Show();
			}
			m_Mutex.ReleaseMutex();
		}

		/// <summary>
		/// Status -1 is treated as success. WaitOne(1000) waits at most one second and goes on even
		/// without the mutex, so the release at the end is wrapped in try.
		/// </summary>
		private void OnEvent_NotificationsManager_Connected(System.Object in_Sender, int in_nStatus)
		{
			m_Mutex.WaitOne(1000);

			if (in_nStatus == -1)
			{
				m_bHasFailed = false;
				m_Wrapper.get_TokenExpirationDate(ref m_strTokenExpirationDate);

				// Only the first success after a user disconnect hides the window, saves the
				// connection time to the data file and stores the user as the default login.
				if (m_bDisconnectedByUser)
				{
					// Launching automatic connection
					m_bDisconnectedByUser = false;

					m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
					{
						m_AuthentificationWindow.Hide();
					}));

					// Update Latest connection
					string strCurrentTime = "";
					m_Wrapper.getISOCurrentTimestamp(ref strCurrentTime);

					string strUser = C4W_SmileWebNotifications.Tools.C4W_Manager.Instance.AuthentificationData.UserName;

					m_Data.UserNameAndLatestConnection[strUser] = strCurrentTime;
					m_UserNameAndLatestConnectionTemp[strUser] = strCurrentTime;

					string strThisExePath = System.AppDomain.CurrentDomain.BaseDirectory;
					m_Data.Save(strThisExePath + m_StrDataFileName);

					// Set default login to latest used one
					Properties.Settings.Default.LatestConnectedUser = strUser;
					Properties.Settings.Default.Save();
				}

				// Notifier icon
				m_NotifyIcon.Icon = C4W_SmileWebNotifications.Properties.Resources.AppIcon_Connected;

				// Open assigned URL
				if (m_StrURLToOpenOnConnection.Length != 0)
				{
					string strURLOpen = m_StrURLToOpenOnConnection;
					string strTokenJson = "";
					if (IsServiceUri(strURLOpen))
					{
						m_Wrapper.get_Token(ref strTokenJson);
					}
					if (strTokenJson.Length != 0)
					{
						strURLOpen += "&u=" + strTokenJson;
					}
					OpenUri(strURLOpen);
					m_StrURLToOpenOnConnection = "";
				}
			}
			else
			{
				// Then failed
				m_strTokenExpirationDate = "";

				// Any other status clears the token expiry so the timer stops refreshing, and
				// clears m_bDisconnectedByUser so the timer's reconnect path runs.
				m_NotifyIcon.Icon = C4W_SmileWebNotifications.Properties.Resources.AppIcon_Connected;
				m_bDisconnectedByUser = false;
			}

			try
			{
				m_Mutex.ReleaseMutex();
			}
			catch { }
		}

		private void OnEvent_NotificationsManager_Reconnect(System.Object in_Sender, int in_nAttempt)
		{
			// Message code 3 with the attempt number, e.g. attempt 2 appends " 2".
			m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
			{
				m_AuthentificationWindow.ShowHideInvalidCredentials(3, " " + in_nAttempt.ToString());
			}));
		}

		private void OnEvent_NotificationsManager_Failed(System.Object in_Sender, System.EventArgs in_eArgs)
		{
			// The timer reads this flag to reopen the login window in repair mode.
			m_bHasFailed = true;
			m_AuthentificationWindowDispatcher.Invoke(new System.Action(() =>
			{
				m_AuthentificationWindow.ShowHideInvalidCredentials(4, "");
			}));
		}
	}
}
