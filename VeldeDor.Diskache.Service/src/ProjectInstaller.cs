/*
 * Registers the service for installutil: it runs as LocalSystem, starts automatically and depends
 * on ImDskSvc and EventLog. It also creates a "Diskache" event source in the System log.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace VeldeDor.Diskache.Service {
	/// <summary>
	/// This class is the custom installer, used with installutil.exe.
	///
	/// Usage:
	///   installutil.exe path-of-this-assembly.dll
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : Installer {
		private System.ComponentModel.IContainer? components = null;
		private System.ServiceProcess.ServiceProcessInstaller fastDriveServiceProcessInstaller = null!;
		private System.ServiceProcess.ServiceInstaller fastDriveServiceInstaller = null!;
		private System.Diagnostics.EventLogInstaller fastDriveSourceLog = null!;

		public ProjectInstaller() {
			this.InitializeComponent();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && this.components != null)
				this.components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// The service installer takes its run-as account from the process installer in the same
		/// Installers collection, so no credentials are set.
		/// </summary>
		private void InitializeComponent() {
			this.fastDriveServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.fastDriveServiceInstaller = new System.ServiceProcess.ServiceInstaller();
			this.fastDriveSourceLog = new System.Diagnostics.EventLogInstaller();

			// 
			// fastDriveServiceProcessInstaller
			// 
			this.fastDriveServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.fastDriveServiceProcessInstaller.Password = null;
			this.fastDriveServiceProcessInstaller.Username = null;
			// 
			// fastDriveServiceInstaller
			// 
			this.fastDriveServiceInstaller.Description = "This service runs Diskache virtual disks. Without this service these disks would not be available.";
			this.fastDriveServiceInstaller.DisplayName = "Diskache Service";
			this.fastDriveServiceInstaller.ServiceName = "DiskacheSvc";
			this.fastDriveServiceInstaller.ServicesDependedOn = new string[] {
				"ImDskSvc",
				"EventLog"
			};
			this.fastDriveServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// fastDriveSourceLog
			// 
			this.fastDriveSourceLog.CategoryCount = 0;
			this.fastDriveSourceLog.CategoryResourceFile = null;
			this.fastDriveSourceLog.Log = "System";
			this.fastDriveSourceLog.MessageResourceFile = null;
			this.fastDriveSourceLog.ParameterResourceFile = null;
			this.fastDriveSourceLog.Source = "Diskache";
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.fastDriveServiceProcessInstaller,
            this.fastDriveServiceInstaller,
            this.fastDriveSourceLog});
		}
	}
}
