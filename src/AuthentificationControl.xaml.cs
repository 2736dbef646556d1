/*
 * Runs the login window. A view model turns the window's button clicks into events. The user name
 * box, password box and message line are exposed to code outside the window. The password reaches
 * the view model only as the argument of Connect, or through GetPassword.
 */
using System.Windows;
using System.Windows.Input;
using C4W_SmileWebNotifications.ViewModel;

namespace C4W_SmileWebNotifications
{
	// The login window
	public partial class AuthentificationControl : Window
	{
		private readonly C4W_AuthentificationWindowViewModel m_ViewModel = new C4W_AuthentificationWindowViewModel();

		public AuthentificationControl()
		{
			InitializeComponent();
			// Makes the view model the binding source for the window's XAML.
			DataContext = m_ViewModel;
		}

		public void SetUserName(string in_strUserName)
		{
			m_UserNameBox.Text = in_strUserName;
		}

		public string GetUserName()
		{
			return m_UserNameBox.Text;
		}

		public string GetPassword()
		{
			return m_PasswordBox.Password;
		}

		public void ResetPassword()
		{
			m_PasswordBox.Clear();
		}

		// Reads only the resource dictionary: also called from other threads
		public void GetMessage(string in_strKey, ref string out_strValue)
		{
			// The as cast yields null when the key is missing or the resource is not a string.
			out_strValue = Resources[in_strKey] as string;
		}

		// 0: hidden, 1: invalid credentials, 2: could not connect, 3: reconnecting, 4: connection lost
		public void ShowHideInvalidCredentials(int in_nCode, string in_strSuffix)
		{
			string strMessage = "";
			// The key is built from the code, so code 2 reads Message2Str. If the lookup yields
			// null, the text is just the suffix, because null concatenates as empty.
			GetMessage("Message" + in_nCode + "Str", ref strMessage);
			m_MessageText.Text = strMessage + in_strSuffix;
			// Code 0 collapses the line so it takes no layout space, whatever text was set.
			m_MessageText.Visibility = in_nCode == 0 ? Visibility.Collapsed : Visibility.Visible;
		}

		private void OnMouseLeftButtonDown(object in_Sender, MouseButtonEventArgs in_EventArgs)
		{
			// DragMove requires the left button to be down, which this handler's event guarantees.
			DragMove();
		}

		private void OnConnect(object in_Sender, RoutedEventArgs in_EventArgs)
		{
			m_ViewModel.Connect(m_PasswordBox.Password);
		}

		private void OnGoToWebSite(object in_Sender, RoutedEventArgs in_EventArgs)
		{
			m_ViewModel.GoToWebSite();
		}

		private void OnOpenSettings(object in_Sender, RoutedEventArgs in_EventArgs)
		{
			m_ViewModel.OpenSettings();
		}
	}
}
