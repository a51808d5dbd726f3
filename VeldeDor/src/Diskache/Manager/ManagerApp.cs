namespace VeldeDor.Diskache.Manager
{
	using System;
	using System.Windows;

	using log4net;

	using Microsoft.ApplicationInsights;

	/// <summary>
	/// The manager's application: its telemetry, its log, and its one window.
	/// </summary>
	public class ManagerApp : Application
	{
		public static readonly ILog Log = LogManager.GetLogger(typeof(ManagerApp));

		public TelemetryClient Telemetry { get; } = new TelemetryClient();

		[STAThread]
		static void Main()
		{
			new ManagerApp().Run(new ManagerWindow());
		}
	}
}
