/*
 * The properties read and write C4W_Manager.Instance.SettingsData directly, so every holder of
 * that shared object sees edits at once. Nothing here writes them to Properties.Settings. The
 * close and exit buttons become events.
 */
using System;
using C4W_SmileWebNotifications.Tools;

namespace C4W_SmileWebNotifications.ViewModel
{
	public sealed class C4W_SettingsWindowViewModel
	{
		/// <summary>
		/// Carries an empty string; the subscriber does the closing.
		/// </summary>
		public event EventHandler<string> EventCloseSettings;
		public event EventHandler<EventArgs> EventExitApp;

		public bool LaunchAtStartup
		{
			get { return C4W_Manager.Instance.SettingsData.LaunchAtStartup; }
			set { C4W_Manager.Instance.SettingsData.LaunchAtStartup = value; }
		}

		public bool CloseWhenDisconnect
		{
			get { return C4W_Manager.Instance.SettingsData.CloseWhenDisconnect; }
			set { C4W_Manager.Instance.SettingsData.CloseWhenDisconnect = value; }
		}

		// Under 5: hours, else seconds
		public int DisconnectPeriod
		{
			get { return C4W_Manager.Instance.SettingsData.DisconnectPeriod; }
			set { C4W_Manager.Instance.SettingsData.DisconnectPeriod = value; }
		}

		public void CloseSettings()
		{
			// Without a subscriber, the close button does nothing.
			EventCloseSettings?.Invoke(this, "");
		}

		public void ExitApp()
		{
			// Without a subscriber, the exit button leaves the application running.
			EventExitApp?.Invoke(this, EventArgs.Empty);
		}
	}
}
