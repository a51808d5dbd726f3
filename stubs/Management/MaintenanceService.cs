// Stand-in for Diskache's maintenance service: nothing in these sources says what it runs, and no
// program for it exists. It only records, in the product's AppData, that it was installed.
using System;
using System.Globalization;
using System.IO;

namespace VeldeDor.Diskache.Management
{
	public static class MaintenanceService
	{
		static string InstalledFile => Path.Combine(Product.AppData, "Maintenance Service Installed.txt");

		public static bool IsInstalled => File.Exists(InstalledFile);

		public static void Install() => File.WriteAllText(InstalledFile, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
	}
}
