/*
 * Drives the login and settings view models through their events. The login view model's typed
 * user name must already be in the C4W_Manager singleton when it raises the password, and its site
 * address switches from http to https with the Secured setting. Settings edits must reach the
 * manager's SettingsData by the time the close event is raised, and exit is raised separately. The
 * manager and Settings.Default are shared by the whole process, so every test here sees what the
 * others leave.
 */
using System;
using C4W_SmileWebNotifications.Tools;
using C4W_SmileWebNotifications.ViewModel;
using Xunit;

namespace C4W_SmileWebNotifications.Tests
{
	public class C4W_ViewModelTests
	{
		[Fact]
		public void Connect_RaisesPasswordWithTypedUserInManager()
		{
			C4W_AuthentificationWindowViewModel viewModel = new C4W_AuthentificationWindowViewModel();
			string strUser = null;
			string strPassword = null;
			// The user name is read inside the handler, so this checks the manager held it when
			// the event fired, not afterwards.
			viewModel.EventConnection += (s, e) => { strUser = C4W_Manager.Instance.AuthentificationData.UserName; strPassword = e; };

			viewModel.UserName = "alice";
			viewModel.Connect("secret");

			Assert.Equal("alice", strUser);
			Assert.Equal("secret", strPassword);
		}

		[Fact]
		public void GoToWebSite_RaisesSiteAddressFromSettings()
		{
			C4W_AuthentificationWindowViewModel viewModel = new C4W_AuthentificationWindowViewModel();
			string strAddress = null;
			viewModel.EventGoToWebSite += (s, e) => strAddress = e;

			viewModel.GoToWebSite();
			// This expects the default settings: localhost, port 8080 and Secured false.
			Assert.Equal("http://localhost:8080/", strAddress);

			Properties.Settings.Default["Secured"] = true;
			try
			{
				viewModel.GoToWebSite();
			}
			finally
			{
				// Resetting in finally keeps a throwing GoToWebSite from leaving https for later
				// tests that share Settings.Default.
				Properties.Settings.Default["Secured"] = false;
			}
			Assert.Equal("https://localhost:8080/", strAddress);
		}

		[Fact]
		public void SettingsWindow_EditsReachManagerThenCloseAndExitAreRaised()
		{
			C4W_SettingsWindowViewModel viewModel = new C4W_SettingsWindowViewModel();
			bool bClosed = false;
			bool bExited = false;
			viewModel.EventCloseSettings += (s, e) => bClosed = true;
			viewModel.EventExitApp += (s, e) => bExited = true;

			viewModel.LaunchAtStartup = true;
			viewModel.CloseWhenDisconnect = true;
			viewModel.DisconnectPeriod = 600;
			viewModel.CloseSettings();

			Assert.True(bClosed);
			Assert.True(C4W_Manager.Instance.SettingsData.LaunchAtStartup);
			Assert.True(C4W_Manager.Instance.SettingsData.CloseWhenDisconnect);
			Assert.Equal(600, C4W_Manager.Instance.SettingsData.DisconnectPeriod);
			// Closing the settings alone must not raise the exit event.
			Assert.False(bExited);

			viewModel.ExitApp();
			Assert.True(bExited);
		}
	}
}
