/*
 * Turns the login window's actions into events carrying the password, a viewer URL or an empty
 * string. The user name lives in C4W_Manager, so other code can read it without this object.
 */
using System;
using C4W_SmileWebNotifications.Tools;

namespace C4W_SmileWebNotifications.ViewModel
{
	public sealed class C4W_AuthentificationWindowViewModel
	{
		// The password; the user name is read from C4W_Manager
		public event EventHandler<string> EventConnection;
		// The address to open
		public event EventHandler<string> EventGoToWebSite;
		public event EventHandler<string> EventOpenSettings;

		public string UserName
		{
			get { return C4W_Manager.Instance.AuthentificationData.UserName; }
			set { C4W_Manager.Instance.AuthentificationData.UserName = value; }
		}

		public void Connect(string in_strPassword)
		{
			// With no subscriber this does nothing, so the click is silently ignored.
			EventConnection?.Invoke(this, in_strPassword);
		}

		public void GoToWebSite()
		{
			string strScheme = Properties.Settings.Default.Secured ? "https" : "http";
			EventGoToWebSite?.Invoke(this, string.Format("{0}://{1}:{2}/", strScheme, Properties.Settings.Default.DomainViewer, Properties.Settings.Default.PortViewer));
		}

		public void OpenSettings()
		{
			// The empty string carries no data; subscribers only react to the event.
			EventOpenSettings?.Invoke(this, "");
		}
	}
}
