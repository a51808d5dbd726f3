/*
 * Holds the settings of one cached drive and moves them between a line-based .fd text file and
 * this object. Read parses the layout that Write emits: two path lines for the image and cache
 * files, then key=value entries, with lines starting with ';' skipped. LoadConfig and LoadConfigs
 * parse files on background tasks and take the drive letters from each file name. Save writes a
 * new file named after the mount letter. Validate gathers every rule failure before throwing.
 */
using VeldeDor.Diskache.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;

namespace VeldeDor.Diskache {
    [DataContract]
    public class DriveConfig {
        public DriveConfig() {
            // Defaults are 512 << 10 = 524,288 bytes per cluster, the largest UInt64 as direct
            // access cap, and five seconds for ResponseTimeLimit. Read and Write never touch
            // ResponseTimeLimit, so a loaded config keeps this default.
            this.ClusterSize = 512 << 10;
            this.DirectAccessCap = UInt64.MaxValue;
            this.ResponseTimeLimit = TimeSpan.FromSeconds(5);
        }
        [DataMember]
        public string DeviceName {get; set;}

        [DataMember]
        public string ImageFile { get; set; }
        [DataMember]
        public string DebugFile {get; set;}
        [DataMember]
        public string CacheFile { get; set; }
        [DataMember]
        public string MountTarget { get; set; }
        [DataMember]
        public UInt64 DirectAccessCap { get; set; }

        [DataMember]
        public bool WriteThrough { get; set; }

        [DataMember]
        public TimeSpan ResponseTimeLimit { get; set; }

        [DataMember]
        public UInt32 ClusterSize {get; set;}

        [DataMember]
        public bool RebuildCache { get; set; }

        public void Validate() {
            this.ValidateUsing(this.ValidateConfigProperties);
        }

        /// <summary>
        /// Adds to the property checks that both sizes are whole multiples of ClusterSize. With
        /// 524,288, a 1,048,576-byte cache passes as two clusters, while 1,000,000 bytes fails.
        /// </summary>
        public void Validate(UInt64 cacheSize, UInt64 storageSize) {
            this.ValidateUsing(errors => {
                this.ValidateConfigProperties(errors);

                if (cacheSize % ClusterSize != 0)
                    errors.Add(new ArgumentException("Cache must consist of integer number of clusters"));

                if (storageSize % ClusterSize != 0)
                    errors.Add(new ArgumentException("Storage must consist of integer number of clusters"));
            });
        }

        /// <summary>
        /// Throws nothing when the list is empty, throws the single exception as it is, and wraps
        /// two or more in an AggregateException.
        /// </summary>
        void ValidateUsing(Action<List<Exception>> validator) {
            var errors = new List<Exception>();
            validator(errors);

            switch (errors.Count) {
                case 0:
                    break;
                case 1:
                    throw errors[0];
                default:
                    throw new AggregateException(errors);
            }
        }

        /// <summary>
        /// Only adds to the list, so every failing property is reported in one pass.
        /// </summary>
        void ValidateConfigProperties(List<Exception> errors) {
            if (string.IsNullOrEmpty(this.ImageFile))
                errors.Add(new ArgumentNullException("ImageFile"));

            if (string.IsNullOrEmpty(this.CacheFile))
                errors.Add(new ArgumentNullException("CacheFile"));

            if (string.IsNullOrEmpty(MountTarget))
                errors.Add(new ArgumentNullException("MountTarget"));

            if (this.DirectAccessCap == 0)
                errors.Add(new ArgumentOutOfRangeException("DirectAccessCap"));

            if (this.ClusterSize < 256)
                errors.Add(new ArgumentOutOfRangeException("ClusterSize"));
        }

        /// <summary>
        /// Given driveLetters such as "E", the defaults are DeviceName "fd_E" and MountTarget "E:",
        /// which mount-target or device-name entries may override. A file with fewer than two lines
        /// leaves null paths, which Validate reports.
        /// </summary>
        public static DriveConfig Read(TextReader reader, string driveLetters) {
            Arg.IsNotNull(reader, "reader");
            Arg.IsNotNull(driveLetters, "driveLetters");
            Arg.Requires(driveLetters.Length > 0, "driveLetters", "drive letters must not be empty");

            var imageFile = ReadConfigLine(reader);
            var cacheFile = ReadConfigLine(reader);

            var result = new DriveConfig {
                CacheFile = cacheFile,
                DeviceName = "fd_" + driveLetters,
                ImageFile = imageFile,
                MountTarget = driveLetters + ":",
            };

            string currentLine;
            // Each line is split at its first '=', so values may contain '='. Keys must match
            // exactly, without trimming, so "cluster-size = 4K" fails as unknown option
            // "cluster-size ".
            while( (currentLine = ReadConfigLine(reader)) != null) {
                if (string.IsNullOrWhiteSpace(currentLine))
                    continue;

                var propertyBorder = currentLine.IndexOf('=');
                if (propertyBorder < 0)
                    throw new FormatException();
                var key = currentLine.Substring(0, propertyBorder);
                var value = currentLine.Substring(propertyBorder + 1);

                switch (key) {
                    case "mount-target":
                        result.MountTarget = value;
                        break;
                    case "direct-access-from":
                        result.DirectAccessCap = BytesToStringConverter.ParseSize(value);
                        break;
                    case "cluster-size":
                        // The checked cast makes a size above UInt32.MaxValue throw
                        // OverflowException. That is not a FormatException, so LoadConfig does not
                        // turn it into a logged null.
                        result.ClusterSize = checked((UInt32)BytesToStringConverter.ParseSize(value));
                        break;
                    case "rebuild-cache":
                        result.RebuildCache = bool.Parse(value);
                        break;
                    case "write-through":
                        result.WriteThrough = bool.Parse(value);
                        break;
                    case "device-name":
                        result.DeviceName = value;
                        break;
                    case "debug-file":
                        result.DebugFile = value;
                        break;
                    default:
                        throw new FormatException("Unknown option: " + key);
                }

            }

            return result;
        }

