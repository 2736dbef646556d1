/*
 * Shows the settings dialog owned by the login window. Its buttons are forwarded to a view model,
 * whose event subscribers do the closing and exiting.
 */
using System.Windows;
using System.Windows.Threading;
using C4W_SmileWebNotifications.ViewModel;

namespace C4W_SmileWebNotifications
{
	public partial class SettingsWindow : Window
	{
		private readonly C4W_SettingsWindowViewModel m_ViewModel = new C4W_SettingsWindowViewModel();
		/// <summary>
		/// Dispatcher of the window's thread. A WPF window can only be closed on the thread that
		/// owns it.
		/// </summary>
		private readonly Dispatcher m_Dispatcher;

		public SettingsWindow(AuthentificationControl in_Owner, Dispatcher in_Dispatcher)
		{
			InitializeComponent();
			Owner = in_Owner;
			m_Dispatcher = in_Dispatcher;
			DataContext = m_ViewModel;
		}

		// Also called from the tray menu's thread
		public new void Close()
		{
			// Invoke blocks until the window has closed. Because new hides Window.Close, a caller
			// holding a plain Window reference gets the base method instead.
			m_Dispatcher.Invoke(() => base.Close());
		}

		private void OnClose(object in_Sender, RoutedEventArgs in_EventArgs)
		{
			m_ViewModel.CloseSettings();
		}

		private void OnExit(object in_Sender, RoutedEventArgs in_EventArgs)
		{
			m_ViewModel.ExitApp();
		}
	}
}
