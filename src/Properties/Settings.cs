/*
 * Declares the configuration: application-scoped server domains, ports and a scheme flag, which
 * are read-only, and per-user preferences, which can be changed. Each has a default used when no
 * stored value exists. Ports are kept as strings and go into URLs exactly as given.
 */
using System.Configuration;

namespace C4W_SmileWebNotifications.Properties
{
	internal sealed class Settings : ApplicationSettingsBase
	{
		/// <summary>
		/// Synchronized wraps the instance so it can be used from several threads. The cast is
		/// needed because Synchronized returns the base type.
		/// </summary>
		public static Settings Default { get; } = (Settings)Synchronized(new Settings());

		// The SmileWeb service; by default the stand-in of stubs/SmileWebServer on this machine
		[ApplicationScopedSetting, DefaultSettingValue("localhost")]
		public string DomainAuthentification
		{
			// Application-scoped settings have no setter because ApplicationSettingsBase does not
			// save them at run time.
			get { return (string)this["DomainAuthentification"]; }
		}

		[ApplicationScopedSetting, DefaultSettingValue("8081")]
		public string PortAuthentification
		{
			get { return (string)this["PortAuthentification"]; }
		}

		[ApplicationScopedSetting, DefaultSettingValue("localhost")]
		public string DomainViewer
		{
			get { return (string)this["DomainViewer"]; }
		}

		[ApplicationScopedSetting, DefaultSettingValue("8080")]
		public string PortViewer
		{
			get { return (string)this["PortViewer"]; }
		}

		[ApplicationScopedSetting, DefaultSettingValue("False")]
		public bool Secured
		{
			get { return (bool)this["Secured"]; }
		}

		[UserScopedSetting, DefaultSettingValue("")]
		public string LatestConnectedUser
		{
			get { return (string)this["LatestConnectedUser"]; }
			// Setters change only the in-memory value until Save is called on Default.
			set { this["LatestConnectedUser"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("True")]
		public bool UpgradeNeeded
		{
			// Reads True for a user with no saved settings.
			get { return (bool)this["UpgradeNeeded"]; }
			set { this["UpgradeNeeded"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("False")]
		public bool LaunchAtStartup
		{
			get { return (bool)this["LaunchAtStartup"]; }
			set { this["LaunchAtStartup"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("False")]
		public bool CloseWhenDisconnect
		{
			get { return (bool)this["CloseWhenDisconnect"]; }
			set { this["CloseWhenDisconnect"] = value; }
		}

		// Under 5: hours, else seconds
		[UserScopedSetting, DefaultSettingValue("1")]
		public int DisconnectPeriod
		{
			// Example: 3 means three hours and 30 means thirty seconds. 5 is the first value read
			// as seconds.
			get { return (int)this["DisconnectPeriod"]; }
			set { this["DisconnectPeriod"] = value; }
		}
	}
}
