using System;

namespace C4W_SmileWebNotifications
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			// The context reaches the WPF application through System.Windows.Application.Current
			new System.Windows.Application();
			System.Windows.Forms.Application.Run(new C4W_SmileWebNotifications_Context());
		}
	}
}
