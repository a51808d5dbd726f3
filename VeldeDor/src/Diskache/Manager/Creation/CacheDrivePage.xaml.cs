namespace VeldeDor.Diskache.Manager.Creation
{
	using System;
	using System.IO;
	using System.Windows;

	using MahApps.Metro.Controls;

	/// <summary>
	/// Asks for the image, the cache and the drive letter of a new disk, and saves its definition.
	/// DialogResult is true once the disk was made.
	/// </summary>
	public partial class CacheDrivePage : MetroWindow
	{
		public CacheDrivePage()
		{
			this.InitializeComponent();
		}

		void OkClick(object sender, RoutedEventArgs e)
		{
			try
			{
				// Built as DriveConfig.Read builds the definition file named after the letter.
				var config = DriveConfig.Read(
					new StringReader(this.imageFile.Text + Environment.NewLine + this.cacheFile.Text),
					this.driveLetter.Text);
				config.Validate(
					(ulong)StreamFactory.GetSize(config.CacheFile),
					(ulong)StreamFactory.GetSize(config.ImageFile));
				config.Save();
				// Without the service the disk appears when the service next starts.
				ManagerWindow.TryConnectToService()?.CreateDrive(config);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, "Disk not created", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			this.DialogResult = true;
		}
	}
}