        /// <summary>
        /// Returns the next line that does not begin with ';', or null at end of input. Blank lines
        /// come back as empty strings for the caller to skip.
        /// </summary>
        static string ReadConfigLine(TextReader reader) {
            var currentLine = reader.ReadLine();
            while (currentLine != null && currentLine.StartsWith(";", StringComparison.Ordinal))
                currentLine = reader.ReadLine();
            return currentLine;
        }

        /// <summary>
        /// Description lines start with ';' and separators are blank, so Read skips both. Booleans
        /// use the invariant culture, so bool.Parse reads them back.
        /// </summary>
        public void Write(TextWriter writer) {
            writer.WriteLine(this.ImageFile);
            writer.WriteLine(this.CacheFile);
            writer.WriteLine();

            this.WriteConfigEntry(writer, "; where to mount disk", "mount-target", this.MountTarget);
            this.WriteConfigEntry(writer,
                @"; any read or write which has size starting from this amount
; would go directly to slow disk
; HDDs are as fast, as older SSDs in sequential access",
                "direct-access-from", BytesToStringConverter.Convert(this.DirectAccessCap));
            this.WriteConfigEntry(writer, @"; set to true to disable write caching
; this forces fast disk keep random write speed low
; but in case of cache disk failure
; all your data will be preserved",
                "write-through", this.WriteThrough.ToString(System.Globalization.CultureInfo.InvariantCulture));
            this.WriteConfigEntry(writer, "; internal device name",
                "device-name", this.DeviceName);

            writer.WriteLine("; !!!!!DANGEROUS!!!!!");
            writer.WriteLine(@"; THE FOLLOWING SETTINGS ARE DANGEROUS AND MAY CORRUPT YOUR DATA
; USE THEM ONLY IF YOU KNOW WHAT ARE YOU DOING");
            writer.WriteLine();

            this.WriteConfigEntry(writer, @"; size of cache block
; !!!NEVER CHANGE IT UNTIL ALL DATA FROM CACHE DISK!!!
; !!!IS STORED TO SLOW DISK!!!
; !!!ALWAYS SET rebuild-cache TO true AFTER CHANGING THIS SETTING!!!",
                "cluster-size", BytesToStringConverter.Convert(this.ClusterSize));
            this.WriteConfigEntry(writer, @"; clears cache upon startup
; !!!NEVER SET IT TO TRUE UNTIL ALL DATA FROM CACHE DISK!!!
; !!!ARE WRITTEN TO SLOW DISK!!!",
                "rebuild-cache", this.RebuildCache.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        void WriteConfigEntry(TextWriter writer, string description, string propertyName, string value) {
            writer.WriteLine(description);
            writer.WriteLine(propertyName + "=" + value);
            writer.WriteLine();
        }

        /// <summary>
        /// Each *.fd file is parsed on its own task, and malformed files (null results) are
        /// dropped. An empty folder yields a task holding an empty array. The default folder is
        /// Drives under Product.AppData, created if missing.
        /// </summary>
        public static Task<DriveConfig[]> LoadConfigs(ILog log, string folder = null) {
            Arg.IsNotNull(log, "log");

            var repo = Directory.CreateDirectory(folder ?? Path.Combine(Product.AppData, "Drives"));
			var fileInfos = repo.EnumerateFiles("*.fd");
			var driveConfigTasks = fileInfos.
				Select(fi => LoadConfig(log, fi.FullName)).
				ToArray();
			if (driveConfigTasks.Length == 0)
				return Task.Factory.StartNew(() => new DriveConfig[0]);
			else
				return Task.Factory.ContinueWhenAll(
                    driveConfigTasks,
                    (configTasks) => driveConfigTasks.
                        Select(task => task.Result).
                        Where(config => config != null).
                        ToArray()
                    );
		}

		public static Task<DriveConfig> LoadConfig(ILog log, string driveDefinitionFile) {
			return Task.Factory.StartNew<DriveConfig>(() => {
				try {
					// The file name without its extension becomes the drive letters, so E.fd
					// mounts at E: as fd_E unless the file overrides them.
					string driveLetters = Path.GetFileNameWithoutExtension(driveDefinitionFile);
					using (var configFileReader = new StreamReader(driveDefinitionFile))
						return DriveConfig.Read(configFileReader, driveLetters);
				} catch (FormatException e) {
					log.Error("Malformed drive definition file: " + Path.GetFileName(driveDefinitionFile), e);
					return null;
                }
            }
            );
        }

        /// <summary>
        /// With no file name given, the file is named by the first character of MountTarget ("E:"
        /// gives E.fd). FileMode.CreateNew makes Save throw IOException rather than overwrite an
        /// existing file.
        /// </summary>
        public string Save(string fileName = null) {
            if (fileName == null) {
                var repo = Directory.CreateDirectory(Path.Combine(Product.AppData, "Drives"));
                fileName = Path.Combine(repo.FullName, this.MountTarget.Substring(0, 1) + ".fd");
            }
            using (var writer = new FileStream(fileName, FileMode.CreateNew, FileAccess.ReadWrite))
            using (var configWriter = new StreamWriter(writer, Encoding.UTF8)) {
                this.Write(configWriter);
                configWriter.Close();
            }
            return fileName;
        }
    }
}
