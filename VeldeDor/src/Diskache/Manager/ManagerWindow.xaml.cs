/*
 * Runs the manager window that checks for a license, makes sure the ImDskSvc and DiskacheSvc
 * Windows services are installed, and lets the user start, stop or restart the service and create
 * or delete cached disks. On load, WindowLoaded checks the license, then installs services, then
 * may restart the service once, then lists the disks. The licensee credentials sit in a JSON file
 * whose path is kept in a separate path file; a missing path file is treated as a new
 * installation. Disks are read over named-pipe WCF channels, or from saved configs when the
 * service endpoint is absent. The service, license and restart fields are set by earlier steps and
 * read by later ones.
 */
namespace VeldeDor.Diskache.Manager
{
	using System;
	using System.Collections.Generic;
	using System.Configuration.Install;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Security.AccessControl;
	using System.Security.Cryptography;
	using System.Security.Principal;
	using System.ServiceModel;
	using System.ServiceProcess;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Shell;

	using VeldeDor;
	using VeldeDor.Diskache;
	using VeldeDor.Diskache.DiskObjects;
	using VeldeDor.Diskache.Licensing;
	using VeldeDor.Diskache.Management;
	using VeldeDor.Diskache.Manager.ViewModels;
	using VeldeDor.Diskache.Service;

	using MahApps.Metro.Controls;
	using Microsoft.ApplicationInsights;
	using Microsoft.ApplicationInsights.DataContracts;

	using NetLicensingClient.Entities;

	using Newtonsoft.Json;

	using Configuration = System.Configuration;
	using Diagnostic = System.Diagnostics;

	/// <summary>
	/// Interaction logic for ManagerWindow.xaml
	/// </summary>
	public partial class ManagerWindow : MetroWindow
	{
		/// <summary>
		/// Controller for DiskacheSvc. It is set by ConnectToServiceAsync, and the service buttons
		/// and disk handlers use it as if it were non-null.
		/// </summary>
		ServiceController windowsService;
		/// <summary>
		/// Set by EnsureImDiskInstalled. It stays null only when the user declines the install, and
		/// EnsureServiceInstalled then shuts the application down.
		/// </summary>
		ServiceController imdiskService;
		LicenseeInfo licenseeInfo;
		/// <summary>
		/// Set when the path file is missing, so this is a new installation. WindowLoaded clears it
		/// and restarts the service once, after licensing and installation have both succeeded.
		/// </summary>
		bool restartServiceDueToLackOfLicense = false;

		const string ImDiskDownloadUri = "http://www.ltr-data.se/files/imdiskinst_1.9.4.exe";

		/// <summary>
		/// CreateAndSaveLicenseeInfo divides these by 8, so 256 bits gives 32 random bytes, which
		/// print as 64 hex characters.
		/// </summary>
		const int UserIDBits = 256;
		const int UserSecretBits = 256;

		readonly Microsoft.Win32.OpenFileDialog existingLicenseeInfoDialog;
		readonly Microsoft.Win32.OpenFileDialog newLicenseeInfoDialog;

		public ManagerWindow()
		{
			this.existingLicenseeInfoDialog = new Microsoft.Win32.OpenFileDialog
			{
				CheckFileExists = true,
				CheckPathExists = true,
				InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
				DefaultExt = ".lic.json",
				Filter = "Licensee information (*.lic.json)|*.lic.json"
					+"|All files (*.*)|*.*",
				AddExtension = true,
				Title = "Find your licensee information",
				FileName = "Diskache.lic.json",
				ValidateNames = true
			};
			// Unlike the dialog above, this one allows a file that does not exist, because
			// CreateAndSaveLicenseeInfo writes that file afterwards.
			this.newLicenseeInfoDialog = new Microsoft.Win32.OpenFileDialog
			{
				CheckFileExists = false,
				InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
				ValidateNames = true,
				DefaultExt = ".lic.json",
				Filter = "Licensee information (*.lic.json)|*.lic.json"
					+"|All files (*.*)|*.*",
				AddExtension = true,
				Title = "Save your licensee information",
				FileName = "Diskache.lic.json"
			};
			this.InitializeComponent();
		}

