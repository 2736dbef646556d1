namespace C4W_SmileWebNotifications.Tools
{
	// What the login window types in
	public sealed class C4W_AuthentificationData
	{
		public string UserName { get; set; } = "";
	}

	// What the settings window edits
	public sealed class C4W_SettingsData
	{
		public bool LaunchAtStartup { get; set; }
		public bool CloseWhenDisconnect { get; set; }
		public int DisconnectPeriod { get; set; }
	}

	// The data shared by the windows and the context
	public sealed class C4W_Manager
	{
		static public C4W_Manager Instance { get; } = new C4W_Manager();

		public C4W_AuthentificationData AuthentificationData { get; } = new C4W_AuthentificationData();
		public C4W_SettingsData SettingsData { get; } = new C4W_SettingsData();
	}
}
