/*
 * Loads the two tray icons once, from files embedded in the assembly under the
 * C4W_SmileWebNotifications.Resources prefix.
 */
using System.Drawing;

namespace C4W_SmileWebNotifications.Properties
{
	internal static class Resources
	{
		// Tray icons, when disconnected and when connected
		internal static readonly Icon AppIcon = LoadIcon("AppIcon.ico");
		internal static readonly Icon AppIcon_Connected = LoadIcon("AppIcon_Connected.ico");

		private static Icon LoadIcon(string in_strName)
		{
			// The name must match the embedded file exactly, or the stream is null and creating
			// the icon fails.
			return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("C4W_SmileWebNotifications.Resources." + in_strName));
		}
	}
}