		/// <summary>
		/// The cast only works when the running Application is a ManagerApp.
		/// </summary>
		TelemetryClient Telemetry => ((ManagerApp)Application.Current).Telemetry;

		async void WindowLoaded(object sender, RoutedEventArgs e)
		{
			try
			{
				// The license is checked before any service is touched. On failure the application
				// shuts down and nothing is installed.
				if (!this.EnsureLicensed())
				{
					this.Telemetry.TrackEvent("LicenseNotFound");
					Application.Current.Shutdown();
					return;
				}
				await this.EnsureServiceInstalled();
				// EnsureServiceInstalled has already called Shutdown in this case. Returning here
				// stops the steps below from using a null controller.
				if (this.windowsService == null)
					return;

				if (this.restartServiceDueToLackOfLicense)
				{
					this.restartServiceDueToLackOfLicense = false;
					// Refresh updates the cached Status, which otherwise shows the state from when
					// the controller was found.
					this.windowsService.Refresh();
					if (this.windowsService.Status == ServiceControllerStatus.Running)
					{
						await this.StopService();
					}
					await this.StartService();
				}

				await this.LoadFastDisks();
				if (this.fastDiskList.Items.Count == 0)
				{
					// When no disks are listed, the creation dialog opens at once. Passing null
					// event args works because CreateDiskClick reads neither argument.
					this.CreateDiskClick(this, null);
				}
			}
			catch (Exception ex)
			{
				// The exception is recorded and then rethrown. In an async void handler, the
				// rethrow reaches the dispatcher.
				this.Telemetry.TrackException(ex);
				throw;
			}
		}

