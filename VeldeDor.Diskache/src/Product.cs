/*
 * Gives paths and identity for the application. AppData is a subfolder of the machine-wide common
 * application data folder and is created on each read, so callers can use it at once. BinariesPath
 * and Version come from the executing assembly.
 */
using System;
using System.IO;
using System.Reflection;

namespace VeldeDor.Diskache {
    public static class Product {
		public static string AppData {
			get {
				var result = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "VeldeDor LLC",
					"Diskache");
				Directory.CreateDirectory(result);
				return result;
			}
		}

		public static string BinariesPath {
			get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
		}

        public static Version Version {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public static string Name {
            get { return "Diskache"; }
        }
    }
}