		/// <summary>
		/// Runs on a pool thread and repeats until ImDskSvc appears among the installed services or
		/// the user declines. Each round opens the download in the default handler through
		/// Process.Start and waits for OK before it checks again.
		/// </summary>
		Task EnsureImDiskInstalled()
		{
			return Task.Factory.StartNew(() =>
			{
				bool installImDisk()
				{
					var installChoice = MessageBox.Show("ImDisk 1.9.4 installation is required. Download now?", "Install dependency", MessageBoxButton.YesNo, MessageBoxImage.Question);
					if (installChoice == MessageBoxResult.No)
					{
						this.Telemetry.TrackEvent("ImDiskDeclined");
						return false;
					}
					Diagnostic.Process.Start(ImDiskDownloadUri);

					MessageBox.Show("Please, install ImDisk 1.9.4 and hit OK.", "Install dependency");
					return true;
				}

				this.imdiskService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "ImDskSvc");
				while (this.imdiskService == null)
				{
					if (!installImDisk())
						return;
					this.imdiskService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "ImDskSvc");
					if (this.imdiskService == null)
						this.Telemetry.TrackEvent("UserCouldNotInstallImDisk");
				}
			});
		}

		// called on UI thread
		bool EnsureLicensed()
		{
			// The first loop repeats until licensee info is obtained; Cancel ends it with false.
			// The second loop repeats validation until it succeeds, the user cancels, or the
			// purchase flow is tried again.
			while ((this.licenseeInfo = this.EnsureLicenseeInfo()) == null)
			{
				if (MessageBox.Show(
						this,
						$"You need to have licensee information to use {Product.Name}",
						"No License", MessageBoxButton.OKCancel, MessageBoxImage.Error)
					== MessageBoxResult.Cancel)
					return false;
			}

			while (true)
				try
				{
					// Only validations that pass ProductLicense.IsValid count. Each becomes its
					// expiration time, where null means the license never expires.
					DateTime?[] validationExpirations = ProductLicense.ValidateLicense(this.licenseeInfo).getValidations().Values
						.Where(ProductLicense.IsValid)
						.ToArray()
						.Select(ProductLicense.ExpirationTime)
						.ToArray();
					// A single validation with no expiry is enough to count as a full license,
					// even if trial validations are also present.
					if (validationExpirations.Any(time => !time.HasValue))
					{
						this.Title = "Diskache - licensed with NetLicensing.io";
						this.TrialInfo.Visibility = Visibility.Hidden;
					}
					else
					{
						this.Title = "Diskache - trial with NetLicensing.io";
						// Max over nullable values picks the latest expiry. For example, an expiry
						// 10.7 days away shows as 10, because the int cast drops the fraction.
						var expires = validationExpirations.Max().Value;
						this.TrialInfo.Visibility = Visibility.Visible;
						this.ExpirationDays.Text = ((int)(expires - DateTime.Now).TotalDays).ToString();
					}

					return true;
				}
				catch (Licensing.LicensingException ex)
				{
					this.Telemetry.TrackEvent("NoValidLicense", new Dictionary<string, string>{{"Reason", ex.ToString()}});
					// If the shop page opened, the loop checks the license again without asking.
					// Otherwise the user is asked: Cancel returns false and OK retries.
					if (!BuyLicense().Equals(true)
						&& MessageBox.Show(this, "You must have a valid license.", "No License", MessageBoxButton.OKCancel, MessageBoxImage.Error)
						== MessageBoxResult.Cancel)
						return false;
				}
		}

		// called on UI thread
		bool? BuyLicense()
		{
			// Returns true only for an http or https shop URI, after the user confirms checkout. A
			// null URI gives a null scheme and returns false.
			var shopUri = ProductLicense.GetShopUri(this.licenseeInfo);
			string scheme = shopUri?.Scheme?.ToLowerInvariant();
			if (scheme == "http" || scheme == "https")
			{
				Diagnostic.Process.Start(shopUri.AbsoluteUri);
				MessageBox.Show(this, "Click OK after completing checkout",
					"Complete checkout in the browser", MessageBoxButton.OK, MessageBoxImage.Information);
				return true;
			}

			return false;
		}

		LicenseeInfo EnsureLicenseeInfo()
		{
			var pathContainer = this.EnsureLicenseeInfoPath();
			// A null path returns null, and EnsureLicensed then asks the user again.
			if(pathContainer == null)
				return null;

			var path = pathContainer;
			LicenseeInfo result = LoadLicenseeInfo(path);
			// If loading gives null (no file, or JSON that deserializes to null), a fresh identity
			// is written to the same path.
			result = result ?? CreateAndSaveLicenseeInfo(path);

			// Read access is added for the built-in Administrators group and LocalSystem, on top
			// of the file's existing rules.
			var acl = File.GetAccessControl(path);
			var accessRule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
				FileSystemRights.Read | FileSystemRights.ReadAndExecute, AccessControlType.Allow);
			acl.AddAccessRule(accessRule);
			accessRule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
				FileSystemRights.Read | FileSystemRights.ReadAndExecute, AccessControlType.Allow);
			acl.AddAccessRule(accessRule);

			File.SetAccessControl(path, acl);
			// Attaches the licensee name to all later telemetry from this client.
			this.Telemetry.Context.Properties["Licensee"] = result.Licensee;
			return result;
		}

		static LicenseeInfo LoadLicenseeInfo(string path)
		{
			// The File.Exists check together with the FileNotFoundException catch also covers a
			// file that disappears between the check and the read. Malformed JSON is not caught
			// here.
			if(!File.Exists(path))
				return null;
			try
			{
				return JsonConvert.DeserializeObject<LicenseeInfo>(File.ReadAllText(path, Encoding.UTF8));
			}
			catch(FileNotFoundException)
			{
				return null;
			}
		}

		static LicenseeInfo CreateAndSaveLicenseeInfo(string path)
		{
			using(var rng = new RNGCryptoServiceProvider())
			{
				var userIDBytes = new byte[UserIDBits / 8];
				rng.GetBytes(userIDBytes);
				var userSecretBytes = new byte[UserSecretBits / 8];
				rng.GetBytes(userSecretBytes);
				// Any character outside letters, digits and underscore becomes an underscore, so
				// "build.agent 1" becomes "build_agent_1". The Licensee is then at most the first
				// 32 characters of that, a hyphen, and the upper-case hex of the ID with
				// BitConverter's dashes removed.
				string username = Regex.Replace(Environment.UserName, "[^_a-zA-Z0-9]", "_");
				var appInfo = new LicenseeInfo
				{
					Licensee = (username.Substring(0, Math.Min(username.Length, 32))
						+ "-"+BitConverter.ToString(userIDBytes).Replace("-", "")),
					Secret = BitConverter.ToString(userSecretBytes).Replace("-", "")
				};
				string appInfoString = JsonConvert.SerializeObject(appInfo);
				File.WriteAllText(path, appInfoString, Encoding.UTF8);
				return appInfo;
			}
		}

		string EnsureLicenseeInfoPath()
		{
			string pathFile = ProductLicense.LicenseeInfoPathFile;

			try
			{
				// The whole file content is returned unchanged as the licensee file path.
				return File.ReadAllText(pathFile);
			}
			catch(FileNotFoundException)
			{
				// The flag is set as soon as the path file is missing, even if the user then
				// cancels.
				this.restartServiceDueToLackOfLicense = true;
				switch(MessageBox.Show(this,
					$"This appears to be a new installation of {Product.Name}. Do you have a licensee file from the previous installation?",
					"Already licensed?", MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
				{
					case MessageBoxResult.Yes:
						if(!this.existingLicenseeInfoDialog.ShowDialog(this).Equals(true))
							return null;
						// The chosen path is recorded before returning. In the No branch it is
						// recorded before the licensee file itself exists, so the next run skips
						// this question.
						File.WriteAllText(pathFile, this.existingLicenseeInfoDialog.FileName, Encoding.UTF8);
						return this.existingLicenseeInfoDialog.FileName;
					case MessageBoxResult.No:
						MessageBox.Show(this, $"Please, save your licensee infromation to a safe place",
							"Save your license", MessageBoxButton.OK, MessageBoxImage.Information);
						if(!this.newLicenseeInfoDialog.ShowDialog(this).Equals(true))
							return null;
						File.WriteAllText(pathFile, this.newLicenseeInfoDialog.FileName, Encoding.UTF8);
						return this.newLicenseeInfoDialog.FileName;
					default:
						return null;
				}
			}
		}

		Task ConnectToServiceAsync()
		{
			return Task.Factory.StartNew(() =>
			{
				// Runs on a pool thread. When DiskacheSvc is missing, the user may install it, and
				// the lookup then runs again. The field stays null if the user declines or the
				// install does not register the service.
				this.windowsService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "DiskacheSvc");

				if(this.windowsService == null)
				{
					if(MessageBox.Show("Diskache service is not installed. Do you want to install it?",
						"Service is not installed", MessageBoxButton.OKCancel, MessageBoxImage.Question)
						== MessageBoxResult.Cancel)
						return;
					this.InstallService();
					this.windowsService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "DiskacheSvc");
				}
			});
		}

		void InstallService()
		{
			// The service executable is expected next to the running assembly.
			string servicePath = Path.Combine(
				Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
				"Diskache.Service.exe");
			if(!File.Exists(servicePath))
			{
				this.Telemetry.TrackException(new FileNotFoundException("Service executable can't be found", "Diskache.Service.exe"));
				MessageBox.Show("Service executable can't be found",
					"Installation failed", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			try
			{
				// InstallHelper runs the installer classes in that executable. Failures are shown
				// and recorded but not thrown, so the caller only sees that the service is still
				// missing.
				ManagedInstallerClass.InstallHelper(new[] { servicePath });
			}
			catch(Exception ex)
			{
				this.Telemetry.TrackException(ex, new Dictionary<string, string>{["Operation"] = "InstallService"});
				MessageBox.Show(ex.Message,
					"Installation failed", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		async Task EnsureServiceInstalled()
		{
			// The service buttons stay disabled until every dependency is confirmed. They are
			// enabled again only on the success path.
			foreach (StackPanel stack in this.ServiceControls)
			{
				stack.IsEnabled = false;
			}

			await this.EnsureImDiskInstalled();
			// Without ImDisk no disk can be served: declining it shuts the application down.
			if(this.imdiskService == null)
			{
				Application.Current.Shutdown();
				return;
			}
			// The maintenance service is installed after ImDskSvc is confirmed and before
			// DiskacheSvc is looked up.
			if(!MaintenanceService.IsInstalled)
				MaintenanceService.Install();
			await this.ConnectToServiceAsync();

			if(this.windowsService == null)
				Application.Current.Shutdown();
			else
			{
				this.ResetServiceControls();

				foreach (StackPanel stack in this.ServiceControls)
				{
					stack.IsEnabled = true;
				}
			}
		}

		void ResetServiceControls()
		{
			this.HideServiceControls();
			// Start shows only when the service is Stopped, and Stop and Restart only when it is
			// Running. Pending states leave all three hidden.
			switch(this.windowsService.Status)
			{
			case ServiceControllerStatus.Stopped:
				this.startService.Visibility = Visibility.Visible;
				break;
			case ServiceControllerStatus.Running:
				this.stopService.Visibility = Visibility.Visible;
				this.restartService.Visibility = Visibility.Visible;
				break;
			}
		}

		void HideServiceControls()
		{
			foreach(var stack in this.ServiceControls)
				stack.Visibility = Visibility.Collapsed;
		}

		async Task LoadFastDisks()
		{
			try
			{
				// While the fetch runs, the list is disabled and the loading indicator shows. If
				// EndpointNotFoundException escapes, the list keeps its previous items.
				this.DisableFastDiskList();

				this.fastDiskList.ItemsSource = await GetFastDisks();

				this.EnableFastDiskList();
			}
			catch (System.ServiceModel.EndpointNotFoundException)
			{
			}
		}

		void EnableFastDiskList()
		{
			this.fastDiskList.IsEnabled = true;
			this.fastDiskLoading.Visibility = Visibility.Collapsed;
		}

		void DisableFastDiskList()
		{
			this.fastDiskList.IsEnabled = false;
			this.fastDiskLoading.Visibility = Visibility.Visible;
		}

		static async Task<CachedDiskViewModel[]> GetFastDisks()
		{
			ICachedDisk[] disks;
			try
			{
				// Each drive ID from the service becomes its own channel through ConnectToDrive.
				// ConfigureAwait(false) means the code after the await runs off the UI thread, and
				// that code touches no UI element.
				disks = await Task.Factory.StartNew(() =>
					ConnectToService().GetDrives()
					.Select(ConnectToDrive)
					.ToArray())
					.ConfigureAwait(false);
			}
			catch(EndpointNotFoundException)
			{
				// With no service endpoint, the disks are built from the saved drive configs and
				// wrapped as OfflineCachedDisk.
				disks = await LoadFastDisksOffline().ConfigureAwait(false);
			}

			LogicalDisk[] logicalDisks = await Utils.GetLogicalDisks().ConfigureAwait(false);
			// Disks are matched to logical disks by mount target, ignoring case, so "R:" matches a
			// DeviceID of "r:". With no match, the view model receives null.
			return disks.Select(disk =>
				new CachedDiskViewModel(disk, logicalDisks.FirstOrDefault(
					logicalDisk => disk.Config.MountTarget.Equals(logicalDisk.DeviceID, StringComparison.OrdinalIgnoreCase))))
			.ToArray();
		}

		static async Task<ICachedDisk[]> LoadFastDisksOffline()
		{
			var configs = await DriveConfig.LoadConfigs(ManagerApp.Log).ConfigureAwait(false);
			return configs
				.Select(config => new OfflineCachedDisk(config))
				.ToArray();
		}

		internal static IDriveService ConnectToService()
		{
			// Creating the channel does not contact the service. A missing endpoint only shows up
			// on the first call.
			var channel = new ChannelFactory<IDriveService>(
				new NetNamedPipeBinding(),
				new EndpointAddress(DiskacheService.BaseEndpointUriString + "IDriveService"));
			return channel.CreateChannel();
		}

		internal static IDriveService TryConnectToService()
		{
			try
			{
				var result = ConnectToService();
				// GetDrives is called as a probe, so a missing endpoint gives null here and not at
				// a later call.
				result.GetDrives();
				return result;
			}
			catch(EndpointNotFoundException)
			{
				return null;
			}
		}

		internal static ICachedDisk ConnectToDrive(string driveID)
		{
			// The drive ID is resolved relative to the disks endpoint base URI.
			var address = new Uri(new Uri(DiskacheService.DisksEndpointUriString), driveID);
			var channel = new ChannelFactory<ICachedDisk>(
				new NetNamedPipeBinding(),
				new EndpointAddress(address));
			var result = channel.CreateChannel();
			// Reading IsRunning forces a round trip, so a drive with no endpoint throws here.
			_ = result.IsRunning;
			return result;
		}

		IEnumerable<StackPanel> ServiceControls => new[] { this.startService, this.stopService, this.restartService };

		Task StopService()
		{
			// WaitForStatus has no timeout, so this pool thread is blocked until the service
			// reaches Stopped. The wait also refreshes the controller's Status, which
			// ResetServiceControls reads.
			return Task.Factory.StartNew(() =>
			{
				this.windowsService.Stop();
				this.windowsService.WaitForStatus(ServiceControllerStatus.Stopped);
			});
		}

		Task StartService()
		{
			return Task.Factory.StartNew(() =>
			{
				this.windowsService.Start();
				this.windowsService.WaitForStatus(ServiceControllerStatus.Running);
			});
		}

		/// <summary>
		/// All buttons are disabled until the stop and start finish. On an exception, the buttons
		/// and the list are enabled again, but the visible buttons are not reset.
		/// </summary>
		async void RestartServiceClick(object sender, RoutedEventArgs e)
		{
			try
			{
				this.DisableFastDiskList();
				foreach(var serviceControl in this.ServiceControls)
					serviceControl.IsEnabled = false;

				await this.StopService();
				await this.StartService();

				foreach(var serviceControl in this.ServiceControls)
					serviceControl.IsEnabled = true;
				this.ResetServiceControls();
				await this.LoadFastDisks();
			}
			catch(Exception ex)
			{
				this.Telemetry.TrackException(ex);
				foreach(var serviceControl in this.ServiceControls)
					serviceControl.IsEnabled = true;
				this.EnableFastDiskList();
			}
		}

		async void StartServiceClick(object sender, RoutedEventArgs e)
		{
			try
			{
				this.DisableFastDiskList();
				foreach(var serviceControl in this.ServiceControls)
					serviceControl.IsEnabled = false;

				await this.StartService();

				foreach(var serviceControl in this.ServiceControls)
					serviceControl.IsEnabled = true;
				this.ResetServiceControls();
				await this.LoadFastDisks();
			}
			catch(Exception ex)
			{
				this.Telemetry.TrackException(ex);
				foreach(var serviceControl in this.ServiceControls)
					serviceControl.IsEnabled = true;
				this.EnableFastDiskList();
			}
		}

		async void StopServiceClick(object sender, RoutedEventArgs e)
		{
			try
			{
				this.DisableFastDiskList();
				foreach(var serviceControl in this.ServiceControls)
					serviceControl.IsEnabled = false;

				await this.StopService();

				foreach(var serviceControl in this.ServiceControls)
					serviceControl.IsEnabled = true;
				this.ResetServiceControls();
				await this.LoadFastDisks();
				this.EnableFastDiskList();
			}
			catch(Exception ex)
			{
				this.Telemetry.TrackException(ex);
				foreach(var serviceControl in this.ServiceControls)
					serviceControl.IsEnabled = true;
				this.EnableFastDiskList();
			}
		}

		void CreateDiskClick(object sender, RoutedEventArgs e)
		{
			var createCacheDriveDialog = new Creation.CacheDrivePage { Owner = this };
			var result = createCacheDriveDialog.ShowDialog();
			if (result.Equals(true))
			{
				// Status here is whatever the controller last cached.
				if (this.windowsService.Status != ServiceControllerStatus.Running)
				{
					if (MessageBox.Show(this, "Disk Service must be running for new disk to appear in the system. Start it now?", "Start Service?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
					{
						// StartServiceClick is async void and is not awaited. The load below can
						// run before the service is up, and StartServiceClick reloads the list
						// itself once it finishes.
						this.StartServiceClick(this, null);
					}
				}
				this.LoadFastDisks();
			}
		}

		void RefreshFastDisks(object sender, RoutedEventArgs e)
		{
			this.LoadFastDisks();
		}

		void DeleteDiskClick(object sender, RoutedEventArgs e)
		{
			var driveToDelete = ((CachedDiskViewModel)this.fastDiskList.SelectedValue).Disk;
			var diskConfig = driveToDelete.Config;
			// Data is offered for erasure only when the image is a plain file. Otherwise only the
			// cache file is removed.
			bool deleteData = StreamFactory.IsFile(diskConfig.ImageFile);
			bool? removeFiles = MessageBox.Show(this, deleteData ? "Erease all data, and remove files" : "Remove cache file",
				"Remove files?", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
			// If the user refuses to force a stop, nothing is removed.
			if (!this.Stop(ref driveToDelete))
				return;

			if (this.windowsService.Status != ServiceControllerStatus.Stopped)
				ConnectToService().RemoveDrive(driveToDelete.ID);
			if (removeFiles == true)
			{
				if(deleteData)
					File.Delete(diskConfig.ImageFile);
				File.Delete(diskConfig.CacheFile);
			}
			// Removes the per-drive ".fd" file named after the first letter of the mount target,
			// so "R:" gives "R.fd" under the Drives folder. CreateDirectory returns the existing
			// folder if it is already there.
			File.Delete(Path.Combine(
				Directory.CreateDirectory(Path.Combine(Product.AppData, "Drives")).FullName,
				diskConfig.MountTarget.Substring(0, 1) + ".fd"));
			this.LoadFastDisks();
		}

		bool Stop(ref ICachedDisk disk)
		{
			// A disk that is not running needs no stop and counts as stopped.
			if (!disk.IsRunning)
				return true;
			var diskID = disk.ID;
			try
			{
				disk.SafeStop();
			}
			catch(Exception ex)
			{
				if (MessageBox.Show(this,
					$"Could not stop disk safely:\n{ex}\nForce?",
					"Stop disk", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				{
					// The disk is passed by ref so that, after a failed safe stop, the caller
					// receives the new channel used for ForceStop.
					disk = ConnectToDrive(diskID);
					disk.ForceStop();
				}
				else
					return false;
			}

			return true;
		}

		void Buy_Click(object sender, RoutedEventArgs e)
		{
			// After checkout, EnsureLicensed runs again to refresh the title and the trial
			// display. Its result is ignored.
			if (BuyLicense().Equals(true))
				this.EnsureLicensed();
		}
	}
}
